/*
 * Applies Include and Delete lists from registry and environment variable subsystem XML to a
 * Configuration's default layer. Registry includes create or update keys with the caller's
 * isolation and set their values through RegistryImporter. Registry deletes become keys set to
 * Hide isolation rather than removals. Environment variable includes are added to the layer, while
 * deletes are only logged. Each key or variable is handled on its own, so a logged failure does
 * not stop the rest.
 */
using System.Xml.Linq;
using Microsoft.Win32;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Import.AppV
{
    public class DynamicConfigurationImporter
    {
        public static void ImportRegistryUpdates(XElement registryXml, XNamespace ns, Configuration config, VirtualNodeIsolation isolation)
        {
            VirtualRegistry reg = config.Layers.DefaultLayer.Registry;
            XElement includeXml = registryXml.Element(ns + "Include");
            XElement deleteXml = registryXml.Element(ns + "Delete");

            // add or modify keys and values
            if (includeXml != null)
            {
                // Only Key elements in ns directly under Include are processed.
                foreach (XElement keyXml in includeXml.Elements(ns + "Key"))
                {
                    string keyPath;
                    XmlUtil.TryGetXElementAttribute(keyXml, "Path", out keyPath);
                    
                    try
                    {
                        VirtualKeyNode node = RegistryImporter.SetRegistryKey(reg, keyPath, isolation);
                        // A null node from SetRegistryKey skips this key's values.
                        if (node == null)
                            continue;

                        // Only Value children in ns are read. An exception on any value abandons
                        // the remaining values of this key but not later keys.
                        foreach (XElement valueXml in keyXml.Elements(ns + "Value"))
                        {
                            // Without a Type attribute the kind stays RegistryValueKind.Unknown
                            // and is passed on as is.
                            RegistryValueKind type = RegistryValueKind.Unknown;
                            string typeName;
                            if (XmlUtil.TryGetXElementAttribute(valueXml, "Type", out typeName))
                                type = RegistryImporter.GetRegistryValueKind(typeName);

                            string valueName;
                            XmlUtil.TryGetXElementAttribute(valueXml, "Name", out valueName);

                            string valueData;
                            XmlUtil.TryGetXElementAttribute(valueXml, "Data", out valueData);

                            // Values with a missing or empty Name are skipped with a warning, so
                            // an unnamed value in the XML is not imported.
                            if (!string.IsNullOrEmpty(valueName))
                                RegistryImporter.SetRegistryValue(node, valueName, type, valueData);
                            else
                                ImportLog.LogWarning("Skipping registry key include due to missing Name attribute");
                        }
                    }
                    catch (System.Exception e)
                    {
                        ImportLog.LogError("An error ocurred while including registry key {0}: {1}", keyPath, e.Message);
                        LogManager.Current.Trace(LogManager.TraceLevel.Debug, Util.GetExceptionDetails(e));
                    }
                }
            }

            // delete virtual keys
            if (deleteXml != null)
            {
                // Unlike the include list, every child of Delete is treated as a key, whatever its
                // element name.
                foreach (XElement keyXml in deleteXml.Elements())
                {
                    string keyPath;
                    XmlUtil.TryGetXElementAttribute(keyXml, "Path", out keyPath);

                    try
                    {
                        // The key is created or updated with Hide isolation instead of being
                        // removed, and the warning is written only when a node comes back.
                        VirtualKeyNode node = RegistryImporter.SetRegistryKey(reg, keyPath, VirtualNodeIsolation.Hide);
                        if (node != null)
                            ImportLog.LogWarning("Setting registry key to Hide isolation: {0}", keyPath);
                    }
                    catch (System.Exception e)
                    {
                        ImportLog.LogError("An error ocurred while deleting registry key {0}: {1}", keyPath, e.Message);
                        LogManager.Current.Trace(LogManager.TraceLevel.Debug, Util.GetExceptionDetails(e));
                    }
                }
            }
        }

        /// <summary>
        /// Reads only Variable children in ns from Include and Delete; other elements are ignored.
        /// </summary>
        public static void ImportEnvironmentVariableUpdates(XElement envVarsXml, XNamespace ns, Configuration config)
        {
            XElement includeXml = envVarsXml.Element(ns + "Include");
            XElement deleteXml = envVarsXml.Element(ns + "Delete");

            if (includeXml != null)
            {
                foreach (XElement varXml in includeXml.Elements(ns + "Variable"))
                {
                    string variableName;
                    XmlUtil.TryGetXElementAttribute(varXml, "Name", out variableName);

                    string variableValue;
                    XmlUtil.TryGetXElementAttribute(varXml, "Value", out variableValue);

                    // Both Name and Value must be non-empty, so a variable set to an empty string
                    // is skipped with a warning. An exception while adding one variable is logged,
                    // and the loop moves on.
                    if (!string.IsNullOrEmpty(variableName) && !string.IsNullOrEmpty(variableValue))
                    {
                        try
                        {
                            EnvironmentVariable env = new EnvironmentVariable(variableName, variableValue);
                            config.Layers.DefaultLayer.EnvironmentVariables.Add(env);
                        }
                        catch (System.Exception e)
                        {
                            ImportLog.LogError("An error ocurred while including environment variable {0} with value {1}: {2}", variableName, variableValue, e.Message);
                            LogManager.Current.Trace(LogManager.TraceLevel.Debug, Util.GetExceptionDetails(e));
                            continue;
                        }
                    }
                    else
                    {
                        ImportLog.LogWarning("Skipping environment variable include due to missing Name or Value attribute");
                    }
                }
            }

            if (deleteXml != null)
            {
                // Deletes are not applied: each named variable is only logged, and a variable
                // already added from an include stays.
                foreach (XElement varXml in deleteXml.Elements(ns + "Variable"))
                {
                    string variableName;
                    XmlUtil.TryGetXElementAttribute(varXml, "Name", out variableName);

                    if (!string.IsNullOrEmpty(variableName))
                        ImportLog.LogInfo("Skipping environment variable delete: {0}", variableName);
                }
            }
        }
    }
}
