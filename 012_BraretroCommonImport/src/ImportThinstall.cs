/*
 * Imports a captured application package into a Configuration from three sources: a settings text
 * file with bracketed sections, registry text files named after the hive roots beside it, and
 * folders named after path tokens that hold the captured files. DoImport sets the order.
 * _ReadPackage fills build options, startup files, shortcuts and extensions, and returns the
 * default isolation modes. _ReadRegistry and _ReadFiles then fill the Default layer using those
 * modes. Icons, file associations, services and environment variables are then derived, and the
 * configuration is saved last. The static token tables translate "#XX" escapes and "%Name%" path
 * tokens into "@NAME@" macros.
 */
using System;
using System.IO;
using System.Text;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Utility;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Has no instance state: every member is static. The two token dictionaries and the warning
    /// set are filled once by the static constructor and only read afterwards, so every import
    /// shares them.
    /// </summary>
    public class ImportThinstall
    {
        private static Dictionary<string, char> _dictSpecialTokens;     // Map of Rap macro key to replacement character
        private static Dictionary<string, string> _dictPathTokens;      // Map of Thinstall input location keys to output path keys
        /// <summary>
        /// Holds path-token keys, in both plain and "?" forms, whose folders are still mapped
        /// through _dictPathTokens. A match draws a TokenNotFullySupported warning when _ReadFiles
        /// finds such a folder or _ReplacePathTokens finds the token in a string.
        /// </summary>
        private static HashSet<string> _folderMacroWarnings;

        /// <summary>
        /// Runs before any static member is used, so both tables exist before Verify or DoImport.
        /// _LoadPathTokens also creates _folderMacroWarnings, which _ReadFiles and
        /// _ReplacePathTokens read.
        /// </summary>
        static ImportThinstall()
        {
            _LoadSpecialTokens();
            _LoadPathTokens();
        }

        //Given a thinstall package check to see if it appears legit
        //If so make sure that this is a legacy thinstall package
        public static bool Verify(string sPackagePath)
        {
            // Scans the whole file line by line and returns true at the first line that contains
            // "capturedusingversion" in any letter case and has an '=' anywhere, even if that line
            // is a ';' comment. A file without such a line gives false, and a missing file throws
            // from the StreamReader constructor instead of returning false.
            using (StreamReader packageFile = new StreamReader(sPackagePath))
            {
                while (!packageFile.EndOfStream)
                {
                    string sLine = packageFile.ReadLine();

                    if (sLine.ToLower().Contains("capturedusingversion"))
                    {
                        if (sLine.IndexOf('=') >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null image name makes the full overload save the result as "Import.xappl" inside the
        /// output folder.
        /// </summary>
        public static bool DoImport(Configuration config, string packagePath, string outputFolder, Progress status)
        {
            return DoImport(config, packagePath, outputFolder, null, status);
        }

        /// <summary>
        /// Returns true only if every step ran and the configuration was saved. Any exception skips
        /// the remaining steps, is logged, and yields false with nothing saved. The steps stay in
        /// this order because each later step reads what an earlier one put into the Default layer.
        /// </summary>
        public static bool DoImport(Configuration config, string packagePath, string outputFolder, string imageName, Progress status)
        {
            // Clears the log first so warnings from an earlier import do not mix with this one;
            // EnsureNonNull lets callers pass a null Progress.
            ImportLog.Reset();
            Progress.EnsureNonNull(ref status);

            try
            {
                // The registry text files and the token-named file folders are looked up next to
                // the package file, not in the output folder.
                string folderPath = Path.GetDirectoryName(packagePath);
                config.SetConfigurationRootDirPath(outputFolder);

                // Sets the default output location. An OutDir build option read by _ReadPackage
                // may overwrite it, but the .xappl file is still saved under outputFolder.
                config.OutputLocation = outputFolder;
                ImportUtil.SetImporterMetadata(config);

                // Load package, registry, and files
                VirtualNodeIsolation defaultFilesystemIsolation;
                VirtualNodeIsolation defaultRegistryIsolation;
                bool fAutoStartServices;
                bool fKeepAliveServices;
                // The package is read first because it yields the default isolation modes and
                // service flags used below. It also creates the startup files, shortcuts and file
                // extensions that later steps resolve.
                _ReadPackage(config, packagePath, outputFolder, status, out defaultFilesystemIsolation, out defaultRegistryIsolation, out fAutoStartServices, out fKeepAliveServices);

                // The default registry isolation is set on the four registry roots before any key
                // is read. _ReadRegistry also receives it as the fallback for keys whose own mode
                // cannot be parsed.
                config.Layers["Default"].Registry.Classes.Isolation = defaultRegistryIsolation;
                config.Layers["Default"].Registry.CurrentUser.Isolation = defaultRegistryIsolation;
                config.Layers["Default"].Registry.LocalMachine.Isolation = defaultRegistryIsolation;
                config.Layers["Default"].Registry.Users.Isolation = defaultRegistryIsolation;

                // The three registry files are read in turn into the same registry; a missing file
                // is only logged, so a package without one still imports.
                string sRegistryHklmPath = Path.Combine(folderPath, "HKEY_CURRENT_USER.txt");
                _ReadRegistry(config.Layers["Default"].Registry, sRegistryHklmPath, defaultRegistryIsolation, status);

                string sRegistryHkcuPath = Path.Combine(folderPath, "HKEY_LOCAL_MACHINE.txt");
                _ReadRegistry(config.Layers["Default"].Registry, sRegistryHkcuPath, defaultRegistryIsolation, status);

                string sRegistryUsersPath = Path.Combine(folderPath, "HKEY_USERS.txt");
                _ReadRegistry(config.Layers["Default"].Registry, sRegistryUsersPath, defaultRegistryIsolation, status);

                // Only used when saving at the end; with imageName "App.xappl" and outputFolder
                // "C:\Out" the path is "C:\Out\App.xappl".
                string sThinstallPath = Path.Combine(outputFolder, String.IsNullOrEmpty(imageName) ? "Import.xappl" : imageName);

                // Copies the captured files into the layer's files area and builds the virtual
                // filesystem with the package's default filesystem isolation.
                _ReadFiles(config, folderPath, defaultFilesystemIsolation, status);

                //resolve icons for shortcuts
                foreach (var shortcut in config.Layers.DefaultLayer.MsiShortcuts.GetAllShortcuts())
                {
                    // Only non-folder shortcuts with a target get an icon, and the first icon
                    // extracted from the target's SourcePath is used. Any exception is swallowed
                    // per shortcut so one failure does not stop the others or the import.
                    if (shortcut.Folder == false && shortcut.Target != null)
                    {
                        try
                        {
                            List<ResourceIcon> icons = ResourceIcon.ExtractAllIcons(shortcut.Target.SourcePath);

                            if (icons.Count > 0)
                            {
                                shortcut.ResourceIcon = icons[0];
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Needs both the extensions created from filetypes entries in _ReadPackage and the
                // registry read above. The files folder is passed so '@'-prefixed icon strings can
                // be retried against the copied files.
                _ResolveFileAssociations(config, Path.Combine(outputFolder, "files"));

                // Load services, environment variables, etc. from registry
                status.StartPhase(ImportResources.FinalConfigProcessing, 4);

                status.StartObject(ImportResources.VirtualServicesProcessing);
                // Services are built from the registry read above. Every service gets KeepAlive
                // from the AutoShutdownServices option. The start type is forced to AutoLoad only
                // when AutoStartServices is on; otherwise it keeps what LoadFromRegistry set.
                config.Layers["Default"].Services.LoadFromRegistry();
                foreach (Service service in config.Layers["Default"].Services)
                {
                    if (fAutoStartServices)
                    {
                        service.Start = VirtualServiceStartType.AutoLoad;
                    }
                    service.KeepAlive = fKeepAliveServices;
                }

                status.StartObject(ImportResources.EnvironmentVariablesProcessing);
                // Environment variables come from registry values already loaded, so this must run
                // after _ReadRegistry.
                _ReadEnvironmentVariables(config);

                status.StartObject(ImportResources.ConfigurationSave);
                // Saving is the last step; if anything before it throws, no configuration file is
                // written.
                config.Save(sThinstallPath);

                return true;
            }
            catch (Exception ex)
            {
                // Only the message goes to the import log, while the full exception is traced
                // separately; the false result tells the caller the import failed.
                ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, ex.Message));
                Util.TraceException(ex);
                return false;
            }
        }

        /// <summary>
        /// Collects variables from the machine-wide environment key first and then from the user
        /// key; both are looked up inside the virtual registry built by this import, not on the
        /// running system.
        /// </summary>
        private static void _ReadEnvironmentVariables(Configuration config)
        {
            Layer layer = config.Layers["Default"];
            _ReadEnvironmentVariables(layer, @"@HKLM@\SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
            _ReadEnvironmentVariables(layer, @"@HKCU@\Environment");
        }

        private static void _ReadEnvironmentVariables(Layer layer, string sNodePath)
        {
            // GetKey is called with false so a missing key is not created, and a registry without
            // this key adds no variables.
            VirtualKeyNode node = layer.Registry.GetKey(sNodePath, false);
            if (null != node)
            {
                foreach (EnvironmentVariable ev in _ReadEnvironmentVariables(node))
                {
                    layer.EnvironmentVariables.Add(ev);
                }
            }
        }

        /// <summary>
        /// Turns every value under the key into one environment variable, using the value name as
        /// the variable name, in the order the key lists them.
        /// </summary>
        private static List<EnvironmentVariable> _ReadEnvironmentVariables(VirtualKeyNode node)
        {
            List<EnvironmentVariable> variableList = new List<EnvironmentVariable>();
            foreach (VirtualValueNode child in node.Items)
            {
                // Assume the lion's share of the value here is a string -- other env vars
                // like multi_sz are considered hack-ey and not supported. Probably 99.99% of
                // environment variables are strings.
                string name = child.Name;
                string value = child.AnyStringValue;
                variableList.Add(new EnvironmentVariable(name, value));
            }
            return variableList;
        }

        private static void _ReadFiles(Configuration config, string sSourcePath, VirtualNodeIsolation defaultIsolation, Progress status)
        {
            ImportLog.LogInfo(ImportResources.ImportFilesystem);

            int nFiles = 0;
            DirectoryInfo thinstallDirectory = new DirectoryInfo(sSourcePath);
            // The count covers every file under any folder named like "%...%", including folders
            // whose token is not in the table, so the total can exceed the number of files
            // actually imported.
            foreach (DirectoryInfo subfolder in thinstallDirectory.GetDirectories("%*%"))
            {
                nFiles += subfolder.GetFiles("*.*", SearchOption.AllDirectories).Length;
            }

            status.StartPhase(ImportResources.ImportFilesystem, nFiles);

            Layer layer = config.Layers["Default"];
            string filesRootPath = config.GetFilesPathForLayer(layer.Name);
            VirtualFilesystem fs = layer.Filesystem;

            // set Isolation for all root directories
            foreach (VirtualRootDirNode firstTierPath in fs.Roots)
            {
                // Roots get the default filesystem isolation up front; directories created later
                // under them get their own isolation in _ReadFilesRecurse.
                firstTierPath.Isolation = defaultIsolation;
            }

            foreach (string sPathToken in _dictPathTokens.Keys)
            {
                // Token keys lack the closing '%', so one is appended here. Key "%ProgramFilesDir"
                // looks for "<package folder>\%ProgramFilesDir%", and its "?" twin looks for
                // "%?ProgramFilesDir%".
                string pathToImport = Path.Combine(sSourcePath, sPathToken) + "%";
                if (LongFile.DirectoryExists(pathToImport))
                {
                    // Notify folder macro warning
                    if (_folderMacroWarnings.Contains(sPathToken))
                    {
                        ImportLog.LogWarning(string.Format(ImportResources.TokenNotFullySupported, pathToImport));
                    }

                    // The dictionary value is the virtual path under which the folder's tree is
                    // placed, such as "@WINDIR@\Fonts" for "%Fonts".
                    _ReadFilesRecurse(fs, filesRootPath, pathToImport, _dictPathTokens[sPathToken], defaultIsolation, status);
                }
            }
        }


        /// <summary>
        /// Mirrors one captured folder into the virtual filesystem. Files are copied under the
        /// directory's virtual path in the files area and registered as file nodes. Each subfolder
        /// is then handled by a recursive call that inherits this folder's isolation.
        /// </summary>
        private static void _ReadFilesRecurse(VirtualFilesystem fs, string filesRootPath, string sSourcePath, string sGarrarioPath, VirtualNodeIsolation defaultIsolation, Progress status)
        {
            // Starts from the parent's isolation so a folder without its own attributes file keeps
            // whatever its parent used.
            VirtualNodeIsolation isolation = defaultIsolation;
            List<string> patterns = new List<string>();
            string filename = Path.Combine(sSourcePath, "##Attributes.ini");
            if (LongFile.FileExists(filename))
            {
                status.StartObject(filename);
                // The attributes file may change the isolation for this folder and its subfolders,
                // and it adds its exclude patterns to the list.
                _ReadAttributesFile(filename, ref isolation, patterns);
            }
            // "*.*" is added last, after any exclude patterns, because pattern position decides
            // visibility: only files first found by the last pattern are shown.
            patterns.Add("*.*");

            // GetDir with true creates the virtual directory if needed. The copy target on disk is
            // then built from that directory's full virtual path under the layer's files root.
            VirtualDirNode directory = fs.GetDir(sGarrarioPath, true);
            directory.Isolation = isolation;

            string folderPath = Path.Combine(filesRootPath, directory.GetFullPath());
            LongFile.CreateDirectory(folderPath);

            DirectoryInfo thinstallDirectory = new DirectoryInfo(sSourcePath);
            Hashtable hashFileList = new Hashtable();
            // Pre-seeding the attributes file name keeps it from being copied or registered as a
            // file node, since "*.*" would otherwise match it.
            hashFileList.Add("##Attributes.ini", true);
            for (int patt = 0; patt < patterns.Count; patt++)
            {
                // Each pattern lists only this folder's own files; subfolders are handled by the
                // recursion below.
                FileInfo[] arrFiles = thinstallDirectory.GetFiles(patterns[patt]);
                foreach (FileInfo thinstallFile in arrFiles)
                {
                    // A file already taken by an earlier pattern is skipped, so each file is
                    // copied and registered once.
                    if (!hashFileList.Contains(thinstallFile.Name))
                    {
                        status.StartObject(thinstallFile.FullName);
                        hashFileList.Add(thinstallFile.Name, true);

                        VirtualFileNode fileNode = directory.GetFile(thinstallFile.Name, true);
                        // Example: with patterns ["*.log", "*.*"] and files debug.log and app.exe,
                        // debug.log is first met at index 0 and gets Hide true. app.exe is first
                        // met at index 1, the last index, and gets Hide false.
                        fileNode.Hide = (patt == patterns.Count - 1) ? false : true;
                        string sFilename = Path.Combine(folderPath, fileNode.Name);
                        // The copy overwrites an existing file, and the node's source path points
                        // at the copy rather than at the capture folder.
                        LongFile.CopyFile(thinstallFile.FullName, sFilename, true);
                        fileNode.SetSourcePath(sFilename);
                    }
                }
            }
            // Every subfolder is recursed into with this folder's resolved isolation, so an
            // attributes setting passes down the tree until a deeper attributes file changes it.
            DirectoryInfo[] arrDirs = thinstallDirectory.GetDirectories();
            foreach (DirectoryInfo thinstallSubdir in arrDirs)
            {
                string sRubySubdirPath = Path.Combine(sGarrarioPath, thinstallSubdir.Name);
                _ReadFilesRecurse(fs, filesRootPath, thinstallSubdir.FullName, sRubySubdirPath, isolation, status);
            }
        }

        /// <summary>
        /// Reads a per-folder attributes file. It may set a directory isolation mode through the
        /// ref parameter and append comma-separated exclude patterns to the list; compression lines
        /// are only reported. A missing file leaves both untouched.
        /// </summary>
        private static void _ReadAttributesFile(string sPath, ref VirtualNodeIsolation Isolation, List<string> listExcludePatterns)
        {
            if (!LongFile.FileExists(sPath))
            {
                return;
            }

            using (StreamReader sr = new StreamReader(sPath))
            {
                while (!sr.EndOfStream)
                {
                    string sLine = sr.ReadLine().TrimStart();
                    if (string.IsNullOrEmpty(sLine))
                        continue;

                    if (sLine.StartsWith("[Isolation]", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Inside [Isolation], lines are read until a DirectoryIsolationMode line
                        // with '=' is found, and other lines before it are passed over. After the
                        // match the outer loop resumes with the next line.
                        while (!sr.EndOfStream)
                        {
                            string sSectionLine = sr.ReadLine().TrimStart();
                            if (sSectionLine.StartsWith("DirectoryIsolationMode", StringComparison.InvariantCultureIgnoreCase))
                            {
                                int indexOfEquals = sSectionLine.IndexOf('=');
                                if (indexOfEquals >= 0)
                                {
                                    string sIsolationMode = sSectionLine.Substring(indexOfEquals + 1);
                                    // The current isolation is passed as the fallback, so an
                                    // unknown mode keeps what the folder inherited.
                                    Isolation = _ParseFilesystemIsolationMode(sIsolationMode, Isolation);
                                    break;
                                }
                                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                            }
                        }
                    }
                    else if (sLine.StartsWith("[FileList]", StringComparison.InvariantCultureIgnoreCase))
                    {
                        while (!sr.EndOfStream)
                        {
                            string sSectionLine = sr.ReadLine().TrimStart();
                            // Example: "ExcludePattern=*.log,*.tmp" adds "*.log" and "*.tmp";
                            // empty entries from doubled or trailing commas are dropped.
                            if (sSectionLine.StartsWith("ExcludePattern", StringComparison.InvariantCultureIgnoreCase))
                            {
                                int indexOfEquals = sSectionLine.IndexOf('=');
                                if (indexOfEquals > 0)
                                {
                                    string sExcludeList = sSectionLine.Substring(indexOfEquals + 1);
                                    string[] arrExcludePatterns = sExcludeList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string sExcludePattern in arrExcludePatterns)
                                    {
                                        listExcludePatterns.Add(sExcludePattern);
                                    }
                                    break;
                                }
                                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                            }
                        }
                    }
                    else if (sLine.StartsWith("[Compression]", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Each non-blank line of a [Compression] section is reported as
                        // unsupported, and a blank line ends the section.
                        while (!sr.EndOfStream)
                        {
                            string sSectionLine = sr.ReadLine().TrimStart();
                            if (string.IsNullOrEmpty(sSectionLine))
                            {
                                break;
                            }
                            else
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.CompressionUnsupportedFormat, sSectionLine));
                            }
                        }
                    }
                    else
                    {
                        // Any other non-blank line outside the handled sections is logged and
                        // otherwise ignored.
                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                    }
                }
            }
        }

        /// <summary>
        /// Maps a filesystem isolation name, compared after trimming and lowercasing, to a mode; "
        /// Merged" gives Merge. Unknown text is logged and the given fallback is returned, so
        /// callers keep their current mode.
        /// </summary>
        private static VirtualNodeIsolation _ParseFilesystemIsolationMode(string sIsolationMode, VirtualNodeIsolation defaultIsolation)
        {
            switch (sIsolationMode.ToLower().Trim())
            {
                case "full":
                    return VirtualNodeIsolation.Full;
                case "merged":
                    return VirtualNodeIsolation.Merge;
                case "writecopy":
                    return VirtualNodeIsolation.WriteCopy;
                default:
                    ImportLog.LogWarning(string.Format(ImportResources.IsolationModeParseFormat, sIsolationMode, defaultIsolation.ToString()));
                    return defaultIsolation;
            }
        }

        /// <summary>
        /// Parses the package settings file section by section. [Compression] is only reported and
        /// [Isolation] sets the default modes. [BuildOptions] sets output, tracing, service,
        /// sandbox, child-process and MSI settings on config. Every other bracketed section
        /// describes one application entry. Defaults are set before reading, so keys absent from
        /// the file leave them in place.
        /// </summary>
        private static void _ReadPackage(Configuration config, string sFilePath, string sOutputFolder, Progress status, out VirtualNodeIsolation defaultFilesystemIsolation, out VirtualNodeIsolation defaultRegistryIsolation, out bool fAutoStartServices, out bool fKeepAliveServices)
        {
            // The phase size is the file's line count, so the file is read once just to count
            // lines before it is parsed.
            status.StartPhase(ImportResources.PackageStart, _GetLineCount(sFilePath));
            ImportLog.LogInfo(string.Format(ImportResources.PackageStartFormat, sFilePath));

            // Defaults used when the file does not say otherwise: diagnostic mode on, write-copy
            // files, merged registry, services auto-started and not kept alive.
            config.Output.DiagnosticMode = true;
            defaultFilesystemIsolation = VirtualNodeIsolation.WriteCopy;
            defaultRegistryIsolation = VirtualNodeIsolation.Merge;
            fAutoStartServices = true;
            fKeepAliveServices = false;
            // Keys already used for startup files. The set stops duplicate entries, and its count
            // tells whether an entry is the first one, which becomes the default startup file.
            Hashtable hashStartupFiles = new Hashtable();

            string sSandboxName = null;
            string sSandboxPath = null;

            using (StreamReader packageFile = new StreamReader(sFilePath))
            {
                string line = null;
                string nextLine = null;

                // Section loops stop when they read the next bracketed header and hand it back in
                // nextLine. The loop therefore runs while the file has more lines or a header is
                // waiting, and a waiting header is not reported to status again.
                while (!packageFile.EndOfStream || nextLine != null)
                {
                    if (nextLine != null)
                    {
                        line = nextLine;
                        nextLine = null;
                    }
                    else
                    {
                        line = packageFile.ReadLine().TrimStart();

                        status.StartObject(line);
                    }

                    // Blank lines and ';' comment lines between sections are skipped.
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";"))
                    {
                        continue;
                    }

                    // The trimmed, lowercased whole line is compared. "[BuildOptions]" matches,
                    // but "[BuildOptions] ; note" falls through to the application branch.
                    string sSection = line.TrimEnd().ToLower();

                    switch (sSection)
                    {
                        case "[compression]":
                            while (!packageFile.EndOfStream)
                            {
                                string sSectionLine = packageFile.ReadLine().TrimStart();
                                status.StartObject(sSectionLine);
                                if (string.IsNullOrEmpty(sSectionLine) || sSectionLine.StartsWith(";"))
                                {
                                    continue;
                                }

                                // A header ends the section and is kept for the outer loop.
                                if (sSectionLine.StartsWith("["))
                                {
                                    nextLine = sSectionLine;
                                    break;
                                }
                                // After a CompressionType line the section loop ends without
                                // setting nextLine, so the lines that follow are read by the outer
                                // loop.
                                if (sSectionLine.StartsWith("CompressionType", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string compressionType = sSectionLine.Substring(sSectionLine.IndexOf('=') + 1).Trim();
                                    ImportLog.LogWarning(string.Format(ImportResources.CompressionUnsupportedFormat, compressionType));
                                    break;
                                }
                                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sSectionLine));
                            }
                            break;

                        case "[isolation]":
                            while (!packageFile.EndOfStream)
                            {
                                string sSectionLine = packageFile.ReadLine().TrimStart();
                                status.StartObject(sSectionLine);
                                if (string.IsNullOrEmpty(sSectionLine) || sSectionLine.StartsWith(";"))
                                {
                                    continue;
                                }
                                if (sSectionLine.StartsWith("["))
                                {
                                    nextLine = sSectionLine;
                                    break;
                                }
                                if (sSectionLine.StartsWith("DirectoryIsolationMode", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int indexOfEquals = sSectionLine.IndexOf('=');
                                    if (indexOfEquals >= 0)
                                    {
                                        string sIsolationMode = sSectionLine.Substring(indexOfEquals + 1);
                                        // An unknown mode falls back to the current default, which
                                        // starts as WriteCopy.
                                        defaultFilesystemIsolation = _ParseFilesystemIsolationMode(sIsolationMode, defaultFilesystemIsolation);
                                        break;
                                    }
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, line));
                                }
                                else if (sSectionLine.StartsWith("RegistryIsolationMode", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int indexOfEquals = sSectionLine.IndexOf('=');
                                    if (indexOfEquals >= 0)
                                    {
                                        string sIsolationMode = sSectionLine.Substring(indexOfEquals + 1);
                                        defaultRegistryIsolation = _ParseRegistryIsolationMode(sIsolationMode, defaultRegistryIsolation);
                                        // A registry mode of WriteCopy is logged and replaced with
                                        // Merge, so after this section the registry default is
                                        // Full or Merge.
                                        if (defaultRegistryIsolation == VirtualNodeIsolation.WriteCopy)
                                        {
                                            ImportLog.LogWarning(ImportResources.ExplicitRegistryWriteCopy);
                                            defaultRegistryIsolation = VirtualNodeIsolation.Merge;
                                        }
                                        break;
                                    }
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sSectionLine));
                                }
                            }
                            break;

                        case "[buildoptions]":
                            while (!packageFile.EndOfStream)
                            {
                                string sSectionLine = packageFile.ReadLine().TrimStart();
                                status.StartObject(sSectionLine);
                                if (string.IsNullOrEmpty(sSectionLine) || sSectionLine.StartsWith(";"))
                                {
                                    continue;
                                }

                                if (sSectionLine.StartsWith("["))
                                {
                                    nextLine = sSectionLine;
                                    break;
                                }

                                // Every build option needs an '='; a line without one is logged
                                // and none of the key checks below run for it. Keys are matched by
                                // prefix, ignoring case.
                                int separatorPosition = sSectionLine.IndexOf('=');

                                if (separatorPosition == -1)
                                {
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sSectionLine));
                                }
                                else if (sSectionLine.StartsWith("OutDir", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string sDir = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    // A rooted OutDir replaces the output location, and a relative
                                    // one is placed under the import's output folder: "OutDir=bin"
                                    // with output "C:\Out" gives "C:\Out\bin".
                                    if (Path.IsPathRooted(sDir))
                                    {
                                        config.OutputLocation = sDir;
                                    }
                                    else
                                    {
                                        config.OutputLocation = Path.Combine(sOutputFolder, sDir);
                                    }
                                }
                                else if (sSectionLine.StartsWith("DisableTracing", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int nTracingEnabled;
                                    if (!int.TryParse(sSectionLine.Substring(separatorPosition + 1).Trim(), out nTracingEnabled))
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.DisableTracingUnexpectedFormat, sSectionLine));
                                        nTracingEnabled = 0;
                                    }
                                    // Only the value 1 turns diagnostic mode off. Any other number,
                                    // or an unparsable value, keeps it on.
                                    config.Output.DiagnosticMode = (nTracingEnabled == 1) ? false : true;
                                }
                                else if (sSectionLine.StartsWith("AutoStartServices", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int nServicesEnabled;
                                    if (!int.TryParse(sSectionLine.Substring(separatorPosition + 1).Trim(), out nServicesEnabled))
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.AutoStartServicesUnexpectedFormat, sSectionLine));
                                        nServicesEnabled = 1;
                                    }
                                    // Zero turns auto-start off; any other number, or an
                                    // unparsable value, leaves it on.
                                    fAutoStartServices = (nServicesEnabled != 0) ? true : false;
                                }
                                else if (sSectionLine.StartsWith("AutoShutdownServices", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int nAutoShutdown;
                                    if (!int.TryParse(sSectionLine.Substring(separatorPosition + 1).Trim(), out nAutoShutdown))
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.AutoShutdownServicesUnexpectedFormat, sSectionLine));
                                        nAutoShutdown = 1;
                                    }
                                    // The sense is inverted: AutoShutdownServices=0 keeps services
                                    // alive, while any other number or unparsable text gives
                                    // KeepAlive false.
                                    fKeepAliveServices = (nAutoShutdown != 0) ? false : true;
                                }
                                else if (sSectionLine.StartsWith("SandboxName", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    sSandboxName = sSectionLine.Substring(separatorPosition + 1).Trim();
                                }
                                else if (sSectionLine.StartsWith("SandboxPath", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    sSandboxPath = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    int[] aDiscard;
                                    // Path tokens in the sandbox path become macros, so
                                    // "%AppData%\Box" becomes "@APPDATA@\Box"; the offset triples
                                    // are not needed here.
                                    sSandboxPath = _ReplacePathTokens(sSandboxPath, out aDiscard);
                                }
                                else if (sSectionLine.StartsWith("ChildProcessEnvironmentDefault", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string sDefaultEnv = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    // Only "external" or "virtual", in any letter case, set
                                    // whether child processes are spawned in the virtual machine;
                                    // other text is logged and leaves the setting unchanged.
                                    if (string.Compare(sDefaultEnv, "external", true) == 0)
                                    {
                                        config.VirtualMachine.ChildProcessVirtualization.SpawnVm = false;
                                    }
                                    else if (string.Compare(sDefaultEnv, "virtual", true) == 0)
                                    {
                                        config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
                                    }
                                    else
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.ChildProcessEnvironmentDefaultUnexpectedFormat, sSectionLine));
                                    }
                                }
                                else if (sSectionLine.StartsWith("ChildProcessEnvironmentExceptions", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string sExceptions = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    // Exceptions are split on ';' without dropping empty entries,
                                    // so a trailing ';' also passes an empty string to
                                    // AddException.
                                    string[] arrExceptions = sExceptions.Split(new char[] { ';' });
                                    foreach (string exception in arrExceptions)
                                    {
                                        config.VirtualMachine.ChildProcessVirtualization.AddException(exception);
                                    }
                                }
                                else if (sSectionLine.StartsWith("MSIFilename", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string sMsi = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    // The MSI path goes under the import's output folder, and the
                                    // product name is the file name without extension:
                                    // "MSIFilename=MyApp.msi" gives "MyApp".
                                    config.Msi.OutputMsiPath = Path.Combine(sOutputFolder, sMsi);
                                    config.Msi.ProductName = Path.GetFileNameWithoutExtension(sMsi);
                                }
                                else if (sSectionLine.StartsWith("MSIManufacturer", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    config.Msi.Manufacturer = sSectionLine.Substring(separatorPosition + 1).Trim();
                                }
                                else if (sSectionLine.StartsWith("MSIProductVersion", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    config.Msi.ProductVersion = sSectionLine.Substring(separatorPosition + 1).Trim();
                                }
                                else if (sSectionLine.StartsWith("MSIDefaultInstallAllUsers", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string sValue = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    int nValue = 0;
                                    // An unparsable value leaves IsolatePerUser as it was; a
                                    // nonzero value sets it to true and zero sets it to false.
                                    if (int.TryParse(sValue, out nValue))
                                    {
                                        //0 means install all users, 1 means install for current user only
                                        //the input to thinstall is confusingly reversed.
                                        config.Msi.IsolatePerUser = nValue != 0;
                                    }
                                }
                                else if (sSectionLine.StartsWith("MSIInstallDirectory", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    config.Msi.ApplicationFolder = sSectionLine.Substring(separatorPosition + 1).Trim();
                                }
                                else if (sSectionLine.StartsWith("MSIProductCode", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The Guid constructor throws on malformed text, which ends
                                    // the whole import through the catch in DoImport; the same
                                    // holds for MSIUpgradeCode.
                                    config.Msi.ProductCode = new Guid(sSectionLine.Substring(separatorPosition + 1).Trim());
                                }
                                else if (sSectionLine.StartsWith("MSIUpgradeCode", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    config.Msi.UpgradeCode = new Guid(sSectionLine.Substring(separatorPosition + 1).Trim());
                                }
                                else if (sSectionLine.StartsWith("QualityReportingEnabled", StringComparison.OrdinalIgnoreCase))
                                {
                                    string sQualityReporting = sSectionLine.Substring(separatorPosition + 1).Trim();
                                    // This key also sets diagnostic mode, so whichever of
                                    // DisableTracing and QualityReportingEnabled comes later in
                                    // the file decides it. Any value other than "0" turns it on.
                                    config.Output.DiagnosticMode = (sQualityReporting != "0");
                                }
                                else if (sSectionLine.StartsWith("MSIArpProductIcon", StringComparison.InvariantCultureIgnoreCase) ||
                                        sSectionLine.StartsWith("CapturedUsingVersion", StringComparison.InvariantCultureIgnoreCase) ||
                                        sSectionLine.StartsWith("OriginalSnapshot", StringComparison.InvariantCultureIgnoreCase) ||
                                        sSectionLine.StartsWith("DestinationSnapshot", StringComparison.InvariantCultureIgnoreCase) ||
                                        sSectionLine.StartsWith("SuggestedName", StringComparison.InvariantCultureIgnoreCase))
                                {
                                }
                                else
                                {
                                    // Keys listed in the empty branch above are accepted silently;
                                    // any other key is logged as unsupported and skipped.
                                    ImportLog.LogWarning(string.Format(ImportResources.BuildOptionUnsupportedFormat, sSectionLine));
                                }
                            }
                            break;

                        default:
                            {
                                // Any other bracketed header starts an application entry; a
                                // non-header line here is logged and skipped.
                                if (!line.StartsWith("["))
                                {
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, line));
                                    continue;
                                }
                                int closingBracket = line.IndexOf(']');
                                if (closingBracket <= 0)
                                {
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, line));
                                    continue;
                                }
                                // The text between the leading '[' and the first ']' is the entry
                                // name, so "[My App.exe]" gives "My App.exe"; a header without ']'
                                // is rejected above.
                                string sApplicationName = line.Substring(1, closingBracket - 1);

                                string source = null;
                                bool disabled = false;
                                bool metaDataContainerOnly = false;
                                string iconPath = null;
                                string commandLine = null;
                                string[] arrShortcuts = null;
                                string[] arrFileTypes = null;

                                // Other version/description/title/etc sorts of stuff
                                Dictionary<string, string> dictVersionInformation =
                                    new Dictionary<string, string>(new EqualityCompareNoCase());
                                // Reads the entry's key=value lines until the next header, which
                                // is passed back in nextLine. Only the key is trimmed, so the
                                // value keeps any trailing spaces.
                                while (!packageFile.EndOfStream)
                                {
                                    string sLine = packageFile.ReadLine().TrimStart();
                                    status.StartObject(sLine);
                                    if (string.IsNullOrEmpty(sLine) || sLine.StartsWith(";"))
                                    {
                                        // ignore
                                    }
                                    else if (sLine.StartsWith("["))
                                    {
                                        nextLine = sLine;
                                        break;
                                    }
                                    else
                                    {
                                        int separatorPosition = sLine.IndexOf('=');
                                        if (separatorPosition <= 0)
                                        {
                                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                                            continue;
                                        }

                                        string sKey = sLine.Substring(0, separatorPosition).TrimEnd();
                                        string sValue = sLine.Substring(separatorPosition + 1);

                                        // Keys are compared in lowercase; "shortcut" in the
                                        // singular is accepted but ignored, while "shortcuts" is
                                        // used.
                                        switch (sKey.ToLower())
                                        {
                                            case "shortcut":
                                                break;

                                            case "icon":
                                                iconPath = sValue;
                                                // A relative icon path is taken relative to the
                                                // package file's folder.
                                                if (!Path.IsPathRooted(iconPath))
                                                {
                                                    iconPath = Path.Combine(Path.GetDirectoryName(sFilePath), iconPath);
                                                }
                                                break;

                                            case "disabled":
                                                // bool.TryParse accepts only true/false text, so any
                                                // other value, numeric ones included, marks the
                                                // entry disabled; MetaDataContainerOnly is handled
                                                // the same way.
                                                if (!bool.TryParse(sValue, out disabled))
                                                {
                                                    disabled = true;
                                                }
                                                break;

                                            case "source":
                                                source = sValue;
                                                break;

                                            case "commandline":
                                                int[] aDiscard;
                                                // Escaped "#XX" characters are decoded first and
                                                // path tokens replaced after, matching how the
                                                // source is resolved below so the two can be
                                                // compared.
                                                commandLine = _ReplacePathTokens(_ReplaceSpecialCharacters(sValue), out aDiscard);
                                                break;

                                            case "metadatacontaineronly":
                                                if (!bool.TryParse(sValue, out metaDataContainerOnly))
                                                {
                                                    metaDataContainerOnly = true;
                                                }
                                                break;

                                            case "shortcuts":
                                                int[] aDiscard2;
                                                arrShortcuts =
                                                    _ReplacePathTokens(sValue, out aDiscard2).Split(new Char[] { ';' },
                                                                                                    StringSplitOptions.
                                                                                                        RemoveEmptyEntries);
                                                break;

                                            case "filetypes":
                                                // FileTypes are split on '.', so ".doc.txt" yields
                                                // "doc" and "txt", which later become extensions
                                                // ".doc" and ".txt".
                                                arrFileTypes = sValue.Split(new Char[] { '.' },
                                                                            StringSplitOptions.RemoveEmptyEntries);
                                                break;

                                            default:
                                                // Handling "version." (or any other life forms)
                                                if (sKey.StartsWith("version.", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    // A "Version.CompanyName" key is stored under
                                                    // "CompanyName". Repeating the same version key in
                                                    // one entry makes Add throw, which aborts the
                                                    // import.
                                                    string ver = sKey.Substring("version.".Length);
                                                    dictVersionInformation.Add(ver, sValue);
                                                }
                                                else
                                                {
                                                    ImportLog.LogWarning(string.Format(ImportResources.UnimplementedAppOptionFormat, sApplicationName,
                                                                           sKey));
                                                }
                                                break;
                                        }
                                    }
                                }

                                // The command line identifies the startup file, or the source when
                                // there is no command line. The entry is skipped if it has no
                                // source, is disabled or metadata-only, or repeats a key already
                                // seen.
                                string keyForStartupFileLookup = commandLine;
                                if (string.IsNullOrEmpty(keyForStartupFileLookup))
                                {
                                    keyForStartupFileLookup = source;
                                }

                                if (!string.IsNullOrEmpty(keyForStartupFileLookup) && !string.IsNullOrEmpty(source) && ! disabled && !metaDataContainerOnly && !hashStartupFiles.Contains(keyForStartupFileLookup))
                                {
                                    hashStartupFiles.Add(keyForStartupFileLookup, true);

                                    // Sanitize the app path name
                                    int[] aDiscard;
                                    // The source gets the same decoding and token replacement as
                                    // the command line so it can be found inside it.
                                    string escapedSourcePath = _ReplacePathTokens(_ReplaceSpecialCharacters(source), out aDiscard);

                                    // Example: source "%ProgramFilesDir%\App\app.exe" becomes
                                    // "@PROGRAMFILESX86@\App\app.exe". A command line with that
                                    // quoted path plus " /x" becomes the same quoted macro path
                                    // plus " /x". The regex then removes the optionally quoted
                                    // path, leaving "/x". Without a command line the arguments
                                    // stay empty.
                                    string sArguments = string.Empty;
                                    if (!string.IsNullOrEmpty(commandLine))
                                    {
                                        // Lets find the file we care about
                                        Regex rxDirectlyAfterFileName = new Regex(string.Format("\"?{0}\"?", Regex.Escape(escapedSourcePath)), RegexOptions.IgnoreCase);

                                        // Remove the (optionally quoted) executable path from the command line
                                        // so that only the arguments remain
                                        sArguments = rxDirectlyAfterFileName.Replace(commandLine, string.Empty).Trim();
                                        sArguments = PathReplacer.ReplacePath(sArguments);
                                    }
                                    // The startup file's name is the source file name without
                                    // extension, and only the first accepted entry is flagged as
                                    // the default.
                                    StartupFile startupFile = new StartupFile(
                                        config, escapedSourcePath, Path.GetFileNameWithoutExtension(escapedSourcePath), sArguments, hashStartupFiles.Count == 1, TargetArchitecture.AnyCpu);
                                    config.StartupFiles.Add(startupFile);

                                    // Icon and version metadata come from the first accepted entry
                                    // only; later entries still get their shortcuts and file
                                    // types.
                                    if (hashStartupFiles.Count == 1)
                                    {
                                        // Special handling for first one
                                        if (!string.IsNullOrEmpty(iconPath))
                                        {
                                            config.IconResource = ResourceIcon.ResourceFromRegistryString(iconPath);
                                        }

                                        // Known version keys fill standard metadata, and pairs
                                        // such as Comments and Description share one field, so
                                        // when both are present one overwrites the other. Any
                                        // other key becomes a custom metadata item.
                                        foreach (string verKey in dictVersionInformation.Keys)
                                        {
                                            switch (verKey.ToLower())
                                            {
                                                case "comments":
                                                case "description":
                                                    config.StandardMetadata.Description = dictVersionInformation[verKey];
                                                    break;
                                                case "companyname":
                                                case "publisher":
                                                    config.StandardMetadata.Publisher = dictVersionInformation[verKey];
                                                    break;
                                                case "productname":
                                                case "title":
                                                    config.StandardMetadata.Title = dictVersionInformation[verKey];
                                                    break;
                                                case "productversion":
                                                case "version":
                                                    config.StandardMetadata.Version = dictVersionInformation[verKey];
                                                    break;
                                                case "website":
                                                    config.StandardMetadata.Website = dictVersionInformation[verKey];
                                                    break;
                                                default:
                                                    config.CustomMetadata.Add(new CustomMetadataItem(verKey, dictVersionInformation[verKey]));
                                                    break;
                                            }
                                        }
                                    }
                                    if (null != arrShortcuts)
                                    {
                                        foreach (string sShortcut in arrShortcuts)
                                        {
                                            // Each shortcut path names a folder that
                                            // GetNodeFromPath creates when missing. The shortcut
                                            // inside takes the entry name without extension, such
                                            // as "My App" for "[My App.exe]", and the startup
                                            // file's arguments.
                                            MsiShortcut folder = config.Layers.DefaultLayer.MsiShortcuts.GetNodeFromPath(sShortcut, true);
                                            if (null != folder)
                                            {
                                                MsiShortcut shortcut = new MsiShortcut(config, folder);
                                                shortcut.Target = startupFile;
                                                shortcut.Filename = Path.GetFileNameWithoutExtension(sApplicationName);
                                                shortcut.Target = startupFile;
                                                shortcut.Arguments = sArguments;
                                                folder.Children.Add(shortcut);
                                            }
                                        }
                                    }
                                    if (null != arrFileTypes)
                                    {
                                        foreach (string extension in arrFileTypes)
                                        {
                                            // Each listed extension is added to the default layer
                                            // with a leading dot; its ProgId and verbs are filled
                                            // in later by _ResolveFileAssociations.
                                            MsiExtension ext = new MsiExtension(config);
                                            ext.Name = "." + extension;
                                            config.Layers.DefaultLayer.MsiExtensions.Add(ext);
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            // A sandbox location is set only when SandboxName or SandboxPath appeared. Without a
            // path the default uses @APPDATALOCAL@ and the publisher setting; without a name
            // "@TITLE@\@VERSION@" is appended. Example: only "SandboxName=Box" gives
            // "@APPDATALOCAL@\<publisher>\Sandbox\Box".
            if (!string.IsNullOrEmpty(sSandboxPath) || !string.IsNullOrEmpty(sSandboxName))
            {
                if (string.IsNullOrEmpty(sSandboxPath))
                {
                    sSandboxPath = string.Format("@APPDATALOCAL@\\{0}\\Sandbox", AppSettings.Publisher);
                }
                if (string.IsNullOrEmpty(sSandboxName))
                {
                    sSandboxPath = Path.Combine(sSandboxPath, @"@TITLE@\@VERSION@");
                }
                else
                {
                    sSandboxPath = Path.Combine(sSandboxPath, sSandboxName);
                }
                config.VirtualMachine.SandboxLocation = sSandboxPath;
            }
        }

        /// <summary>
        /// For each extension created from a filetypes entry, finds its class key in the virtual
        /// registry and copies the ProgId and MIME type. When the ProgId key has a shell subkey, it
        /// also builds an MSI ProgId with its icon and one verb per shell subkey.
        /// </summary>
        private static void _ResolveFileAssociations(Configuration config, string filesDir)
        {
            //https://msdn.microsoft.com/en-us/library/windows/desktop/cc144066(v=vs.85).aspx
            foreach (var association in config.Layers.DefaultLayer.MsiExtensions)
            {
                // Example: extension ".txt" is looked up at "@HKCU@\Software\Classes\.txt" and, if
                // absent there, at the same path under "@HKLM@".
                string sProgIdPath = @"Software\Classes\" + association.Name;

                // prefer HKCU over HKLM
                VirtualKeyNode node = config.Layers.DefaultLayer.Registry.GetNode(@"@HKCU@\" + sProgIdPath) as VirtualKeyNode;
                if (node == null)
                {
                    node = config.Layers.DefaultLayer.Registry.GetNode(@"@HKLM@\" + sProgIdPath) as VirtualKeyNode;
                }

                if (node != null)
                {
                    string progId = node.GetDefaultValue();
                    // An extension key without a default value gets no ProgId, MIME type or verbs.
                    if (!string.IsNullOrEmpty(progId))
                    {
                        association.ProgId = progId;
                        VirtualValueNode contentType = node.GetValue("Content Type");
                        if (contentType != null)
                        {
                            association.MimeType = contentType.StringValue;
                        }

                        // The ProgId key is looked up under the same root where the extension key
                        // was found, so an extension found under HKLM reads its ProgId from HKLM.
                        string sProgIdHkcu = node.GetRootNode().Name + @"\Software\Classes\" + progId;


                        VirtualKeyNode progIdNode = config.Layers.DefaultLayer.Registry.GetNode(sProgIdHkcu) as VirtualKeyNode;

                        if (progIdNode != null)
                        {
                            var shellNode = progIdNode.GetKey("shell");

                            // A ProgId key without a shell subkey produces no MsiProgId, although
                            // the extension keeps its ProgId name.
                            if (shellNode != null)
                            {
                                MsiProgId msi_progId = new MsiProgId(config);
                                msi_progId.ProgIdName = progId;
                                msi_progId.Description = progIdNode.GetDefaultValue();
                                config.Layers.DefaultLayer.MsiProgIds.Add(msi_progId);

                                var iconNode = progIdNode.GetKey("DefaultIcon");
                                if (iconNode != null)
                                {
                                    string icon = iconNode.GetDefaultValue();
                                    if (!string.IsNullOrEmpty(icon))
                                    {
                                        msi_progId.ResourceIcon = ResourceIcon.ResourceFromRegistryString(icon);
                                        // When the icon string yields no resource and starts with
                                        // '@', it is retried as a path under the copied files
                                        // folder.
                                        if (msi_progId.ResourceIcon == null && icon.StartsWith("@"))
                                        {
                                            icon = Path.Combine(filesDir, icon);
                                            msi_progId.ResourceIcon = ResourceIcon.ResourceFromRegistryString(icon);
                                        }
                                    }
                                }

                                string defaultVerb = shellNode.GetDefaultValue();

                                //enumerate verbs
                                foreach (var child in shellNode.GetAllChildren())
                                {
                                    VirtualKeyNode verbNode = child as VirtualKeyNode;

                                    if (verbNode != null)
                                    {
                                        MsiVerb msi_verb = new MsiVerb(config, msi_progId);
                                        msi_verb.Name = verbNode.Name;

                                        // A verb is the default only when its key name equals the
                                        // shell key's default value exactly, letter case included.
                                        msi_verb.Default = (verbNode.Name == defaultVerb);

                                        msi_verb.CommandName = verbNode.GetDefaultValue();

                                        msi_progId.Verbs.Add(msi_verb);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one registry text file in blocks. Each block is a key line with an isolation mode
        /// and key path, then value-name and typed-data line pairs, ended by a blank line. Keys are
        /// created in the given registry. Values under a key that could not be created are read and
        /// discarded so the pairs stay aligned.
        /// </summary>
        private static void _ReadRegistry(VirtualRegistry registry, string sFilePath, VirtualNodeIsolation defaultIsolation, Progress status)
        {
            ImportLog.LogInfo(string.Format(ImportResources.RegistryStartFormat, sFilePath));

            // A missing file still starts an empty progress phase so the caller's sequence of
            // phases stays the same.
            if (!File.Exists(sFilePath))
            {
                status.StartPhase(sFilePath, 0);
                ImportLog.LogInfo(string.Format(ImportResources.MissingFileFormat, sFilePath));
                return;
            }

            status.StartPhase(sFilePath, _GetLineCount(sFilePath));
            using (StreamReader sr = new StreamReader(sFilePath))
            {
                while (!sr.EndOfStream)
                {
                    string sLine = sr.ReadLine();
                    status.StartObject(sLine);

                    if (false == string.IsNullOrEmpty(sLine))
                    {
                        // Key lines start with the isolation word, so any other first letter is
                        // unexpected. A stray value line reaching this point is warned about on
                        // its own.
                        if (sLine[0] != 'i' && sLine[0] != 'I')
                        {
                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                            continue;
                        }

                        // The first space splits the isolation word from the key path; for
                        // "isolation_full <path>" the mode part is "isolation_full", which
                        // _ParseRegistryIsolationMode maps to Full.
                        int indexOfSpace = sLine.IndexOf(' ');
                        if (indexOfSpace == -1)
                        {
                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                            continue;
                        }

                        string sIsolation = sLine.Substring(0, indexOfSpace).Trim();

                        // This is a key node
                        string sKeySetPath = sLine.Substring(indexOfSpace + 1);
                        // The key path's root is rewritten to a registry macro in place; the
                        // returned flag only chooses which warning is logged if the key cannot be
                        // created.
                        bool fValidHkey = ImportUtil.ReplaceRegistryTokens(ref sKeySetPath);
                        VirtualKeyNode node = registry.GetKey(sKeySetPath, true, defaultIsolation);
                        if (null == node)
                        {
                            if (fValidHkey)
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.UnknownRegistryNodeFormat, sKeySetPath));
                            }
                            else
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.UnsupportedRegistryNodeFormat, sKeySetPath));
                            }
                        }
                        else
                        {
                            // The key is created with the default isolation and then given its own
                            // parsed mode; an unparsable mode falls back to the default.
                            node.Isolation = _ParseRegistryIsolationMode(sIsolation, defaultIsolation);
                        }

                        // _ReadRegistryLine returns an empty string at end of file, so the loop
                        // ends on a blank line or when the file runs out; each pass handles one
                        // name line and then its data line.
                        for (string sRegLine = _ReadRegistryLine(sr); false == string.IsNullOrEmpty(sRegLine.Trim()); sRegLine = _ReadRegistryLine(sr))
                        {
                            status.StartObject(sRegLine);

                            // This is a value type node
                            if (!sRegLine.StartsWith("  Value", StringComparison.InvariantCultureIgnoreCase))
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sRegLine));
                                continue;
                            }

                            int indexOfSeparator = 7; // "  Value".Length
                            // The character right after "  Value" tells how the name is stored:
                            // '=' means literal text, '~' means path tokens and "#XX" escapes must
                            // be resolved; anything else is logged.
                            char cSeparator = sRegLine[indexOfSeparator];
                            switch (cSeparator)
                            {
                                case '=':
                                case '~':
                                    // do nothing
                                    break;
                                default:
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sRegLine));
                                    continue;
                            }
                            string sKey = sRegLine.Substring(indexOfSeparator + 1);

                            int[] aPathInfoTuples;
                            // Only '~' names carry path tokens, so only they get offset triples;
                            // '=' names use an empty array.
                            if (cSeparator == '~')
                            {
                                sKey = _ReplaceAllTokens(sKey, out aPathInfoTuples).TrimEnd('\0'); // In rap, null is stop
                            }
                            else
                            {
                                aPathInfoTuples = new int[0];
                            }

                            // The data line is still consumed so the next pass starts at a name
                            // line.
                            if (null == node)
                            {
                                // skip the data line of this value
                                sRegLine = _ReadRegistryLine(sr);
                                status.StartObject(sRegLine);
                                continue;
                            }

                            // GetValue with true creates the value with the name's offset triples,
                            // and the data line read next belongs to it.
                            VirtualValueNode value = node.GetValue(sKey, true, aPathInfoTuples);
                            string sDataLine = _ReadRegistryLine(sr);
                            status.StartObject(sDataLine);

                            if (sDataLine.StartsWith("  REG_SZ", StringComparison.InvariantCultureIgnoreCase) ||
                                sDataLine.StartsWith("  REG_EXPAND_SZ", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The separator sits right after the type name, at index 8 for "
                                // REG_SZ" and 15 for "  REG_EXPAND_SZ", the lengths of those
                                // prefixes.
                                int indexOfDataType = sDataLine.StartsWith("  REG_SZ", StringComparison.InvariantCultureIgnoreCase) ? 8 : 15;
                                char cDataSeparator = sDataLine[indexOfDataType];
                                switch (cDataSeparator)
                                {
                                    case '=':
                                    case '~':
                                        string sVal = sDataLine.Substring(indexOfDataType + 1);
                                        int[] aPathInfo;
                                        // '~' data has its path tokens replaced and its escapes
                                        // decoded, keeping the offset triples; '=' data gets an
                                        // empty offset array.
                                        if (cDataSeparator == '~')
                                        {
                                            sVal = _ReplaceAllTokens(sVal, out aPathInfo);
                                        }
                                        else
                                        {
                                            aPathInfo = new int[0];
                                        }

                                        sVal = _ReplaceSpecialCharacters(sVal);

                                        // Reg_sz has a null byte at the end, which we don't strictly want here.
                                        // Remove it before saving it along in the data.
                                        int nullIndex = sVal.LastIndexOf('\0');
                                        // Everything from the last null on is dropped, so "abc"
                                        // followed by a null gives "abc".
                                        if (nullIndex >= 0)
                                        {
                                            sVal = sVal.Substring(0, nullIndex);
                                        }

                                        if (sDataLine.StartsWith("  REG_EXPAND_SZ", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            value.ExpandStringValue = sVal;
                                        }
                                        else
                                        {
                                            value.StringValue = sVal;
                                        }
                                        value.PathInformationTuples = aPathInfo;
                                        break;
                                    default:
                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sDataLine));
                                        continue;
                                }
                            }
                            else if (sDataLine.StartsWith("  REG_MULTI_SZ", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // 14 is the length of "  REG_MULTI_SZ", so the separator is read
                                // right after the type name.
                                int indexOfDataType = 14;
                                char cDataSeparator = sDataLine[indexOfDataType];
                                switch (cDataSeparator)
                                {
                                    case '=':
                                    case '~':
                                        // Rap escapes its "char 0" as "#00". Strings are delimited by a char 0 than ends.
                                        string sRawVal = sDataLine.Substring(indexOfDataType + 1);
                                        string[] stringSeparator;
                                        bool isReplace = (cDataSeparator == '~');
                                        // Strings are split on the null escape, "#2300" in the '~'
                                        // form and "#00" otherwise. Empty pieces are dropped, so
                                        // "a#00b#00#00" yields "a" and "b".
                                        if (isReplace)
                                        {
                                            stringSeparator = sRawVal.Split(new string[] { @"#2300" }, StringSplitOptions.RemoveEmptyEntries);
                                        }
                                        else
                                        {
                                            stringSeparator = sRawVal.Split(new string[] { @"#00" }, StringSplitOptions.RemoveEmptyEntries);
                                        }
                                        List<string> strings = new List<string>();
                                        // Each string keeps its own offset array, so
                                        // PathInformationTuplesArray lines up with
                                        // StringArrayValue by index.
                                        List<int[]> pathInfo = new List<int[]>(stringSeparator.Length);
                                        foreach (string x in stringSeparator)
                                        {
                                            string val = x;
                                            int[] aPathInfo;
                                            if (isReplace)
                                            {
                                                val = _ReplaceAllTokens(val, out aPathInfo);
                                            }
                                            else
                                            {
                                                aPathInfo = new int[0];
                                            }
                                            val = _ReplaceSpecialCharacters(val);
                                            strings.Add(val);
                                            pathInfo.Add(aPathInfo);
                                        }

                                        value.StringArrayValue = strings.ToArray();
                                        value.PathInformationTuplesArray = pathInfo.ToArray();
                                        break;
                                    default:
                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sDataLine));
                                        continue;
                                }
                            }
                            else if (sDataLine.StartsWith("  REG_DWORD=", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Reads two hex digits at every third character from index 13 and
                                // prepends each pair, reversing their order. For pairs 04, 00, 00,
                                // 00 the builder holds "00000004", which parses to 4. A line with
                                // no digits leaves empty text, which fails to parse and stores 0
                                // with a warning.
                                StringBuilder hexForm = new StringBuilder(8);
                                //40000200
                                // Rap writes it starting at the end 00 00 00 04 "big endian" but C++ parses it as hex before it puts it in
                                for (int i = 13; i < sDataLine.Length; i += 3)
                                {
                                    hexForm.Insert(0, sDataLine.Substring(i, 2));
                                }
                                uint parsed;
                                if (!uint.TryParse(hexForm.ToString(), NumberStyles.HexNumber, null, out parsed))
                                {
                                    parsed = 0;
                                    ImportLog.LogWarning(string.Format(ImportResources.DwordUnexpectedFormat, sDataLine));
                                }

                                value.UInt32Value = parsed;
                            }
                            else if (sDataLine.StartsWith("  REG_QWORD=", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Same reversal as for DWORD, with up to eight pairs parsed as a
                                // 64-bit number; unparsable text stores 0 with a warning.
                                StringBuilder hexForm = new StringBuilder();
                                for (int i = 13; i < sDataLine.Length; i += 3)
                                {
                                    hexForm.Insert(0, sDataLine.Substring(i, 2));
                                }
                                ulong parsed;
                                if (!ulong.TryParse(hexForm.ToString(), NumberStyles.HexNumber, null, out parsed))
                                {
                                    parsed = 0;
                                    ImportLog.LogWarning(string.Format(ImportResources.QwordUnexpectedFormat, sDataLine));
                                }

                                value.UInt64Value = parsed;
                            }
                            else if (sDataLine.StartsWith("  REG_BINARY=", StringComparison.InvariantCultureIgnoreCase))
                            {
                                try
                                {
                                    // skip "  REG_BINARY=FF FF FF"
                                    // Step through each hex value
                                    List<Byte> blob = new List<Byte>();
                                    // Starts at index 14, one character past "  REG_BINARY=", and
                                    // reads a hex pair at every third character. A bad pair or a
                                    // one-character tail throws, and the catch stores an empty
                                    // blob instead.
                                    for (int i = 14; i < sDataLine.Length; i += 3)
                                    {
                                        blob.Add(Byte.Parse(sDataLine.Substring(i, 2), NumberStyles.HexNumber));
                                    }
                                    value.BlobValue = blob.ToArray();
                                }
                                catch (Exception ex)
                                {
                                    ImportLog.LogWarning(string.Format(ImportResources.BinaryUnexpectedFormat, sDataLine));
                                    Util.TraceException(ex);
                                    value.BlobValue = new byte[0];
                                }
                            }
                            else if (sDataLine.StartsWith("  REG_DWORD_BIG_ENDIAN", StringComparison.InvariantCultureIgnoreCase) ||
                                sDataLine.StartsWith("  REG_LINK", StringComparison.InvariantCultureIgnoreCase) ||
                                sDataLine.StartsWith("  REG_RESOURCE_LIST", StringComparison.InvariantCultureIgnoreCase) ||
                                sDataLine.StartsWith("  REG_FULL_RESOURCE_DESCRIPTOR", StringComparison.InvariantCultureIgnoreCase) ||
                                sDataLine.StartsWith("  REG_RESOURCE_REQUIREMENTS_LIST", StringComparison.InvariantCultureIgnoreCase)
                                )
                            {
                                // These types are recognised but not imported; the value created
                                // above is left without data.
                                ImportLog.LogWarning(string.Format(ImportResources.TypeUnsupportedFormat, sDataLine));
                            }
                            else
                            {
                                // Unknown data lines are logged using the name line that preceded
                                // them.
                                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sRegLine));
                            }

                            // Stops after the last pair when the file ends, since no blank line
                            // may follow it.
                            if (sr.EndOfStream)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same mapping as the filesystem parser but first drops an optional "isolation_"
        /// prefix in any case, so "Isolation_Merged" gives Merge; unknown text is logged and the
        /// fallback returned.
        /// </summary>
        private static VirtualNodeIsolation _ParseRegistryIsolationMode(string sIsolationMode, VirtualNodeIsolation defaultIsolation)
        {
            if (sIsolationMode.StartsWith("isolation_", StringComparison.InvariantCultureIgnoreCase))
            {
                sIsolationMode = sIsolationMode.Substring("isolation_".Length);
            }
            switch (sIsolationMode.ToLower().Trim())
            {
                case "full":
                    return VirtualNodeIsolation.Full;
                case "merged":
                    return VirtualNodeIsolation.Merge;
                case "writecopy":
                    return VirtualNodeIsolation.WriteCopy;
                default:
                    ImportLog.LogWarning(string.Format(ImportResources.IsolationModeParseFormat, sIsolationMode, defaultIsolation.ToString()));
                    return defaultIsolation;
            }

        }

        private static string _ReadRegistryLine(StreamReader sr)
        {
            // Returns the next logical line. Lines not starting with a space, such as key lines,
            // are read whole. Value and data lines are read up to their first '=' or '~'. The text
            // before it then decides whether the rest runs to the end of the line or to the
            // terminator escape, with anything after the terminator on that line dropped.
            if (sr.EndOfStream)
            {
                return string.Empty;
            }
            //if its not read unescaped go ahead and return the whole line
            if ((ushort)sr.Peek() != 32)
            {
                return sr.ReadLine();
            }

            // The builder collects every character, separator included, while prefix keeps only
            // the text before the separator for choosing how to read the rest.
            StringBuilder sb = new StringBuilder();
            string prefix = string.Empty;
            char sep = '\0';
            while (!sr.EndOfStream)
            {
                sep = (char)sr.Read();
                if (sep == '=' || sep == '~')
                {
                    // The full prefix
                    prefix = sb.ToString();
                    sb.Append(sep);
                    break;
                }
                sb.Append(sep);
            }

            // If the file ends before the separator, or right after it, the partial text is
            // returned with a warning.
            if (sr.EndOfStream)
            {
                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedEndOfFileFormat, sb.ToString()));
                return sb.ToString();
            }

            // string, multi string, expand sz, or value have funny endings
            if (string.Compare(prefix, "  Value", true) == 0)
            {
                // Value names match their prefix ignoring case: '=' names run to the end of the
                // line, '~' names stop at "#00".
                if (sep == '=')
                {
                    sb.Append(sr.ReadLine());
                }
                else
                {
                    _ReadToEndBlock(sr, sb, "#00");
                }
                return sb.ToString();
            }

            // The type prefixes below match with exact case and their two leading spaces. Other
            // types such as REG_DWORD take the rest of the line.
            switch (prefix)
            {
                case "  REG_SZ":
                case "  REG_EXPAND_SZ":
                    if (sep == '=')
                    {
                        _ReadToEndBlock(sr, sb, "#00");
                    }
                    else
                    {
                        _ReadToEndBlock(sr, sb, "#2300");
                    }
                    break;
                case "  REG_MULTI_SZ":
                    if (sep == '=')
                    {
                        // Multi-string data ends at a doubled terminator, so the single
                        // terminators between strings are kept in the text.
                        _ReadToEndBlock(sr, sb, "#00#00");
                    }
                    else
                    {
                        _ReadToEndBlock(sr, sb, "#2300#2300");
                    }
                    break;
                default:
                    sb.Append(sr.ReadLine());
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends characters until the block text has just been read, then drops the rest of that
        /// line and returns true. A line break first ends the read with false; the break is not
        /// appended, and a two-character break is consumed whole. End of file also returns false.
        /// </summary>
        private static bool _ReadToEndBlock(StreamReader sr, StringBuilder sb, string sBlock)
        {
            int indexInBlock = -1;
            while (!sr.EndOfStream)
            {
                // indexInBlock is the block position the current character is compared with, one
                // past the last matched position.
                indexInBlock++;

                char c = (char)sr.Read();
                if (c == '\n' || c == '\r')
                {
                    // A newline in this string ends the line.
                    c = (char)sr.Peek();
                    if (c == '\n' || c == '\r')
                    {
                        // Consume the second half of the line break
                        sr.Read();
                    }
                    return false;
                }
                sb.Append(c);

                // On a mismatch the match restarts at 0 if the character equals the block's first
                // character, otherwise at -1. Example with block "#00" and input "a#00": 'a' gives
                // -1, '#' matches position 0, and the two '0's reach position 2, completing the
                // block.
                if (c != sBlock[indexInBlock])
                {
                    if (c == sBlock[0])
                    {
                        indexInBlock = 0;
                    }
                    else
                    {
                        indexInBlock = -1;
                    }
                }

                // Once the last block character matched, ReadLine drops anything left on the line,
                // so the collected text ends with the terminator.
                if (indexInBlock == sBlock.Length - 1)
                {
                    // End of string
                    sr.ReadLine();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each token "#" plus two uppercase hex digits, for byte values 0 through 254, to the
        /// character with that code; "#41" maps to the character with code 0x41.
        /// </summary>
        private static void _LoadSpecialTokens()
        {
            _dictSpecialTokens = new Dictionary<string, Char>(new EqualityCompareNoCase());
            for (byte i = 0; i < 255; ++i)
            {
                _dictSpecialTokens.Add(string.Format("#{0:X2}", i), (char)i);
            }
        }

        /// <summary>
        /// Scans three characters at a time, replacing each known "#XX" token with its character
        /// and copying other characters one by one, so "a#41b" becomes "aAb". The loop stops two
        /// characters before the end, and any tail it did not consume is appended unchanged.
        /// </summary>
        private static string _ReplaceSpecialCharacters(string sValue)
        {
            StringBuilder sb = new StringBuilder();

            int i = 0;
            for (; i < sValue.Length - 2; ++i)
            {
                string sSubstring = sValue.Substring(i, 3);
                if (_dictSpecialTokens.ContainsKey(sSubstring))
                {
                    sb.Append(_dictSpecialTokens[sSubstring]);
                    // Skips the token's two hex digits; the loop's own increment moves past the
                    // rest, so a decoded character is never rescanned.
                    i += 2;
                }
                else
                {
                    sb.Append(sValue[i]);
                }
            }

            // Get the last couple of there, if needed
            if (i < sValue.Length)
            {
                // Appends the last one or two characters, which cannot start a full token; for
                // "ab" alone the loop never runs and "ab" is copied here.
                sb.Append(sValue.Substring(i));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fills the map from package folder tokens, written with a leading '%' and no closing '%',
        /// to virtual path macros, and marks the tokens that are only partly supported. Every token
        /// is then registered a second time with '?' after the '%'.
        /// </summary>
        private static void _LoadPathTokens()
        {
            _dictPathTokens = new Dictionary<string, string>(new EqualityCompareNoCase());
            _folderMacroWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ordered by "Dynamic Function Deployment System" documentation
            _dictPathTokens["%SystemSystem"] = "@SYSWOW64@";
            _dictPathTokens["%ProgramFilesDir"] = "@PROGRAMFILESX86@";
            _dictPathTokens["%Program Files Common"] = "@PROGRAMFILESCOMMONX86@";

            _dictPathTokens["%SystemRoot"] = "@WINDIR@";
            _dictPathTokens["%Local AppData"] = "@APPDATALOCAL@";
            _dictPathTokens["%Startup"] = "@STARTUP@";
            _dictPathTokens["%Programs"] = "@PROGRAMS@";
            _dictPathTokens["%StartMenu"] = "@STARTMENU@";
            _dictPathTokens["%Desktop"] = "@DESKTOP@";
            _dictPathTokens["%Favorites"] = "@FAVORITES@";
            _dictPathTokens["%Templates"] = "@TEMPLATES@";
            _dictPathTokens["%AppData"] = "@APPDATA@";
            _dictPathTokens["%My Pictures"] = "@PICTURES@";
            _dictPathTokens["%Personal"] = "@DOCUMENTS@";
            _dictPathTokens["%Profile"] = "@PROFILE@";
            _dictPathTokens["%Common Startup"] = "@STARTUPCOMMON@";
            _dictPathTokens["%Common Programs"] = "@PROGRAMSCOMMON@";
            _dictPathTokens["%Common StartMenu"] = "@STARTMENUCOMMON@";
            _dictPathTokens["%Common Desktop"] = "@DESKTOPCOMMON@";
            _dictPathTokens["%Common Favorites"] = "@FAVORITESCOMMON@";
            _dictPathTokens["%Common AppData"] = "@APPDATACOMMON@";
            _dictPathTokens["%Common Documents"] = "@DOCUMENTSCOMMON@";
            _dictPathTokens["%Common Templates"] = "@TEMPLATESCOMMON@";

            // A token can also map to a subfolder of a macro, so "%Fonts%\x.ttf" becomes
            // "@WINDIR@\Fonts\x.ttf".
            _dictPathTokens["%Fonts"] = "@WINDIR@\\Fonts";
            _dictPathTokens["%Resources"] = "@WINDIR@\\Resources";
            _dictPathTokens["%drive_c"] = "@SYSDRIVE@";

            // Not supported folder macros but used in rap files
            _dictPathTokens["%SendTo"] = "@APPDATA@\\Microsoft\\Windows\\SendTo";
            _folderMacroWarnings.Add("%SendTo");

            _dictPathTokens["%Recent"] = "@APPDATA@\\Microsoft\\Windows\\Recent";
            _folderMacroWarnings.Add("%Recent");

            _dictPathTokens["%NetHood"] = "@APPDATA@\\Microsoft\\Windows\\Network Shortcuts";
            _folderMacroWarnings.Add("%NetHood");

            _dictPathTokens["%My Videos"] = "@PROFILE@\\Videos";
            _folderMacroWarnings.Add("%My Videos");

            _dictPathTokens["%AdminTools"] = "@APPDATA@\\Microsoft\\Windows\\Start Menu\\Programs\\Administrative Tools";
            _folderMacroWarnings.Add("%AdminTools");

            _dictPathTokens["%CDBurn Area"] = "@APPDATALOCAL@\\Microsoft\\Windows\\Burn";
            _folderMacroWarnings.Add("%CDBurn Area");

            _dictPathTokens["%Common AdminTools"] = "@APPDATACOMMON@\\Microsoft\\Windows\\Start Menu\\Programs\\Administrative Tools";
            _folderMacroWarnings.Add("%Common AdminTools");

            _dictPathTokens["%Cookies"] = "@APPDATA@\\Microsoft\\Windows\\Cookies";
            _folderMacroWarnings.Add("%Cookies");

            _dictPathTokens["%History"] = "@APPDATALOCAL@\\Microsoft\\Windows\\History";
            _folderMacroWarnings.Add("%History");

            _dictPathTokens["%Internet Cache"] = "@APPDATALOCAL@\\Microsoft\\Windows\\Temporary Internet Files";
            _folderMacroWarnings.Add("%Internet Cache");

            _dictPathTokens["%PrintHood"] = "@APPDATA@\\Microsoft\\Windows\\Printer Shortcuts";
            _folderMacroWarnings.Add("%PrintHood");

            _dictPathTokens["%TEMP"] = "@APPDATALOCAL@\\Temp";
            _folderMacroWarnings.Add("%TEMP");

            // The same tokens with a "?" after the leading "%"
            foreach (string key in new List<string>(_dictPathTokens.Keys))
            {
                // The key list is copied first because adding to a dictionary while enumerating it
                // throws. "%AppData" gains the twin "%?AppData" with the same target, and a warned
                // token is warned in both forms.
                string newKey = key;
                newKey = newKey.Insert(1, "?");
                _dictPathTokens.Add(newKey, _dictPathTokens[key]);

                if (_folderMacroWarnings.Contains(key))
                {
                    _folderMacroWarnings.Add(newKey);
                }
            }
        }

        /// <summary>
        /// Replaces path tokens first and then decodes "#XX" escapes; the offset triples come from
        /// the token step alone.
        /// </summary>
        private static string _ReplaceAllTokens(string sValue, out int[] aPathInfoTuples)
        {
            return _ReplaceSpecialCharacters(_ReplacePathTokens(sValue, out aPathInfoTuples));
        }

        /// <summary>
        /// For each token key, repeatedly finds and replaces the first case-insensitive occurrence
        /// until the text stops changing. A token closed by '%' is replaced plainly. A token
        /// followed by '~' and four hex digits is replaced and recorded as three numbers: 4, the
        /// start index and the macro's length. Any other following character logs a warning and
        /// stops work on that key.
        /// </summary>
        private static string _ReplacePathTokens(string sValue, out int[] aPathInfoTuples)
        {
            List<int> pathInfo = new List<int>();

            foreach (string sKey in _dictPathTokens.Keys)
            {
                bool fWarned = false;
                string sUnchanged;
                do
                {
                    sUnchanged = sValue;
                    // Lowercasing both sides makes "%APPDATA%" and "%AppData%" match the same key.
                    int tokenStart = sValue.ToLower().IndexOf(sKey.ToLower());
                    if (tokenStart != -1)
                    {
                        if (_folderMacroWarnings.Contains(sKey))
                        {
                            // fWarned limits the partial-support warning to one per key per call,
                            // even when the token occurs several times.
                            if (false == fWarned)
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.TokenNotFullySupported, sValue));
                                fWarned = true;
                            }
                        }

                        if (sValue[tokenStart + sKey.Length] == '%')
                        {
                            // Example: "%AppData%\x" with key "%AppData" has '%' at index 8 and
                            // becomes "@APPDATA@\x".
                            sValue = sValue.Substring(0, tokenStart) + _dictPathTokens[sKey] + sValue.Substring(tokenStart + sKey.Length + 1);
                        }
                        else if (sValue[tokenStart + sKey.Length] == '~')
                        {
                            // The token is followed by "~" and a four-digit hex length
                            int.Parse(sValue.Substring(tokenStart + sKey.Length + 1, 4), NumberStyles.HexNumber);

                            // Drops the key, the '~' and the four hex digits, so "%AppData~0010\x"
                            // becomes "@APPDATA@\x" and adds 4, 0 and 9 to the offsets.
                            sValue = sValue.Substring(0, tokenStart) + _dictPathTokens[sKey] + sValue.Substring(tokenStart + sKey.Length + 5);

                            pathInfo.Add(4);

                            pathInfo.Add(tokenStart);
                            pathInfo.Add(_dictPathTokens[sKey].Length);
                        }
                        else
                        {
                            // The break leaves the loop for this key only, so later keys are still
                            // replaced.
                            ImportLog.LogWarning(String.Format(ImportResources.UnknownPathTokenFormat, sValue));
                            break;
                        }
                    }
                }
                while (sValue != sUnchanged);
            }

            // Holds one triple per '~' replacement, in the order made, and is empty when none
            // occurred.
            aPathInfoTuples = pathInfo.ToArray();

            return sValue;
        }

        /// <summary>
        /// Counts lines by reading the file once to the end; the count only sizes progress phases.
        /// </summary>
        private static long _GetLineCount(string sTextFilePath)
        {
            long nLines = 0;
            using (StreamReader sr = new StreamReader(sTextFilePath))
            {
                while (!sr.EndOfStream)
                {

                    nLines++;
                    sr.ReadLine();
                }
            }
            return nLines;
        }
    }
}
