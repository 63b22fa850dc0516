using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Utility;

namespace PelvaZa.Import
{
    /// <summary>
    /// All regualr expressions in this file exist to locate and convert shortnames (ex. PROGRA~1) to their longname counterparts.
    /// While regex is precise, it's also unwieldly to read and follow, especially for simple patterns like
    /// only allowing letters.
    /// 
    /// However, on the flip-side, we don't know all of the valid characters for filenames and isn't easy to programmatically
    /// generate the valid characters either (overly complex, considering six chars and only 4 require checks).
    /// 
    /// See "http://en.wikipedia.org/wiki/8.3_filename#Directory_entry"
    /// 
    /// </summary>  
    public class ImportAxt
    {
        private const string c_ShortTargetPath = "%SHORT_TARGET_PATH%";
        private const string c_TargetPath = "%TARGET_PATH%";
        private const string c_NameProperty = "name";

        private const int MAX_PATH = 260;

        /// <summary>
        /// The following characters are always invalid in 8.3 filenames.
        /// </summary>
        const string c_sAlwaysInvalid = "\\\\/:*?\"<>|";

        /// <summary>
        /// The classic valid characters for 8.3 filenames. Valid characters other than "controlled invalid".
        /// </summary>
        const string c_sShortFilenameValid = @"\w!#$'()-`{}~";

        /// <summary>
        /// Forced to use in-group character group due to some unknown bug in regex. Calling out underscore explicitly as
        /// here as a valid character in short names. Underscore is a valid-if-convenient character, which would otherwise
        /// break shortname-guessing without special handling.
        /// </summary>
        private const string c_sUnderscoreCharacters = "[+;=\\[\\]_]";

        private static readonly string c_RegExShortFilename = string.Format("[{0}]{{3,6}}\\~[1-4](\\.[{0}]{{,3}})?", c_sShortFilenameValid);

        private static readonly string c_RegExShortNamePath = @"[\\/]" + c_RegExShortFilename;
           
        #region Members
        /// <summary>
        /// This module has only been designed and tested for AXT version 3.1
        /// </summary>
        private static Dictionary<string, int> s_SupportedVersions = new Dictionary<string, int>();

        /// <summary>
        /// Supported Tokens
        /// </summary>
        private static Dictionary<string, string> s_PathTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static List<Dictionary<string, List<string>>> s_DeferredShortcutProperties = new List<Dictionary<string, List<string>>>();
        static List<VirtualValueNode> s_listDeferredShortnameNodes = new List<VirtualValueNode>();
        #endregion

        static ImportAxt()
        {
            s_SupportedVersions.Add("3.1", 0);
            _InitPathMappings();
        }

        public static bool Verify(string file)
        {
            using (StreamReader reader = new StreamReader(file))
            {
                // Verify the header
                string sHeader = reader.ReadLine();
                // The version must be two dot-separated digit runs, such as "3.1". Only the first
                // line is examined, so a header anywhere else does not count.
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(sHeader, @"AXT_FILE (\d+\.\d+)");
                if (!match.Success)
                {
                    return false;
                }

                // Gather AXT version
                string sAxtVersion = sHeader.Substring(match.Groups[1].Index, match.Groups[1].Length);
                // The version string must match a key exactly. "3.10" would be rejected, even
                // though it reads like 3.1.
                if (!s_SupportedVersions.ContainsKey(sAxtVersion))
                {
                    ImportLog.LogError(String.Format(ImportResources.UnsupportedVersion, sAxtVersion));
                    return false;
                }
            }

            return true;
        }

        public static bool DoImport(Configuration config, string axtPath, string outputFolder, Progress status)
        {
            // The log is cleared first, so errors reported by Verify or an earlier import do not
            // carry into this run.
            ImportLog.Reset();

            Progress.EnsureNonNull(ref status);

            try
            {
                string xappFile = Path.Combine(outputFolder, "Import.xappl");
                // The root directory is set before parsing, because GetFilesPathForLayer and the
                // file copies build their disk paths under it.
                config.SetConfigurationRootDirPath(outputFolder);

                // Set the importer meta-data XML element
                ImportUtil.SetImporterMetadata(config);

                // Parse the AXT File {...and...} Deal with remaining tokens
                _ParseAxt(config, status, axtPath, Path.GetDirectoryName(axtPath));

                // Save the changes to the configuration
                status.StartObject(ImportResources.ConfigurationSave);
                config.OutputLocation = outputFolder;
                config.Save(xappFile);
            }
            catch (Exception e)
            {
                // A failure anywhere in parsing, copying or saving ends up here. Examples are a
                // bad section line, an unparsable dword or a failed File.Copy. The configuration
                // is then not saved.
                ImportLog.LogError(string.Format(ImportResources.ExceptionFormat, e.Message));
                return false;
            }

            // Success!
            return true;
        }

