using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Utility;
using Braretro.Common.Utility.Win32;
using PelvaZa.Config;

namespace Braretro.Common.Import
{
	/* ----------------------------------------------------------------------------------------------
	 * Imports AXT file.
	 * 
	 * Supported sections: [Directory Create], [Macro], [Registry Key Create], [Registry Value Create], [File Copy], [Shortcut Add]
	 * Supported sub-sections: (none)
	 * Supported properties (sections): (none)
	 * Unsupported properties (sections): (none)
	 * Supported properties (sub-sections): (none)
	 * Unsupported properties (sub-sections): (none)
	 * Supported replaceable parameters: (none)
	 * Supported variables: (none)
	 *  
	 * INPUT PARAMETERS: 
	 *    * Configuration to import into
	 *		* AXTs MUST be in this version to be successfully imported:
	 *	    * AXT FILE (x...) where x is 3.1
	 *    * AXT = X:\path\ApplicationFile.axt
	 *    * OutputFolder = directory to output resulting Import.xappl into
	 *    * Status = progress object to update on-screen progress
	 * 
	 * ---------------------------------------------------------------------------------------------*/
	public class ImportAxt
	{
		#region Variable declarations

		private const string c_ShortTargetPath = "%SHORT_TARGET_PATH%";
		private const string c_TargetPath = "%TARGET_PATH%";
		private const string c_NameProperty = "name";

		// These characters can never appear as part of a short name string
		private const string c_sAlwaysInvalid = "\\\\/:*?\"<>|";

		// These characters can appear as part of a short name
		// They would need to be escaped within .NET regex expressions
		// Note that this is not complete - just what is allowed by the NTFS formatter (which is buggy, but we account for that later)
		private const string c_sShortFilenameValid = "\\w!#$'()-`{}~";

		// Within a short filename, these underscores could match these characters
		// Within a .NET regex [bracket expression], the ], - and \ characters need escaping
		private const string c_sUnderscoreCharacters = "[+;=\\[\\]_]";

		// Regular expression used for matching shortname pattern
		static private readonly string c_RegExShortFilename;

		// Regular expression used to validate a full path shortname pattern
		static private readonly string c_RegExShortNamePath;

		// Supported versions of AXT format
		static private Dictionary<string, int> s_SupportedVersions;

		// Mapping between AXT tokens and OCM tokens
		// Leave the values blank if they're not replaced - e.g. if some properties want them, others don't.
		static private Dictionary<string, string> s_PathTokens;

		// Shortcut properties are deferred until all file items are complete, as the file must exist in order that the icon index can be sourced from the linked file
		static private List<Dictionary<string, List<string>>> s_DeferredShortcutProperties;

		// Short filename paths encoded in string values are deferred until after all file items are complete, as they may match a file that we otherwise wouldn't know about
		static private List<VirtualValueNode> s_listDeferredShortnameNodes;

		#endregion

		static ImportAxt()
		{
			// Regular expression composition:
			// {x} There can be anywhere between $2 to $3 characters of this type preceding the ~ symbol
			// [\w] Key difference is we allow other side-band characters
			// \~[1-4] There will always be a tilde, and the shortname index will always be a number between 1 and 4 (inclusive)
			// (\.[{0}]{{,3}})? The short filename extension is optional for executable files in AXT Import, there can be between 1 and 3 characters, any of the normally valid type
			c_RegExShortFilename =
				String.Format("[{0}]{{3,6}}\\~[1-4](\\.[{0}]{{,3}})?", c_sShortFilenameValid);

			// Short filenames can only match with \xxxxx~1.xxx or /xxxxx~1.xxx
			c_RegExShortNamePath = "[\\\\/]" + c_RegExShortFilename;

			// Setup global/static variables
			s_SupportedVersions = new Dictionary<string,int>();
			s_PathTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			s_DeferredShortcutProperties = new List<Dictionary<string, List<string>>>();
			s_listDeferredShortnameNodes = new List<VirtualValueNode>();

			// Setup supported AXT versions
			s_SupportedVersions.Add("3.1", 0);

			_InitPathMappings();
		}

