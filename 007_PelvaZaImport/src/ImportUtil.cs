/*
 * Maps the four registry hive names to short tokens and rewrites a path with them. It also records
 * the running assembly's version as a custom metadata item on a configuration. The static
 * constructor fills the token table once, and every call reads it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using PelvaZa.Config;

namespace PelvaZa.Import
{
    internal class ImportUtil
    {
        private static Dictionary<string, string> s_registryTokens;

        static ImportUtil()
        {
            s_registryTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _LoadRegistryTokens();
        }

        private static void _LoadRegistryTokens()
        {
            s_registryTokens.Clear();
            s_registryTokens.Add("HKEY_LOCAL_MACHINE", "@HKLM@");
            s_registryTokens.Add("HKEY_CURRENT_USER", "@HKCU@");
            s_registryTokens.Add("HKEY_USERS", "@HKU@");
            s_registryTokens.Add("HKEY_CLASSES_ROOT", "@HKCR@");
        }

        public static bool ReplaceRegistryTokens(ref string nodePath)
        {
            foreach (string key in s_registryTokens.Keys)
            {
                string oldPath = nodePath;
                nodePath = Regex.Replace(nodePath, Regex.Escape(key), s_registryTokens[key], RegexOptions.IgnoreCase);
                if (nodePath != oldPath)
                {
                    return true;
                }
            }
            return false;
        }

        public static void SetImporterMetadata(Config.Configuration config)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            config.CustomMetadata.Add(new CustomMetadataItem("Braretro.ImportVersion", version.ToString()));
        }
    }
}