        #region AXT Conversion
        private static void _InitPathMappings()
        {
            s_PathTokens.Clear();
            // This token maps to itself so that it survives _MapPathTokens. _HandleFileCopy later
            // replaces it with the folder that holds the capture script.
            s_PathTokens.Add("%SOURCE_PATH%", "%SOURCE_PATH%");
            s_PathTokens.Add("%*PROGRAMS%", "@PROGRAMS@");
            s_PathTokens.Add("%*TEMPLATES%", "@TEMPLATES@");
            s_PathTokens.Add("%*COMMONPROGRAMS%", "@PROGRAMSCOMMON@");
            s_PathTokens.Add("%*USERPROFILE%", "@PROFILE@");
            s_PathTokens.Add("%*PROGRAMFILESCOMMON%", "@PROGRAMFILESCOMMONX86@");
            s_PathTokens.Add("%*WINSYSDIR%", "@SYSWOW64@");
            s_PathTokens.Add("%*WINDIR%", "@WINDIR@");
            // Some tokens expand to a macro plus a subfolder. "%*TEMPDIR%\a.txt" becomes
            // "@APPDATALOCAL@\Temp\a.txt".
            s_PathTokens.Add("%*TEMPDIR%", @"@APPDATALOCAL@\Temp");
            s_PathTokens.Add("%*PROGRAMFILES%", "@PROGRAMFILESX86@");
            s_PathTokens.Add("%*COMMONAPPDATA%", "@APPDATACOMMON@");
            s_PathTokens.Add("%*COMMONDESKTOP%", "@DESKTOPCOMMON@");
            s_PathTokens.Add("%*APPDATA%", "@APPDATA@");
            s_PathTokens.Add("%*FONTS%", @"@WINDIR@\Fonts");
            s_PathTokens.Add("%*DESKTOP%", "@DESKTOP@");
        }

        private static void _ParseAxt(Configuration config, Progress status, string path, string inputFolder)
        {
            ImportLog.LogInfo(ImportResources.AxtParse);

            status.StartPhase(ImportResources.AxtParse, 1);

            //Reinitialize mappings to get ready for parsing. 
            //It's important so we don't have multiple attempts corrupt one another.
            _InitPathMappings();
            s_DeferredShortcutProperties.Clear();
            s_listDeferredShortnameNodes.Clear();

            // Everything this importer writes goes to the layer named "Default".
            Layer layer = config.Layers["Default"];

            string sOutputFolder = config.GetFilesPathForLayer(layer.Name);

            System.Text.RegularExpressions.Regex sectionRegex = new System.Text.RegularExpressions.Regex(@"\[([^\]]+)\]");

            using (StreamReader reader = new StreamReader(path))
            {
                // The header is read and discarded. Only Verify checks its version.
                string sHeader = reader.ReadLine();  // First line is always the header (AXT_FILE ...)

                // Parse the AXT contents
                string sLine = null;
                while ((sLine = reader.ReadLine()) != null)
                {
                    // Blank lines between sections are skipped. Every other line has to be a
                    // section header like "[File Copy]", or the whole import fails.
                    sLine = sLine.Trim();
                    if (!String.IsNullOrEmpty(sLine))
                    {
                        System.Text.RegularExpressions.Match match = sectionRegex.Match(sLine);
                        if (!match.Success)
                        {
                            throw new Exception(string.Format(ImportResources.InvalidSection, sLine));
                        }

                        // The section name is the text inside the first pair of brackets, trimmed.
                        // Any text after the closing bracket is ignored.
                        string sSection = sLine.Substring(match.Groups[1].Index, match.Groups[1].Length).Trim();

                        status.StartObject(sSection);
                        // Each handler reads the section body until its terminating blank line.
                        // When it returns, the reader is positioned for the next header.
                        _ParseSection(layer, sSection, reader, inputFolder, sOutputFolder);
                    }
                }
            }

            // Resolve deferred shortcut creation.
            _ResolveDeferredShortcuts(config, sOutputFolder);

            // Resolve deferred registry nodes that contained short file path names.
            _ResolveDeferredShortnamesNodes(config);

            status.PhaseDone();
        }

        private static void _ParseSection(Layer layer, string sectionName, StreamReader reader, string inputFolder, string layerFilesRootFolder)
        {
            // Section names are matched case-insensitively.
            sectionName = sectionName.ToLower();
            switch (sectionName)
            {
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
                    //
                    // Shortcut add section simply adds the shortcut properties to a temp. collection. These shortcut properties are
                    // _supposed_ to contain all the shortcut properties we need to create a shortcut, however, we'll be adding the
                    // icon properties to the shortcut node post-parsing, because script doesn't guarantee that an icon will be set. 
                    //
                    s_DeferredShortcutProperties.Add(_ParseProperties(reader));
                    break;
                case "application caption":
                case "registry key delete":
                case "registry value delete":
                case "ini identifier create":
                case "ini identifier delete":
                case "application date":
                case "application name":
                case "application time":
                case "application distribution rules":
                case "application flags":
                case "inventory disk":
                    // These sections are known but not converted. Their bodies are still consumed
                    // so that parsing stays aligned.
                    _SkipSection(reader, sectionName);
                    break;
                default:
                    // An unknown section is skipped the same way, not rejected.
                    _SkipSection(reader, sectionName);
                    break;
            }
        }

