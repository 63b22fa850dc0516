/*
 * Loads an AppV deployment configuration file and routes its sections. The UserConfiguration
 * section goes to UserConfigurationImporter with userConfig, appCache and iconCache, and the
 * MachineConfiguration section goes to MachineConfigurationImporter with machineConfig. Either
 * section may be absent, which is only logged. Load returns false for an empty path or for a root
 * whose name or namespace does not match, and true once the sections are dispatched. Errors from
 * XElement.Load propagate to the caller.
 */
using System.Xml.Linq;
using System.Collections.Generic;

using Microsoft.Win32;

using PelvaZa.Config;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import.AppV
{
    public class DeploymentConfigurationImporter
    {
        public static bool Load(string xmlPath, Configuration userConfig, Configuration machineConfig, VirtualNodeIsolation isolation, Dictionary<string, Application> appCache, Dictionary<string, ResourceIcon> iconCache)
        {
            if (string.IsNullOrEmpty(xmlPath))
                return false;

            XElement root = XElement.Load(xmlPath);
            // The root's default namespace qualifies the section lookups below, so sections in a
            // different namespace are not found.
            XNamespace ns = root.GetDefaultNamespace();

            // Both the root name and the namespace URI are compared ignoring case.
            if (!string.Equals(root.Name.LocalName, "DeploymentConfiguration", System.StringComparison.OrdinalIgnoreCase) || 
                !string.Equals(ns.NamespaceName, "http://schemas.microsoft.com/appv/2010/deploymentconfiguration", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            
            ImportLog.LogInfo(ImportResources.ImportDeploymentConfigurationFormat, xmlPath);

            XElement userConfigurationXml = root.Element(ns + "UserConfiguration");
            if (userConfigurationXml != null)
            {
                UserConfigurationImporter.Import(userConfigurationXml, ns, userConfig, isolation, appCache, iconCache);
            }
            else
            {
                ImportLog.LogInfo("Deployment configuration does not contain a user configuration section");
            }

            XElement machineConfigurationXml = root.Element(ns + "MachineConfiguration");
            if (machineConfigurationXml != null)
            {
                MachineConfigurationImporter.Import(machineConfigurationXml, ns, machineConfig, isolation);
            }
            else
            {
                ImportLog.LogInfo("Deployment configuration does not contain a machine configuration section");
            }

            return true;
        }
    
    }
}
