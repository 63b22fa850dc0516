/*
 * Maps registry root key names to short @HK…@ tokens and records the importer's assembly version
 * in a configuration. The static constructor fills the case-insensitive token table once, before
 * either public method can run. ReplaceRegistryTokens then rewrites a path in place using that
 * table.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.IO.Compression;
using System.Reflection;

using PelvaZa.Config;
using PelvaZa.Core;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import
{
	#region Base class ImportUtil
	internal class ImportUtil
	{
		/// <summary>
		/// Root key name to token; keys compare ordinal ignoring case, so a lookup matches any
		/// casing of the key name.
		/// </summary>
		private static Dictionary<string, string> s_registryTokens;

		#region Constructor
		static ImportUtil()
		{
			s_registryTokens = new Dictionary<string, string>
				(StringComparer.OrdinalIgnoreCase);

			_LoadRegistryTokens();
		}
        #endregion Constructor

        #region Replace Tokens methods
        private static void _LoadRegistryTokens()
        {
            s_registryTokens.Clear();

            s_registryTokens.Add("HKEY_LOCAL_MACHINE", "@HKLM@");
            s_registryTokens.Add("HKEY_CURRENT_USER", "@HKCU@");
            s_registryTokens.Add("HKEY_USERS", "@HKU@");
            s_registryTokens.Add("HKEY_CLASSES_ROOT", "@HKCR@");
        }

        /// <summary>
        /// Replaces the whole key portion of full registry paths
        /// with the @HK**@ equivalent for each supported rootkey
        /// </summary>
        /// <param name="nodePath">A full registry path as it appears in the registry.xml file</param>
        public static bool ReplaceRegistryTokens(ref string nodePath)
        {
            foreach (string key in s_registryTokens.Keys)
            {
                string _nodePath = nodePath;
                // Escape makes the key match literally, and the match ignores case, so
                // "hkey_current_user\Software" becomes "@HKCU@\Software".
                nodePath = System.Text.RegularExpressions.Regex.Replace(nodePath, System.Text.RegularExpressions.Regex.Escape(key), s_registryTokens[key], System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Returns at the first root key that changed the string, so at most one kind of
                // root key is replaced; true means nodePath was rewritten.
                if (nodePath != _nodePath)
                    return true;
            }

            return false;
        }

        public static void SetImporterMetadata(PelvaZa.Config.Configuration config)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Stores the executing assembly's version under the "Braretro.ImportVersion" metadata
            // key.
            config.CustomMetadata.Add(new CustomMetadataItem("Braretro.ImportVersion", version.ToString()));
        }
        #endregion Replace Tokens methods
    }
	#endregion Base class ImportUtil
}
