/*
 * Walks the children of a MachineConfiguration element and imports only its Subsystems; every
 * other child is logged and skipped. Each enabled subsystem named Registry or EnvironmentVariables
 * goes to the matching DynamicConfigurationImporter method with config, and the registry path also
 * receives isolation. A failure in one subsystem is logged, and the next one is still processed.
 */
using System.Xml.Linq;

using Microsoft.Win32;

using PelvaZa.Config;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import.AppV
{
    public class MachineConfigurationImporter
    {
        public static void Import(XElement xml, XNamespace ns, Configuration config, VirtualNodeIsolation isolation)
        {
            foreach (XElement child in xml.Elements())
            {
                string elementName = child.Name.LocalName;

                // Element names are matched by local name only and case-sensitively. The namespace
                // is ignored here, even though ns qualifies lookups inside the subsystems.
                if (elementName == "Subsystems")
                {
                    foreach (XElement subsystemXml in child.Elements())
                    {
                        string subsystemName = subsystemXml.Name.LocalName;

                        try
                        {
                            XAttribute enabledAttr = subsystemXml.Attribute("Enabled");
                            if (enabledAttr != null)
                            {
                                bool enabled;
                                // A missing Enabled attribute means enabled. When the attribute is
                                // present, bool.TryParse accepts only "true" or "false" in any
                                // case, so any other value such as "1" leaves enabled false and
                                // the subsystem is skipped.
                                bool.TryParse(enabledAttr.Value, out enabled);

                                if (!enabled)
                                {
                                    ImportLog.LogInfo("Skipping disabled subsystem: {0}", subsystemName);
                                    continue;
                                }
                            }

                            switch (subsystemName)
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
                        catch (System.Exception e)
                        {
                            ImportLog.LogError("An error ocurred while importing subsystem {0}: {1}", subsystemName, e.Message);
                            LogManager.Current.Trace(LogManager.TraceLevel.Debug, Util.GetExceptionDetails(e));
                        }
                    }
                    // continue skips the generic skip message below for Subsystems.
                    continue;
                }

                ImportLog.LogInfo("Skipping machine configuration: {0}", elementName);
            }
        }
    }
}