        private static void _SkipSection(StreamReader reader, string sSectionName)
        {
            ImportLog.LogInfo(string.Format(ImportResources.UnableToImportFormat, sSectionName));

            string sLine = string.Empty;
            // The body ends at the first blank or whitespace-only line, or at the end of the file.
            while ((sLine = reader.ReadLine()) != null)
            {
                if (String.IsNullOrEmpty(sLine.Trim()))
                {
                    break;
                }
            }
        }

        private static Dictionary<string, List<string>> _ParseProperties(StreamReader reader)
        {
            Dictionary<string, List<string>> properties = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string name = string.Empty;
            string value = string.Empty;

            // The values are collected per name, so a repeated name keeps every value in order.
            // Multi-line blob values depend on this.
            while (_ParseProperty(reader, out name, out value))
            {
                // Names are compared without case, because the dictionary uses OrdinalIgnoreCase.
                if (!properties.ContainsKey(name))
                {
                    properties.Add(name, new List<string>());
                }

                properties[name].Add(value);
            }
            return properties;
        }

        private static bool _ParseProperty(StreamReader reader, out string name, out string value)
        {
            name = string.Empty;
            value = string.Empty;
            string sLine = reader.ReadLine();
            // Only a truly empty line or the end of the file ends a property list. A
            // whitespace-only line reaches the regex, has no '=', and throws.
            if (string.IsNullOrEmpty(sLine))
            {
                return false;
            }

            // The name runs up to the first '='. The value is everything after it, so values may
            // themselves contain '='. "Key=a=b" gives name "Key" and value "a=b".
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(sLine, @"([^=]+)=(.*)");
            if (!match.Success || match.Groups.Count != 3)
            {
                throw new Exception(string.Format(ImportResources.InvalidProperty, sLine));
            }

            name = sLine.Substring(match.Groups[1].Index, match.Groups[1].Length).Trim();
            // Every property value goes through the token mapping, including names and hex data.
            value = _MapPathTokens(sLine.Substring(match.Groups[2].Index, match.Groups[2].Length).Trim());
            return true;
        }

        private static bool _GetSingleValueProperty(Dictionary<string, List<string>> properties, string name, out string value)
        {
            value = string.Empty;
            List<string> listValue = null;
            // A missing name and an empty list are treated the same. Only the first value is
            // returned when several exist.
            if (!properties.TryGetValue(name, out listValue) || listValue.Count == 0)
            {
                return false;
            }
            else
            {
                value = listValue[0];
            }
            return true;
        }

        private static string _MapPathTokens(string path)
        {
            // PathReplacer runs first. Only then are the script tokens applied.
            path = PathReplacer.ReplacePath(path);

            var oldPath = path;

            foreach (string token in s_PathTokens.Keys)
            {
                // Every token from the table is replaced, so a value may hold several tokens.
                path = path.Replace(token, s_PathTokens[token]);

                if( path != oldPath )
                {
                    oldPath = path;
                }
            }
            return path;
        }

        private static void _ResolveDeferredShortcuts(Configuration config, string outputFolder)
        {
            foreach (Dictionary<string, List<string>> properties in s_DeferredShortcutProperties)
            {
                // The path is required
                string linkFilePath = string.Empty;
                if (!_GetSingleValueProperty(properties, "Link File Path", out linkFilePath))
                {
                    ImportLog.LogWarning(string.Format(ImportResources.InvalidProperty, "Link File Path"));
                    continue;
                }


                string executablePath = string.Empty;
                if (!_GetSingleValueProperty(properties, "EXE Path", out executablePath))
                {
                    // A failed lookup leaves executablePath empty, so the warning always shows the
                    // property name instead.
                    if (string.IsNullOrEmpty(executablePath))
                    {
                        executablePath = "EXE Path";
                    }

                    ImportLog.LogWarning(string.Format(ImportResources.InvalidShortcutPath, executablePath));
                    continue;
                }

                // Create the virtual startup file if it does not exist
                StartupFile startupFile = config.StartupFiles.GetStartupFileFromPath(executablePath);
                if (startupFile == null)
                {
                    startupFile = new StartupFile(config,
                                                  executablePath,
                                                  config.StartupFiles.CreateUniqueTag(Path.GetFileNameWithoutExtension(executablePath)),
                                                  string.Empty,
                                                  config.StartupFiles.Count == 0,
                                                  TargetArchitecture.AnyCpu);

                    config.StartupFiles.Add(startupFile);
                }


                // Create the shortcut node or get an existing one based on the <Link File Path>
                Shortcut shortcut = config.Layers["Default"].Shortcuts.GetNodeFromPath(linkFilePath, true);
                if (shortcut == null)
                {
                    continue;
                }

                shortcut.Folder = false;
                shortcut.Target = startupFile;

                string arguments = string.Empty;
                if (_GetSingleValueProperty(properties, "Command-Line", out arguments))
                {
                    shortcut.Arguments = arguments;
                }

                string iconPath = string.Empty;
                string iconIndex = string.Empty;
                // Both Icon Path and Icon Index must be present and the path non-empty. Otherwise
                // the icon comes from the executable.
                bool hasIconPathAndIndex = _GetSingleValueProperty(properties, "Icon Path", out iconPath) && _GetSingleValueProperty(properties, "Icon Index", out iconIndex) && !string.IsNullOrEmpty(iconPath);

                VirtualFileNode exeNode = hasIconPathAndIndex ? config.Layers.DefaultLayer.Filesystem.GetFile(iconPath, false) : null;

                // When icon path and index are both given in the AXT file, we will want to create some resource
                // icon info based off of the path and index (e.g. My.exe,1, would become an Icon with an Index value of 1)
                if (hasIconPathAndIndex && exeNode != null)
                {
                    string fullIconPath = Path.Combine(outputFolder, exeNode.GetFullPath());
                    // The string is "<full path>,<index>". For example
                    // "C:\pkg\Files\@PROGRAMFILESX86@\App\My.exe,1" gives index 1.
                    shortcut.ResourceIcon = ResourceIcon.ResourceFromRegistryString(fullIconPath + "," + iconIndex);
                }
                else
                {
                    // As a final resort gather any icon resource existent from the startup file itself.
                    VirtualFileNode exe = startupFile.GetVirtualFilesystemNode();
                    if (exe != null)
                    {
                        List<ResourceIcon> icons = ResourceIcon.ExtractAllIcons(exe.SourcePath);
                        if (icons != null && icons.Count > 0)
                        {
                            // Only the first icon in the executable is used.
                            shortcut.ResourceIcon = icons[0];
                        }
                    }
                }

            }
        }