		/// <summary>
		/// Performs a basic validation of the AXT file to establish whether this is an AXT file supported by the importer.
		/// </summary>
		/// <param name="file">Full path to AXT file to verify.</param>
		/// <returns>True if the file carries a supported AXT header, false otherwise.</returns>
		public static bool Verify(string file)
		{
			using (System.IO.StreamReader reader = new StreamReader(file))
			{
				// First line must be AXT Header
				String headerString = reader.ReadLine();
				// The version is taken from the first line only; a file whose header is not on
				// line one is rejected.
				Match match = Regex.Match(headerString, @"AXT_FILE (\d+\.\d+)");

				if (!match.Success)
				{
					return false;
				}
				else
				{
					String version = headerString.Substring(match.Groups[1].Index, match.Groups[1].Length);

					// Only versions registered in the static constructor, currently "3.1", are
					// accepted; anything else is logged as an error.
					if (!s_SupportedVersions.ContainsKey(version))
					{
						ImportLog.LogError(String.Format(ImportResources.UnsupportedVersion, version));
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Performs the import of an AXT from disk to a new configuration.
		/// </summary>
		/// <param name="config">Configuration to import into - the provided configuration must be empty.</param>
		/// <param name="axtPath">Path to AXT to import.</param>
		/// <param name="outputFolder">Path to directory where configuration should be created.</param>
		/// <param name="status">Progress object for logging progress.</param>
		/// <returns>True if AXT was imported, false otherwise.</returns>
		public static bool DoImport(Configuration config, string axtPath, string outputFolder, Progress status)
		{
			// The log is reset here, before any work, so warnings and errors counted by
			// GetFinalLog belong to this import only.
			ImportLog.Reset();

			// Ensure logging object isn't null
			Progress.EnsureNonNull(ref status);

			try
			{
				string outputFile = Path.Combine(outputFolder, "Import.xappl");

				// Setup the configuration output destination
				config.SetConfigurationRootDirPath(outputFolder);

				// Embed information about the import type into the configuration
				ImportUtil.SetImporterMetadata(config);

				// Start parsing the AXT and populating the new configuration
				_ParseAxt(config, status, axtPath, Path.GetDirectoryName(axtPath));

				// Save the configuration
				status.StartObject(ImportResources.ConfigurationSave);
				config.OutputLocation = outputFolder;
				config.Save(outputFile);
			}
			catch (Exception exc)
			{
				// Any exception from parsing, copying or saving is turned into a logged error and
				// a false result instead of propagating to the caller.
				ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, exc.Message));
				Util.TraceException(exc);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Adds a number of default key => path mappings to a dictionary.
		/// </summary>
		private static void _InitPathMappings()
		{
			// Clearing first lets this run again before each parse, dropping macros added by a
			// previous AXT while restoring the built-in tokens.
			s_PathTokens.Clear();
			s_PathTokens.Add("%SOURCE_PATH%", "%SOURCE_PATH%"); // No persistent default exists
			s_PathTokens.Add("%*PROGRAMS%", "@PROGRAMS@");
			s_PathTokens.Add("%*TEMPLATES%", "@TEMPLATES@");
			s_PathTokens.Add("%*COMMONPROGRAMS%", "@PROGRAMSCOMMON@");
			s_PathTokens.Add("%*USERPROFILE%", "@PROFILE@");				// This could be debatable - ImportAxt adds '\' at the end, so this should only ever match the root directory
			s_PathTokens.Add("%*PROGRAMFILESCOMMON%", "@PROGRAMFILESCOMMONX86@");
			s_PathTokens.Add("%*WINSYSDIR%", "@SYSWOW64@");					// OCM Path doesn't support %SYSTEM32%
			s_PathTokens.Add("%*WINDIR%", "@WINDIR@");
			s_PathTokens.Add("%*TEMPDIR%", "@APPDATALOCAL@\\Temp");
			s_PathTokens.Add("%*PROGRAMFILES%", "@PROGRAMFILESX86@");
			s_PathTokens.Add("%*COMMONAPPDATA%", "@APPDATACOMMON@");
			s_PathTokens.Add("%*COMMONDESKTOP%", "@DESKTOPCOMMON@");
			s_PathTokens.Add("%*APPDATA%", "@APPDATA@");
			s_PathTokens.Add("%*FONTS%", "@WINDIR@\\Fonts");				// OCM Path doesn't support %FONTS%
			s_PathTokens.Add("%*DESKTOP%", "@DESKTOP@");
		}

		private static void _ParseAxt(Configuration config, Progress status, String path, String inputFolder)
		{
			ImportLog.LogInfo(ImportResources.AxtParse);

			// Start parsing AXT content
			status.StartPhase(ImportResources.AxtParse, 1);

			// Clear out any deferred content from previous import runs
			_InitPathMappings();
			// The deferred lists and the token map are static and outlive a single import, so they
			// must be reset here or items from an earlier AXT would be applied to this
			// configuration.
			s_DeferredShortcutProperties.Clear();
			s_listDeferredShortnameNodes.Clear();

			// Fetch the layer
			var layer = config.Layers["Default"];
			String layerFilesRootFolder = config.GetFilesPathForLayer(layer.Name);

			// Compile regex here, more efficient than compiling inline
			Regex sectionRegex = new Regex(@"\[([^\]]+)\]");

			// Open and parse AXT file
			using (StreamReader reader = new StreamReader(path))
			{
				// Skip first AXT_FILE header as we already verified it
				string header = reader.ReadLine();

				// Parse sections of AXT - we assume all sections are delimited by blank lines
				// and the opening section line.
				while ((header = reader.ReadLine()) != null)
				{
					// Blank lines between sections are skipped; any other line that is not a
					// [Section] header aborts the whole import through the exception.
					header = header.Trim();

					if (!String.IsNullOrEmpty(header))
					{
						Match match = sectionRegex.Match(header);
						if (!match.Success)
						{
							throw new Exception(String.Format(ImportResources.InvalidSection, header));
						}

						string section = header.Substring(match.Groups[1].Index, match.Groups[1].Length);
						section = section.Trim();

						status.StartObject(section);

						// Parse each section as we encounter it. 
						_ParseSection(layer, section, reader, inputFolder, layerFilesRootFolder);
					}
				}
			}

			// Perform a second pass over the shortcuts we added, to resolve their icons (which may have links back to File items)
			_ResolveDeferredShortcuts(config, layerFilesRootFolder);

			// Resolve short filenames in 'deferred' nodes (i.e. those registry values we have to process once the filesystem is complete enough)
			_ResolveDeferredShortnamesNodes(config);

			// We're done processing the AXT
			status.PhaseDone();
		}

		private static void _ParseSection(Layer layer, string sectionName, StreamReader reader, string inputFolder, string layerFilesRootFolder)
		{
			// Section names are lowercased so header casing in the AXT does not matter.
			sectionName = sectionName.ToLower();
			switch (sectionName)
			{
				// Handled sections
				case "macro":
					_HandleMacro(reader);
					break;

				case "registry key create":
					_HandleRegistryKeyCreate(reader, layer);
					break;

				case "registry value create":
					_HandleRegistryValueCreate(reader, layer);
					break;

				case "directory create":
					_HandleDirectoryCreate(reader, layer, layerFilesRootFolder);
					break;

				case "file copy":
					_HandleFileCopy(reader, layer, inputFolder, layerFilesRootFolder);
					break;

				case "shortcut add":
					// Shortcuts are only queued here; their target file may be copied by a later
					// [File Copy] section and its icon is needed, so they are resolved after the
					// whole file is read.
					s_DeferredShortcutProperties.Add(_ParseProperties(reader));
					break;

				// Unhandled sections
				case "application caption":
				case "application date":
				case "application distribution rules":
				case "application flags":
				case "application name":
				case "application time":
				case "ini identifier create":
				case "ini identifier delete":
				case "inventory disk":
				case "registry key delete":
				case "registry value delete":
					_SkipSection(reader, sectionName);
					break;

				default:
					_SkipSection(reader, sectionName);
					break;
			}
		}

		private static void _SkipSection(StreamReader reader, string sSectionName)
		{
			ImportLog.LogInfo(String.Format(ImportResources.UnableToImportFormat, sSectionName));

			String line;
			// Consumes lines up to and including the next blank line, so the reader is left
			// positioned before the next section header.
			while ((line = reader.ReadLine()) != null)
			{
				if (String.IsNullOrEmpty(line.Trim()))
				{
					break;
				}
			}
		}

		private static Dictionary<string, List<string>> _ParseProperties(StreamReader reader)
		{
			Dictionary<string, List<string>> properties = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			string propertyName = String.Empty;
			string propertyValue = String.Empty;

			// Repeated property names are kept in order as a list, which multi-line blob values
			// such as multi string and binary data rely on.
			while (_ParseProperty(reader, out propertyName, out propertyValue))
			{
				// If the property doesn't exist, add it
				if (!properties.ContainsKey(propertyName))
				{
					properties.Add(propertyName, new List<string>());
				}

				// Append the property value to the list
				properties[propertyName].Add(propertyValue);
			}

			return properties;
		}

		private static bool _ParseProperty(StreamReader reader, out String name, out String value)
		{
			name = String.Empty;
			value = String.Empty;

			string line = reader.ReadLine();
			// A blank line ends the current section; a null from end of file ends it the same way.
			if (String.IsNullOrEmpty(line))
			{
				return false;
			}

			// Splits on the first '=' only, so a value may itself contain '='; a name must have at
			// least one character.
			Match match = Regex.Match(line, @"([^=]+)=(.*)");

			if (!match.Success || match.Groups.Count != 3)
			{
				throw new Exception(String.Format(ImportResources.InvalidProperty, line));
			}

			name = line.Substring(match.Groups[1].Index, match.Groups[1].Length).Trim();
			// Every property value is token-mapped while it is read, so macros only affect
			// sections that come after the [Macro] section defining them.
			value = _MapPathTokens(line.Substring(match.Groups[2].Index, match.Groups[2].Length).Trim());

			return true;
		}

		private static bool _GetSingleValueProperty(Dictionary<string, List<string>> properties, string name, out string value)
		{
			value = String.Empty;
			List<string> tmpValue = null;
			// Returns only the first occurrence; extra values with the same name are ignored by
			// single-value callers.
			if (!properties.TryGetValue(name, out tmpValue) || tmpValue.Count == 0)
			{
				return false;
			}

			value = tmpValue[0];
			return true;
		}

		/// <summary>
		/// Remaps a AXT path to OCM with token mapping
		/// </summary>
		/// <param name="path">AXT path to remap</param>
		/// <returns>OCM token path if possible, otherwise original value</returns>
		private static string _MapPathTokens(string path)
		{
			// AXT allows use of short filenames in the path; we need to convert them into regular paths here as well first
			path = PathReplacer.ReplacePath(path, TargetArchitecture.AnyCpu);

			foreach (string sSearch in s_PathTokens.Keys)
			{
				// Replace is case-sensitive even though the dictionary keys compare ignoring case,
				// so a token only maps when its casing matches the key exactly. Every token is
				// substituted, so a value may hold several.
				path = path.Replace(sSearch, s_PathTokens[sSearch]);
			}

			return path;
		}

		private static void _ResolveDeferredShortcuts(Configuration config, String outputFolder)
		{
			// Resolve deferring shortcuts
			foreach (Dictionary<string, List<string>> properties in s_DeferredShortcutProperties)
			{
				string shortcutLink = String.Empty;
				if (!_GetSingleValueProperty(properties, "Link File Path", out shortcutLink))
				{
					ImportLog.LogWarning(String.Format(ImportResources.InvalidProperty, "Link File Path"));
					continue;
				}

				string exePath = String.Empty;
				if (!_GetSingleValueProperty(properties, "EXE Path", out exePath))
				{
					// _GetSingleValueProperty leaves exePath empty on failure, so the property
					// name is shown in the warning instead.
					if (String.IsNullOrEmpty(exePath))
					{
						exePath = "EXE Path";
					}

					ImportLog.LogWarning(String.Format(ImportResources.InvalidShortcutPath, exePath));
					continue;
				}

				// Find the exe being linked to; this is important as we'll use it for the icon if necessary
				StartupFile targetStartupFile = config.StartupFiles.GetStartupFileFromPath(exePath);
				if (targetStartupFile == null)
				{
					// The first startup file created, when none exist yet, is marked as the
					// auto-start file; targets already registered are reused.
					targetStartupFile = new StartupFile(config, exePath, config.StartupFiles.CreateUniqueTag(Path.GetFileNameWithoutExtension(exePath)), string.Empty, config.StartupFiles.Count == 0, TargetArchitecture.x86);
					config.StartupFiles.Add(targetStartupFile);
				}

				MsiShortcut shortcut = config.Layers["Default"].MsiShortcuts.GetNodeFromPath(shortcutLink, true);
				if (shortcut != null)
				{
					// Set properties of import shortcut - no longer required to be determined by file navigation, but
					// at one point we did require this data
					shortcut.Folder = false;
					shortcut.Target = targetStartupFile;

					// Set the EXE's command-line arguments if possible.
					string cmdLine = string.Empty;
					if (_GetSingleValueProperty(properties, "Command-Line", out cmdLine))
					{
						shortcut.Arguments = cmdLine;
					}

					// Set the properties of the shortcut - if possible.
					string iconPath = String.Empty;
					string iconIndex = String.Empty;
					VirtualFileNode iconNode = null;

					if (_GetSingleValueProperty(properties, "Icon Path", out iconPath)	// Attempt to get link's icon properties
						&& _GetSingleValueProperty(properties, "Icon Index", out iconIndex) 
						&& !String.IsNullOrEmpty(iconPath)
						&& (iconNode = config.Layers.DefaultLayer.Filesystem.GetFile(iconPath)) != null)
					{
						String filePath = Path.Combine(outputFolder, iconNode.GetFullPath());
						// Builds a "path,index" string, for example
						// "C:\out\@PROGRAMFILESX86@\App\app.exe,0", in the form registry icon
						// references use.
						shortcut.ResourceIcon = ResourceIcon.ResourceFromRegistryString(filePath + "," + iconIndex);
					}
					else // Extract first icon from shortcut's target file
					{
						VirtualFileNode targetFileNode = targetStartupFile.GetVirtualFilesystemNode();

						// If we've been able to able to resolve the startup file in the filesystem
						// then we extract all icons and choose the first one to use.
						if (targetFileNode != null)
						{
							List<ResourceIcon> icons = ResourceIcon.ExtractAllIcons(targetFileNode.SourcePath);
							if (icons != null && icons.Count > 0)
							{
								shortcut.ResourceIcon = icons[0];
							}
						}
					}
				}
			}
		}

		private static void _HandleMacro(StreamReader reader)
		{
			Dictionary<string, List<string>> properties = _ParseProperties(reader);
			string macroKey = string.Empty;
			if (!_GetSingleValueProperty(properties, c_NameProperty, out macroKey))
			{
				ImportLog.LogWarning(String.Format(ImportResources.InvalidProperty, c_NameProperty));
				return;
			}

			// Wrapping in percent signs makes the key match the "%NAME%" form that _MapPathTokens
			// searches for in later property values.
			macroKey = String.Format("%{0}%", macroKey);

			string clientPropertyName = string.Empty;
			if (!_GetSingleValueProperty(properties, "value", out clientPropertyName))
			{
				ImportLog.LogWarning(String.Format(ImportResources.InvalidProperty, "value"));
				return;
			}

			// The first definition of a macro wins; a later [Macro] with the same name is ignored,
			// and so are macros named like a built-in token.
			if (!s_PathTokens.ContainsKey(macroKey))
			{
				s_PathTokens.Add(macroKey, clientPropertyName);
			}

			// Mimic action of AXT - if TARGET_PATH specified, make available as SHORT_TARGET_PATH too.
			if (macroKey.Equals(c_TargetPath, StringComparison.OrdinalIgnoreCase))
			{
				// Unlike the check above, this overwrites, so SHORT_TARGET_PATH always follows the
				// most recent TARGET_PATH macro.
				s_PathTokens[c_ShortTargetPath] = clientPropertyName;
			}
		}

		private static void _ResolveDeferredShortnamesNodes(Configuration config)
		{
			// Resolve deferred short name values
			foreach (VirtualValueNode valueNode in s_listDeferredShortnameNodes)
			{
				if (valueNode.StringValue != null)
				{
					valueNode.StringValue = _ConvertShortValueToLongValue(config, valueNode.StringValue, valueNode);
				}
				else if (valueNode.ExpandStringValue != null)
				{
					valueNode.ExpandStringValue = _ConvertShortValueToLongValue(config, valueNode.ExpandStringValue, valueNode);
				}
				else if (valueNode.StringArrayValue != null)
				{
					List<string> indivStringValues = new List<string>();

					foreach (string sIndiv in valueNode.StringArrayValue)
					{
						// Each string of a multi-string value is converted on its own so strings
						// without a short path are kept unchanged.
						Regex regex = new Regex(c_RegExShortNamePath);
						if (regex.IsMatch(sIndiv))
						{
							indivStringValues.Add(_ConvertShortValueToLongValue(config, sIndiv, valueNode));
						}
						else
						{
							indivStringValues.Add(sIndiv);
						}
					}

					valueNode.StringArrayValue = indivStringValues.ToArray();
				}
					// Blob values ignored - they're very likely to be raw binary data of some kind
			}
		}

		private static string _ConvertShortValueToLongValue(Configuration config, string sShortPath, VirtualValueNode valueNode)
		{
			// Takes every run of non-space, non-comma characters that contains a tilde, so one
			// value may hold several short paths, each replaced separately.
			Regex regex = new Regex(@"[^\s,]*~[^\s,]*", RegexOptions.IgnoreCase);

			foreach (Match match in regex.Matches(sShortPath))
			{
				VirtualNode node = _GetNodeFromShortPath(config, match.Value);

				if (node != null)
				{
					Trace.WriteLine(String.Format("From virtual filesystem: {0} => {1}", match.Value, node.GetFullPath()));
					sShortPath = sShortPath.Replace(match.Value, node.GetFullPath());
				}
				else
				{
					// Try and find the source file on disk; this is a fail-back for directories below the file
					// level. I'm not sure how AXT handles this, but I can't so instead get the host OS to help out.
					string fileName = PathReplacer.RevertPath(match.Value, false);
					// The buffer holds 260 characters plus the terminating null, which is the
					// classic MAX_PATH limit passed as the size below.
					StringBuilder targetPath = new StringBuilder(261);
					// Falls back to the host filesystem, which only works when the short path
					// exists on the importing machine.
					if (Win32Api.GetLongPathName(fileName, targetPath, 260u) > 0)
					{
						String targetPathStr = PathReplacer.ReplacePath(targetPath.ToString());
						Trace.WriteLine(String.Format("From host filesystem: {0} => {1}", match.Value, targetPathStr));
						sShortPath = sShortPath.Replace(match.Value, targetPathStr);
					}
					else
					{
						Trace.WriteLine(String.Format("Couldn't find {0}", match.Value));
						ImportLog.LogWarning(String.Format(ImportResources.UnresolvedShortFileName, PathReplacer.RevertPath(match.Value, false), valueNode.GetFullPath()));
					}

				}
			}

			return sShortPath;
		}

		private static VirtualNode _GetNodeFromShortPath(Configuration config, String sShortPath)
		{
			// The first segment is the root directory token, for example "@PROGRAMFILESX86@",
			// which is looked up directly.
			List<String> listShortParts = new List<string>(sShortPath.Split('\\'));
			string sConfigPath = listShortParts[0];
			listShortParts.RemoveAt(0);

			VirtualDirNode rootNode = config.Layers.DefaultLayer.Filesystem.GetDir(sConfigPath);

			if (rootNode == null)
			{
				return null;
			}

			return _GetNodeFromShortPath(rootNode, listShortParts);
		}

		private static VirtualNode _GetNodeFromShortPath(VirtualDirNode node, List<string> listShortPathParts)
		{
			// Once every segment is consumed the current directory is the match.
			if (listShortPathParts.Count == 0)
			{
				return node;
			}

			string sMatchShortName = listShortPathParts[0];
			listShortPathParts.RemoveAt(0);
			VirtualNode matchNode = node.GetNode(sMatchShortName);

			if (matchNode == null)
			{
				// Attempt to perform fuzzy match
				if (Regex.IsMatch(sMatchShortName, c_RegExShortFilename))
				{
					matchNode = _MatchChildNode(node, sMatchShortName);
				}

				// No match
				if (matchNode == null)
				{
					return null;
				}
			}

			if (matchNode is VirtualDirNode)
			{
				return _GetNodeFromShortPath(matchNode as VirtualDirNode, listShortPathParts);
			}

			// A file can only match the last segment; any remaining segments after a file mean
			// there is no match.
			return listShortPathParts.Count == 0 ? matchNode : null;
		}

		private static VirtualNode _MatchChildNode(VirtualDirNode node, string sMatchShortname)
		{
			Regex regex = _CreateRegexFromShortname(sMatchShortname);

			foreach (VirtualNode childNode in node.GetAllChildren())
			{
				string sChildName = childNode.Name;

				// Names without an extension get a trailing dot so they can match the bare "\."
				// branch of the extension pattern.
				if (!sChildName.Contains("."))
				{
					sChildName += '.';
				}

				Match match = regex.Match(sChildName);
				// Requires the match to cover the whole child name, since the regex itself has no
				// anchors.
				if (match.Value == sChildName)
				{
					return childNode;
				}
			}

			return null;
		}

		private static Regex _CreateRegexFromShortname(string sShortname)
		{
			// Break the short name into 8.3 parts for ease of parsing
			string[] aNameParts = sShortname.Split(new char[] { '.' });
			string sFileName = aNameParts[0];
			string sExtension = (aNameParts.Length > 1) ? aNameParts[1] : string.Empty;

			// Should be compared case-invariantly
			// (\.(xxx)|\.) can match a regular filename that has no extension (\.), or a short filename that matches the short extension (fuzzy match, \.(xxx)
			string sExtensionRegex = String.Format(@"(\.({0})|\.)", _CreateRegexForFilenamePart(sExtension, true, sExtension.Length == 3));

			// Account for prefixing
			Match xxxyMatch = Regex.Match(sFileName, @"([0-9a-fA-F]{4}~[1-4])");
			string sXxxy = String.Empty;
			if (xxxyMatch.Success)
			{
				sXxxy = _CreateRegexForFilenamePart(sFileName.Replace(xxxyMatch.Value, string.Empty), false, (sFileName.Length == 8));
			}

			// TTTT~# part
			Match ttttTildeMatch = Regex.Match(sFileName, @"~[1-4]");
			string sTttt = _CreateRegexForFilenamePart(sFileName.Replace(ttttTildeMatch.Value, string.Empty), false, (sFileName.Length == 8));
			
			string sFileNameRegex;
			if (xxxyMatch.Success)
			{
				sFileNameRegex = String.Format(@"({0}|{1})", sXxxy, sTttt);
			}
			else
			{
				sFileNameRegex = sTttt;
			}

			return new Regex(sFileNameRegex + sExtensionRegex, RegexOptions.IgnoreCase);
		}

		private static string _CreateRegexForFilenamePart(string sPart, bool fThreePart, bool fFullLength)
		{
			string sDot = (fThreePart) ? "." : string.Empty;
			string sRegularShortValidChars = String.Format(@"[^{0}{1}{2}]*", c_sShortFilenameValid, c_sAlwaysInvalid, sDot);
			string sFullLengthValidChars = String.Format(@"[^{0}{1}]*", c_sAlwaysInvalid, sDot);
			if (String.IsNullOrEmpty(sPart))
			{
				return sRegularShortValidChars;
			}
			StringBuilder sbRegEx = new StringBuilder();
			sbRegEx.Append(sRegularShortValidChars);
			for (int i = 0; i < sPart.Length; i++)
			{
				// Add 'underscore' characters if neccesary
				char cCurrent = sPart[i];
				if (cCurrent == '_')
				{
					// An underscore in a short name may stand for a character that is not allowed
					// in 8.3 names, such as '+', ';', '=', '[' or ']'.
					sbRegEx.Append(c_sUnderscoreCharacters);
				}
				else
				{
					sbRegEx.Append(cCurrent);
				}

				// Append <any valid> characters portion
				sbRegEx.Append(sRegularShortValidChars);
			}
			// A six-letter prefix or three-letter extension means the long name may have been
			// truncated, so any remaining valid characters are allowed after it.
			if (fFullLength)
			{
				sbRegEx.Append(sFullLengthValidChars);
			}
			else
			{
				sbRegEx.Append(sRegularShortValidChars);
			}
			return sbRegEx.ToString();
		}

		private static void _HandleRegistryKeyCreate(StreamReader reader, Layer layer)
		{
			Dictionary<string, List<string>> properties = _ParseProperties(reader);
			_BuildRegistryNode(layer, properties, false);
		}

		private static void _HandleRegistryValueCreate(StreamReader reader, Layer layer)
		{
			// Extract registry properties
			Dictionary<string, List<string>> properties = _ParseProperties(reader);
			VirtualValueNode valueNode = _BuildRegistryNode(layer, properties, true) as VirtualValueNode;

			if (valueNode == null)
			{
				return;
			}

			// Default to 'REG_SZ' if no type value has been specified
			string sValueType = "default";
			List<string> valueData = null;
			if (properties.TryGetValue("type", out valueData))
			{
				// Only the first type line is used; the type defaults to a plain string.
				sValueType = valueData[0].ToLower();
			}

			// Extract value for non-binary strings; use one empty string if no value data
			// exists. We don't support multiple 'value=' assignments for REG_SZ or
			// REG_EXPAND_SZ types.
			if (!properties.TryGetValue("value", out valueData) || valueData.Count == 0)
			{
				valueData = new List<string>();
				valueData.Add(String.Empty);
			}
		
			// If a short name path has been defined in the data for this segment, the users are referring to
			// a file that has a longname alias. Therefore we will queue this to be handled later once the filesystem
			// is fully populated.
			// Note: I have no evidence of classic REG_DWORD types being configured with ShortPath references.
			Regex pathValidator = new Regex(c_RegExShortNamePath);

			// Type may be case insenstive, force lower case to match
			switch (sValueType.ToLower())
			{
				case "default": // REG_SZ
				case "string":
					valueNode.StringValue = valueData[0];
					if (pathValidator.Match(valueNode.StringValue).Success)
					{
						s_listDeferredShortnameNodes.Add(valueNode);
					}
					break;

				case "expand string": // REG_EXPAND_SZ
					valueNode.ExpandStringValue = valueData[0];
					if (pathValidator.Match(valueNode.ExpandStringValue).Success)
					{
						s_listDeferredShortnameNodes.Add(valueNode);
					}
					break;

				case "multi string": // REG_MULTI_SZ
					// AXT handling has been observed where the blob is slightly longer than the
					// total provided by the lines. Therefore we will attempt to extract a
					// property named 'length', and will trim the output string appropriately.
					string sBlobString = string.Empty;
					int fullLength = _BuildBlobString(properties, valueData, out sBlobString);

					// The length is in bytes and each byte is two hex characters, so length 6
					// expects a 12-character blob; a mismatch is only warned about.
					if (fullLength < 0 || fullLength * 2 != sBlobString.Length)
					{
						ImportLog.LogWarning(String.Format(ImportResources.UnknownRegistryNodeFormat, valueNode.Name));
					}

					// Trim any garbage off and copy the valid data only
					if (sBlobString.EndsWith("0000")) // There's sometimes a spurious trailing UNICODE \0
					{
						sBlobString = sBlobString.Substring(0, sBlobString.Length - 4);
					}

					string[] sb = _SplitHexOnNullBytes(sBlobString);
					valueNode.StringArrayValue = new string[sb.Length];
					valueNode.PathInformationTuplesArray = new int[sb.Length][];
					Boolean deferred = false;

					for (int i = 0; i < sb.Length; i++)
					{
						byte[] blob = Util.StringToBlob(sb[i]);
						valueNode.StringArrayValue[i] = Encoding.ASCII.GetString(blob);

						// Defer value if we match a short path name
						if (pathValidator.Match(valueNode.StringArrayValue[i]).Success && !deferred)
						{
							deferred = true; // MULTI_SZ is expanded to null terminated array
							s_listDeferredShortnameNodes.Add(valueNode);
						}
					}
					break;

				case "binary": // REG_BINARY
				case "none": // REG_NONE
					string sBlobString2 = string.Empty;
					int fullLength2 = _BuildBlobString(properties, valueData, out sBlobString2);
					if (fullLength2 < 0 || fullLength2 * 2 != sBlobString2.Length)
					{
						ImportLog.LogWarning(String.Format(ImportResources.UnknownRegistryNodeFormat, valueNode.Name));
					}

					valueNode.BlobValue = Util.StringToBlob(sBlobString2);
					
					break;

				case "dword": // REG_DWORD
					string sDWordString = valueData[0];
					// A "0x" prefix is optional; the rest is always parsed as hexadecimal, so "10"
					// means 16.
					if(sDWordString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
					{
						sDWordString = sDWordString.Substring(2);
					}

					valueNode.UInt32Value = UInt32.Parse(sDWordString, NumberStyles.HexNumber);
					break;
			}
		}

		private static int _BuildBlobString(Dictionary<string, List<string>> props, List<string> values, out string blob)
		{
			int fullLength = -1;
			string lengthString = String.Empty;
			if (_GetSingleValueProperty(props, "length", out lengthString))
			{
				// A missing or unparsable length leaves -1, which callers treat as a length
				// mismatch.
				int.TryParse(lengthString, out fullLength);
			}

			StringBuilder sb = new StringBuilder();
			foreach (String s in values)
			{
				// Spaces between hex byte pairs are removed so lines join into one continuous hex
				// string.
				sb.Append(s.Replace(" ", ""));
			}
			blob = sb.ToString().ToString();

			return fullLength;
		}

		private static string[] _SplitHexOnNullBytes(string sHex)
		{
			// Splits a hex string on "00" bytes, checking only at byte (two character) boundaries
			List<string> parts = new List<string>();
			int start = 0;
			for (int i = 0; i + 1 < sHex.Length; i += 2)
			{
				if (sHex[i] == '0' && sHex[i + 1] == '0')
				{
					parts.Add(sHex.Substring(start, i - start));
					start = i + 2;
				}
			}
			parts.Add(sHex.Substring(start));
			return parts.ToArray();
		}

		private static VirtualNode _BuildRegistryNode(Layer layer, Dictionary<string, List<string>> props, bool fValueNode)
		{
			string sRegKey = String.Empty;
			if (!_GetSingleValueProperty(props, "key", out sRegKey))
			{
				throw new Exception(String.Format(ImportResources.UnknownRegistryNodeFormat, "key"));
			}

			// Not all nodes have a value; but if they do, it is the string property 'name'. We don't test this for the key import.
			string sRegValue = String.Empty;
			if (fValueNode && !_GetSingleValueProperty(props, c_NameProperty, out sRegValue))
			{
				throw new Exception(String.Format(ImportResources.UnknownRegistryNodeFormat, c_NameProperty));
			}

			// Replace AXT data with Windows Installer data if necessary - AXT
			// only supports x86 compat, but we support multitarget.
			bool bIsReplaced = ImportUtil.ReplaceRegistryTokens(ref sRegKey);

			// If registry key fails to map, warn.
			VirtualKeyNode key = layer.Registry.GetKey(sRegKey, true); // Autocreate missing key
			if (key == null)
			{
				if (bIsReplaced)
				{
					ImportLog.LogWarning(String.Format(ImportResources.UnknownRegistryNodeFormat, sRegKey));
				}
				else
				{
					ImportLog.LogWarning(String.Format(ImportResources.UnsupportedRegistryNodeFormat, sRegKey));
				}
				// Returns null here, so value handling stops for keys that could not be mapped.
				return key;
			}
			
			// Value nodes need to get value extracted
			if (fValueNode)
			{
				return key.GetValue(sRegValue, true);
			}
			else
			{
				// AXT doesn't track keys which don't have a value; but we want to base Isolation on them... by default to Machine
				key.Isolation = VirtualNodeIsolation.Machine;
			}

			// Return the key node
			return key;
		}

		private static void _HandleDirectoryCreate(StreamReader reader, Layer layer, String layerFilesRootFolder)
		{
			Dictionary<string, List<string>> properties = _ParseProperties(reader);

			string inputDir = string.Empty;
			if (!_GetSingleValueProperty(properties, "directory", out inputDir))
			{
				ImportLog.LogError(String.Format(ImportResources.InvalidProperty, "Directory"));
				return;
			}

			_CreateVirtualDirectory(layer, inputDir, layerFilesRootFolder);
		}

		private static void _HandleFileCopy(StreamReader reader, Layer layer, String inputFolder, String layerFilesRootFolder)
		{
			Dictionary<string, List<string>> properties = _ParseProperties(reader);

			string source = string.Empty;
			string target = string.Empty;

			// Get source path
			if (!_GetSingleValueProperty(properties, "source", out source))
			{
				ImportLog.LogError(String.Format(ImportResources.InvalidProperty, "Source"));
				return;
			}
			// Only the %SOURCE_PATH% token is replaced, so sources are read relative to the AXT's
			// own folder.
			source = source.Replace("%SOURCE_PATH%", inputFolder);

			// Sources that resolve outside the AXT folder, such as through "..", are rejected and
			// logged rather than copied.
			if (!_IsPathInsideFolder(source, inputFolder))
			{
				ImportLog.LogError(String.Format(ImportResources.InvalidProperty, "Source"));
				return;
			}

			// Get target path
			if (!_GetSingleValueProperty(properties, "target", out target))
			{
				{
					ImportLog.LogError(String.Format(ImportResources.InvalidProperty, "Target"));
					return;
				}
			}

			// We need to split the path into a filename and a directory; the directory is the important part
			// to us here
			string path = Path.GetDirectoryName(target);

			VirtualDirNode vdnTargetDir = layer.Filesystem.GetDir(path);
			// A directory node without its folder on disk is recreated so the copy below has a
			// destination.
			if (vdnTargetDir == null  || !Directory.Exists(Path.Combine(layerFilesRootFolder, vdnTargetDir.GetFullPath())))
			{
				vdnTargetDir = _CreateVirtualDirectory(layer, path, layerFilesRootFolder);

				if (vdnTargetDir == null )
				{
					ImportLog.LogWarning(String.Format(ImportResources.UnknownPathTokenFormat, path));
					return;
				}
			}

			VirtualFileNode vfnTargetFile = vdnTargetDir.GetFile(Path.GetFileName(target), true);
			vfnTargetFile.SetSourcePath(Path.Combine(layerFilesRootFolder, vfnTargetFile.GetFullPath()));
			// Overwrites any file already copied to the same target, so a later File Copy entry
			// for a path wins.
			File.Copy(source, vfnTargetFile.SourcePath, true);
		}

		private static bool _IsPathInsideFolder(string path, string folder)
		{
			string sBase = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
			// The trailing separator stops a sibling like "C:\AppX" from passing as inside
			// "C:\App".
			if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				sBase += Path.DirectorySeparatorChar;
			}

			string sFull = Path.GetFullPath(path);
			return sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
		}

		private static VirtualDirNode _CreateVirtualDirectory(Layer layer, string path, string layerFilesFolder)
		{
			VirtualDirNode node = layer.Filesystem.GetDir(path, true);
			if (node == null)
			{
				ImportLog.LogError(String.Format(ImportResources.MissingFileFormat, path));
				return null;
			}

			// The directory creation is a little inefficient, as is the GetDir, but it doesn't matter as this is processed once.
			path = Path.Combine(layerFilesFolder, node.GetFullPath());
			// Creates the matching folder under the layer's files root, so file copies into this
			// node have a place on disk.
			Directory.CreateDirectory(path);

			return node;
		}
	}
}
