/*
 * Reads the machine section of a deployment configuration and applies its enabled Registry and
 * EnvironmentVariables subsystems through DynamicConfigurationImporter. Every other child or
 * subsystem is logged as skipped. Element names are matched by local name, with exact case.
 */
using System;
using System.Xml.Linq;
using PelvaZa.Config;

namespace PelvaZa.Import.AppV
{
  public class MachineConfigurationImporter
  {
    public static void Import(XElement xml, XNamespace ns, Configuration config, VirtualNodeIsolation isolation)
    {
      foreach(XElement configXml in xml.Elements())
      {
        string configName = configXml.Name.LocalName;
        if(configName == "Subsystems")
        {
          foreach(XElement subsystemXml in configXml.Elements())
          {
            string subsystemName = subsystemXml.Name.LocalName;
            try
            {
              // With no Enabled attribute the subsystem is imported. A value that bool.TryParse
              // rejects, such as "yes", leaves enabled false, so the subsystem is skipped.
              XAttribute enabledAttribute = subsystemXml.Attribute("Enabled");
              if(enabledAttribute != null)
              {
                bool enabled;
                bool.TryParse(enabledAttribute.Value, out enabled);
                if(!enabled)
                {
                  ImportLog.LogInfo("Skipping disabled subsystem: {0}", subsystemName);
                  continue;
                }
              }
              switch(subsystemName)
              {
                case "Registry":
                  DynamicConfigurationImporter.ImportRegistryUpdates(subsystemXml, ns, config, isolation);
                  break;
                case "EnvironmentVariables":
                  DynamicConfigurationImporter.ImportEnvironmentVariableUpdates(subsystemXml, ns, config);
                  break;
                default:
                  ImportLog.LogInfo("Skipping machine configuration subsystem: {0}", subsystemName);
                  break;
              }
            }
            catch(Exception ex)
            {
              // An error in one subsystem is logged, and the next subsystem still runs.
              ImportLog.LogError("An error ocurred while importing subsystem {0}: {1}", subsystemName, ex.Message);
            }
          }
          continue;
        }
        ImportLog.LogInfo("Skipping machine configuration: {0}", configName);
      }
    }
  }
}