        #region MACRO
        private static void _HandleMacro(StreamReader reader)
        {
            Dictionary<string, List<string>> properties = _ParseProperties(reader);

            // Parse it out
            string name = string.Empty;
            // A macro without a name or a value is skipped with a warning. It is not fatal.
            if (!_GetSingleValueProperty(properties, c_NameProperty, out name))
            {
                ImportLog.LogWarning(string.Format(ImportResources.InvalidProperty, c_NameProperty));
                return;
            }
                
            // Tokens are bounded by two '%' marks in the sequence
            name = string.Format("%{0}%", name);

            string sValue = string.Empty;
            if (!_GetSingleValueProperty(properties, "value", out sValue))
            {
                ImportLog.LogWarning(string.Format(ImportResources.InvalidProperty, "value"));
                return;
            }

            // Map it (if it's not there already)
            if (!s_PathTokens.ContainsKey(name))
            {
                // The first definition of a token wins. Built-in tokens cannot be redefined by a
                // macro.
                s_PathTokens.Add(name, sValue);
            }

            if (name.Equals(c_TargetPath, StringComparison.OrdinalIgnoreCase))
            {
                // The short target path is used regularly in shortcuts, adding a special case here
                //  to replace with the new value of the target path, as well.
                s_PathTokens[c_ShortTargetPath] = sValue;
            }
        }
        #endregion

        #region SHORTNAMES

        private static void _ResolveDeferredShortnamesNodes(Configuration config)
        {
            foreach( var node in s_listDeferredShortnameNodes )
            {
                if( node.StringValue != null )
                {
                    // Only one value kind is converted per node. The first non-null kind in this
                    // order is used.
                    node.StringValue = _ConvertShortValueToLongValue(config, node.StringValue, node);
                }
                else if( node.ExpandStringValue != null )
                {
                    node.ExpandStringValue = _ConvertShortValueToLongValue(config, node.ExpandStringValue, node);
                }
                else if( node.StringArrayValue != null )
                {
                    List<string> listConvertedValue = new List<string>();

                    foreach( string value in node.StringArrayValue )
                    {
                        System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(c_RegExShortNamePath);
                        // Only the array entries that contain a slash followed by a short name are
                        // converted. The other entries are copied unchanged.
                        if( re.IsMatch(value) )
                        {
                            listConvertedValue.Add(_ConvertShortValueToLongValue(config, value, node));
                        }
                        else
                        {
                            listConvertedValue.Add(value);
                        }
                    }
                    node.StringArrayValue = listConvertedValue.ToArray();
                }
            }
        }

        private static string _ConvertShortValueToLongValue(Configuration config, string sShortPath, VirtualValueNode regNode)
        {
            // A component is any run without whitespace or commas that contains '~'. In
            // "C:\PROGRA~1\App.exe,0" that run is "C:\PROGRA~1\App.exe".
            var regexFindAllComponents = new System.Text.RegularExpressions.Regex(@"[^\s,]*~[^\s,]*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            foreach( System.Text.RegularExpressions.Match mShortName in regexFindAllComponents.Matches(sShortPath) )
            {
                VirtualNode virtualNode = _GetNodeFromShortPath(config, mShortName.Value);
                if( virtualNode != null )
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("From virtual filesystem: {0} => {1}", mShortName.Value, virtualNode.GetFullPath()));
                    // Replace changes every occurrence of the component in the value, not only
                    // this match.
                    sShortPath = sShortPath.Replace(mShortName.Value, virtualNode.GetFullPath());
                    continue;
                }

                //
                //  Since we couldn't find the path in the VFS, then try to convert using the windows file system.
                //
                string sShortName = PathReplacer.RevertPath(mShortName.Value, false);

                System.Text.StringBuilder sLongName = new System.Text.StringBuilder(MAX_PATH + 1);
                // A return of 0 means the host could not resolve the path.
                if( Braretro.Common.Utility.Win32.Win32Api.GetLongPathName(sShortName, sLongName, MAX_PATH) > 0 )
                {
                    // Host results are turned back into macro form, so that the stored value stays
                    // portable.
                    string sLongNameReplacedPath = PathReplacer.ReplacePath(sLongName.ToString());

                    System.Diagnostics.Trace.WriteLine(string.Format("From host filesystem: {0} => {1}", mShortName.Value, sLongNameReplacedPath));

                    sShortPath = sShortPath.Replace(mShortName.Value, sLongNameReplacedPath);
                    continue;
                }

                // Couldn't find path.
                System.Diagnostics.Trace.WriteLine(string.Format("Couldn't find {0}", mShortName.Value));
                // An unresolved component is left in its short form and reported against the
                // registry node that holds it.
                ImportLog.LogWarning(string.Format(ImportResources.UnresolvedShortFileName, PathReplacer.RevertPath(mShortName.Value, false), regNode.GetFullPath()));
            }

            return sShortPath;
        }

        private static VirtualNode _GetNodeFromShortPath(Configuration config, string sShortPath)
        {
            // The first backslash-separated part must be a root the filesystem knows, such as
            // "@PROGRAMFILESX86@". If it is not, there is no virtual match.
            List<string> listShortPathParts = new List<string>(sShortPath.Split(new char[] { '\\' }));

            //
            // First part of the path should be the virtual path.
            // i.e. for %PROGRAMFILES%\test\afile~l.txt, look for "%PROGRAMFILES%" in VFS.
            //
            string sVirtualPathIndicator = listShortPathParts[0];
            listShortPathParts.RemoveAt(0);

            VirtualNode node = config.Layers.DefaultLayer.Filesystem.GetDir(sVirtualPathIndicator);
            if( node == null )
            {
                return null;
            }

            return _GetNodeFromShortPath(node as VirtualDirNode, listShortPathParts);
        }

        private static VirtualNode _GetNodeFromShortPath(VirtualDirNode node, List<string> listShortPathParts)
        {
            // Recursion ends when every part has been consumed, and the node reached is returned.
            if( listShortPathParts.Count == 0 )
            {
                return node;
            }

            string sNodeToMatch = listShortPathParts[0];
            listShortPathParts.RemoveAt(0);

            // An exact child name is tried first. Guessing from the short name happens only when
            // that fails and the part looks like a short name.
            VirtualNode match = node.GetNode(sNodeToMatch);
            if( match == null )
            {
                if( System.Text.RegularExpressions.Regex.IsMatch(sNodeToMatch, c_RegExShortFilename) )
                {
                    match = _MatchChildNode(node, sNodeToMatch);
                }

                if( match == null )
                {
                    return null;
                }
            }

            // Only directories continue the walk. A file matching the last part is returned;
            // a file matching an earlier part gives null.
            if( match is VirtualDirNode )
            {
                return _GetNodeFromShortPath(match as VirtualDirNode, listShortPathParts);
            }

            if( listShortPathParts.Count == 0 )
            {
                return match;
            }

            return null;
        }

        private static VirtualNode _MatchChildNode(VirtualDirNode node, string sMatchShortname)
        {
            var re = _CreateRegexFromShortname(sMatchShortname);

            foreach( VirtualNode child in node.GetAllChildren() )
            {
                string sChildName = child.Name;
                // A child with no extension gets a trailing dot. The pattern always ends in either
                // ".ext" or a bare ".", so "Readme" is compared as "Readme.".
                if( !sChildName.Contains(".") )
                {
                    // When the child has NO extension, we add on a "." at the end to make it
                    //  symetrical with our regex. Some adjustment may be handled inside of the regex
                    //  to make this tweak NOT needed here, but in this case the regex is shared with calls
                    //  that don't use it this way.
                    sChildName += ".";
                }

                var mResult = re.Match(sChildName);
                // The regex is not anchored, so the matched text must equal the whole child name.
                // A partial match inside a longer name does not count.
                if( mResult.Value == sChildName )
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Create a regular expression that can match only LONG names to the shortname specified.
        /// Currently using some assumptions, but does break things into more explicit bites to (hopefully) explain
        /// some of the ins and outs of shortname-guessing.
        /// 
        /// http://en.wikipedia.org/wiki/8.3_filename#Directory_entry
        /// </summary>
        /// <param name="sShortname"></param>
        /// <returns></returns>
        private static System.Text.RegularExpressions.Regex _CreateRegexFromShortname(string sShortname)
        {
            string[] arrNameAndStuff = sShortname.Split(new char[] { '.' });

            //
            //  Split into the name part and the extension part.
            //
            string sExtension = arrNameAndStuff[0];
            string sShortnameStuff = arrNameAndStuff.Length > 1 ? arrNameAndStuff[1] : string.Empty;


            //
            //  Build Regex for extension. We ignore any shortname stuff completely, but we need to check if there was an extension.
            //
            string sRegexExtension = string.Format(@"(\.({0})|\.)", _CreateRegexForFilenamePart(sShortnameStuff, true, sShortnameStuff.Length == 3));

            // This detects the form with four hex digits before "~n", for example "AB12~1". The
            // name then has to be matched two ways.
            var mShortnameReplacementMatch = System.Text.RegularExpressions.Regex.Match(sExtension, @"([0-9a-fA-F]{4}~[1-4])");

            string sName = string.Empty;
            if( mShortnameReplacementMatch.Success )
            {
                //  NOTE: Do NOT search for values %xxxx before ~1-4. That does not work.
                sName = _CreateRegexForFilenamePart(sExtension.Replace(mShortnameReplacementMatch.Value, string.Empty), false, sExtension.Length == 8);
            }

            //
            // Build the regex for the "special" part which ends with ~1-4.
            //
            System.Text.RegularExpressions.Match mReplacement = System.Text.RegularExpressions.Regex.Match(sExtension, @"~[1-4]");
            // The "~n" is removed, and the rest becomes required characters in order. "PROGRA~1"
            // requires P,R,O,G,R,A, with optional filler in between.
            string sReplacementPart = _CreateRegexForFilenamePart(sExtension.Replace(mReplacement.Value, string.Empty), false, sExtension.Length == 8);

            string sFileName;
            if( mShortnameReplacementMatch.Success )
            {
                // Matches xxxx~1 or whatever.
                sFileName = string.Format(@"({0}|{1})", sName, sReplacementPart); 
            }
            else
            {
                // We only ever have one of them, of course. But use the ~1-4 version if we don't have a %xxxx= version
                sFileName = sReplacementPart; 
            }

            // The pattern is the name part directly followed by the extension part.
            string sPattern = sFileName + sRegexExtension; 

            // Short names are not case-sensitive, so the long-name match ignores case.
            return new System.Text.RegularExpressions.Regex(sPattern,
                                                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static string _CreateRegexForFilenamePart(string sPart, bool fThreePart, bool fFullLength)
        {
            // For the three-character part, the filler may not contain a dot, so the match cannot
            // run into the name part.
            string sThreePart = fThreePart ? "." : string.Empty;

            // The optional filler only allows characters that cannot appear in a short name, such
            // as spaces or '+'. Those are the ones dropped when the short name was built.
            string sAllowedFilenamePartChars_Optional = string.Format("[^{0}{1}{2}]*", c_sShortFilenameValid, c_sAlwaysInvalid, sThreePart);
            // Here the filler allows anything except the always-invalid characters. It is only
            // used after a full-length name.
            string sAllowedFilenamePartChars = string.Format("[^{0}{1}]*", c_sAlwaysInvalid, sThreePart);

            //
            //  Blank-return should match seemingly whatever.
            //
            if( string.IsNullOrEmpty(sPart) )
            {
                // An empty part matches any run of characters that cannot appear in a short name,
                // including none.
                return sAllowedFilenamePartChars_Optional;
            }

            //
            //  Add all the bits we're going to require, plus any optional characters 
            //  InbetWEEN the required chars to allow manual forcing.
            //
            StringBuilder sbRequiredFileParts = new StringBuilder();
            sbRequiredFileParts.Append(sAllowedFilenamePartChars_Optional);
            for( int iPart = 0; iPart < sPart.Length; iPart++ )
            {
                char sCharacter = sPart[iPart];
                if( sCharacter == '_' )
                {
                    // In a short name, '_' can stand for a character that was replaced. This class
                    // lets it match '+', ';', '=', '[', ']' or '_' in the long name.
                    sbRequiredFileParts.Append(c_sUnderscoreCharacters);
                }
                else
                {
                    sbRequiredFileParts.Append(sCharacter);
                }

                sbRequiredFileParts.Append(sAllowedFilenamePartChars_Optional);
            }

            //
            //  Check full length requirement.
            //
            if( fFullLength )
            {
                // An eight-character name was probably cut short, so any further valid characters
                // may follow. For example, "PROGRA~1" then also allows "Program Files".
                sbRequiredFileParts.Append(sAllowedFilenamePartChars);
            }
            else
            {
                sbRequiredFileParts.Append(sAllowedFilenamePartChars_Optional);
            }

            return sbRequiredFileParts.ToString();
        }
        #endregion

        #region REGISTRY
        private static void _HandleRegistryKeyCreate(StreamReader reader, Layer layer)
        {
            Dictionary<string, List<string>> props = _ParseProperties(reader);

            _BuildRegistryNode(layer, props, false);
        }

        private static void _HandleRegistryValueCreate(StreamReader reader, Layer layer)
        {
            // Build regular node paths / keys
            Dictionary<string, List<string>> props = _ParseProperties(reader);
            VirtualValueNode regNode = _BuildRegistryNode(layer, props, true) as VirtualValueNode;
            if (regNode == null)
            {
                return;
            }

            string type = "default";
            List<string> value = null;
            if (props.TryGetValue("type", out value))
            {
                // Only the first "type" value counts, lowercased. An unrecognised type leaves the
                // value node created but with no data.
                type = value[0].ToLower();
            }

            // A missing value is treated as one empty string, so every case below can read
            // value[0].
            if (!props.TryGetValue("value", out value) || value.Count == 0)
            {
                value = new List<string>();
                value.Add(String.Empty);
            }


            var re = new System.Text.RegularExpressions.Regex(c_RegExShortNamePath);

            switch (type)
            {
                case "default":
                case "string":
                    regNode.StringValue = value[0];
                    // A value that contains a short-name path segment is kept for conversion after
                    // parsing, when the virtual filesystem is complete.
                    if( re.Match(regNode.StringValue).Success )
                    {
                        // For later post-processing replacement
                        s_listDeferredShortnameNodes.Add(regNode);
                    }
                    break;

                case "expand string":
                    regNode.ExpandStringValue = value[0];
                    if( re.Match(regNode.ExpandStringValue).Success )
                    {
                        s_listDeferredShortnameNodes.Add(regNode);
                    }
                    break;
                case "multi string":
                    {
                        string blob = string.Empty;
                        int cbBlob = _BuildBlobString(props, value, out blob);

                        // Check for consistency between the declared length and the actual blob value
                        if (cbBlob < 0 || cbBlob * 2 != blob.Length)
                        {
                            ImportLog.LogWarning(string.Format(ImportResources.UnknownRegistryNodeFormat, regNode.Name));
                        }

                        // In multi-string (type==2) registry entries, the last entry ends with 4 null bytes,
                        //   instead of this one being an empty item in the final results, we should remove the last
                        //   two NULL items.
                        if( blob.EndsWith("0000") )
                        {
                            // Example: "410042000000" becomes "41004200" and splits into "41",
                            // "42" and "".
                            blob = blob.Substring(0, blob.Length - 4);
                        }

                        // Each item's hex is decoded as ASCII, one byte per character.
                        string[] stringValues = _SplitHexOnNullBytes(blob);
                        regNode.StringArrayValue = new string[stringValues.Length];
                        regNode.PathInformationTuplesArray = new int[stringValues.Length][];
                        bool didDefer = false;
                        for (int i = 0; i < stringValues.Length; i++)
                        {
                            byte[] bytes = Braretro.Common.Utility.Util.StringToBlob(stringValues[i]);
                            regNode.StringArrayValue[i] = System.Text.Encoding.ASCII.GetString(bytes);

                            if( re.Match(regNode.StringArrayValue[i]).Success )
                            {
                                // The node is queued once, even if several items contain short
                                // names. The whole array is converted together later.
                                if( !didDefer )
                                {
                                    didDefer = true;

                                    //  Only ever queue a blob node once, we handle all the shortname replacement at once, below.
                                    s_listDeferredShortnameNodes.Add(regNode);
                                }
                            }
                        }
                    }
                    break;

                case "binary":
                case "none":
                    {
                        string blob = string.Empty;
                        int cbBlob = _BuildBlobString(props, value, out blob);

                        // Check for consistency between the declared length and the actual blob value
                        if (cbBlob < 0 || cbBlob * 2 != blob.Length)
                        {
                            ImportLog.LogWarning(string.Format(ImportResources.UnknownRegistryNodeFormat, regNode.Name));
                        }

                        regNode.BlobValue = Util.StringToBlob(blob);
                    }

                    
                    break;

                case "dword":
                    {
                        string singleValue = value[0];
                        if (singleValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            // An optional "0x" prefix is removed. The rest must be hex, or
                            // uint.Parse throws and the import fails.
                            singleValue = singleValue.Substring(2);
                        }
                        regNode.UInt32Value = uint.Parse(singleValue, System.Globalization.NumberStyles.HexNumber);
                    }

                    
                    break;
            }
        }

      
        /// <summary>
        /// Builds a single continuous hex string value from a collection of hex strings.
        /// </summary>
        /// <param name="props">AXT properties</param>
        /// <param name="values">Hex strings</param>
        /// <param name="a_output">As an output parameter, this string contains all of the values read in as a single hex string.</param>
        /// <returns>An integer value</returns>
        private static int _BuildBlobString(Dictionary<string, List<string>> props,
            List<string> values, out string a_output)
        {
            int length = -1;
            string valueString = string.Empty;
            if (_GetSingleValueProperty(props, "length", out valueString))
            {
                // length stays -1 only when the property is absent. A non-numeric value makes
                // TryParse return 0.
                int.TryParse(valueString, out length);
            }

            StringBuilder sb = new StringBuilder();
            foreach (string s in values)
            {
                // Spaces inside hex lines are removed, and the lines are joined in file order. "41
                // 00" and "42 00" become "41004200".
                sb.Append(s.Replace(" ", ""));
            }

            a_output = sb.ToString();
            return length;
        }

        private static string[] _SplitHexOnNullBytes(string blob)
        {
            // Splits a hex string on "00" bytes, checking only at byte (two character) boundaries
            List<string> parts = new List<string>();
            int start = 0;
            for (int i = 0; i + 1 < blob.Length; i += 2)
            {
                if( blob[i] == '0' && blob[i + 1] == '0' )
                {
                    parts.Add(blob.Substring(start, i - start));
                    start = i + 2;
                }
            }
            parts.Add(blob.Substring(start));
            return parts.ToArray();
        }

        private static VirtualNode _BuildRegistryNode(Layer layer, Dictionary<string, List<string>> props, bool fValueNode)
        {
            // Grab the registry key path
            string path = string.Empty;
            // A missing key is fatal for the whole import. Unlike the filesystem sections, it is
            // not just skipped.
            if (!_GetSingleValueProperty(props, "key", out path))
            {
                throw new Exception(string.Format(ImportResources.UnknownRegistryNodeFormat, "key"));
            }

            // If this is a value node, the name is required
            string sName = string.Empty;
            if (fValueNode && !_GetSingleValueProperty(props, c_NameProperty, out sName))
            {
                throw new Exception(string.Format(ImportResources.UnknownRegistryNodeFormat, c_NameProperty));
            }

            // Replace any path tokens we find in the key
            bool isSupported = ImportUtil.ReplaceRegistryTokens(ref path);

            // Build the registry key
            VirtualKeyNode key = layer.Registry.GetKey(path, true);
            if (key == null)
            {
                if(isSupported)
                {
                    ImportLog.LogWarning(string.Format(ImportResources.UnknownRegistryNodeFormat, path));
                }
                else
                {
                    ImportLog.LogWarning(string.Format(ImportResources.UnsupportedRegistryNodeFormat, path));
                }
                
            }
            else
            {
                // For a value node, create the value and stop here
                if (fValueNode)
                {
                    // The value is created, or reused when a value of that name already exists.
                    return key.GetValue(sName, true);
                }
                else
                {
                    // No value node, so it's just permissions from this on...
                    key.Isolation = VirtualNodeIsolation.Merge;
                }
            }

            // null is returned when the key could not be created, and callers skip that entry.
            return key;
        }
        #endregion

        #region FILESYSTEM
        private static void _HandleDirectoryCreate(StreamReader reader, Layer layer, string layerFilesRootFolder)
        {
            Dictionary<string, List<string>> props = _ParseProperties(reader);

            // Parse it out
            string path = string.Empty;
            if (!_GetSingleValueProperty(props, "directory", out path))
            {
                ImportLog.LogError(string.Format(ImportResources.InvalidProperty, "Directory"));
                return;
            }

            _CreateVirtualDirectory(layer, path, layerFilesRootFolder);
        }

        private static void _HandleFileCopy(StreamReader reader, Layer layer, string inputFolder, string layerFilesRootFolder)
        {
            Dictionary<string, List<string>> props = _ParseProperties(reader);

            // Parse it out
            string source = string.Empty;
            string target = string.Empty;
            if (!_GetSingleValueProperty(props, "source", out source))
            {
                ImportLog.LogError(string.Format(ImportResources.InvalidProperty, "Source"));
                return;
            }
            // The token is expanded before the containment check, so that check sees the real path
            // on disk.
            source = source.Replace("%SOURCE_PATH%", inputFolder);

            // The resolved source must lie under the script's folder. Anything else is rejected
            // and not copied.
            if (!_IsPathInsideFolder(source, inputFolder))
            {
                ImportLog.LogError(string.Format(ImportResources.InvalidProperty, "Source"));
                return;
            }

            if (!_GetSingleValueProperty(props, "target", out target))
            {
                ImportLog.LogError(string.Format(ImportResources.InvalidProperty, "Target"));
                return;
            }

            // Get the virtual folder for the target
            string targetFolder = Path.GetDirectoryName(target);
            VirtualDirNode virtualTargetFolder = layer.Filesystem.GetDir(targetFolder);

            // Create the virtual folders that don't already exist
            if (virtualTargetFolder == null || !Directory.Exists(Path.Combine(layerFilesRootFolder, virtualTargetFolder.GetFullPath())))
            {
                virtualTargetFolder = _CreateVirtualDirectory(layer, targetFolder, layerFilesRootFolder);
                if (virtualTargetFolder == null)
                {
                    ImportLog.LogWarning(string.Format(ImportResources.UnknownPathTokenFormat, targetFolder));
                    return;
                }
            }

            // Create the new created virtual file
            VirtualFileNode virtualCreatedFile = virtualTargetFolder.GetFile(Path.GetFileName(target), true);
            // The copy is placed under the layer files folder, at the file's virtual path.
            virtualCreatedFile.SetSourcePath(Path.Combine(layerFilesRootFolder, virtualCreatedFile.GetFullPath()));

            // Do the copy
            File.Copy(source, virtualCreatedFile.SourcePath, true);
        }

        private static bool _IsPathInsideFolder(string path, string folder)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder);
            // The trailing separator stops "C:\in" from matching "C:\input\x".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);
            // Both sides are full paths, so ".." segments are resolved before the comparison.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static VirtualDirNode _CreateVirtualDirectory(Layer layer, string path, string layerFilesFolder)
        {
            // Create/Get the target folder node itself
            VirtualDirNode virtualCreatedDirectory = layer.Filesystem.GetDir(path, true);
            if (virtualCreatedDirectory == null)
            {
                ImportLog.LogError(string.Format(ImportResources.MissingFileFormat, path));
                return null;
            }

            // Create the sub-directory structure in the config package directory...so that there are actual directories on the file system
            // (note: virtual directories only exist in the XML, the Files folder is the real folder location)
            path = Path.Combine(layerFilesFolder, virtualCreatedDirectory.GetFullPath());
            // This succeeds when the folder already exists, so repeated directory sections are
            // harmless.
            Directory.CreateDirectory(path);
            

            return virtualCreatedDirectory;
        }
        #endregion
        #endregion
    }
}
