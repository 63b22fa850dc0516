/*
 * Converts a captured application package into a Configuration and saves it to the output folder.
 * The package text file gives build options, isolation defaults and startup entries. Three hive
 * text files beside it give registry keys and values. Sibling folders named after path tokens give
 * the files, which are copied into the output folder. DoImport runs these readers in a fixed
 * order, because later steps read what earlier ones built. Every parser shares two static tables
 * filled once by the static constructor: one maps hash-escaped character codes to characters, the
 * other maps path tokens to virtual folder names. Malformed lines are mostly logged as warnings
 * and skipped.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Braretro.Common.Utility;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;


namespace PelvaZa.Import
{
    /// <summary>
    /// Holds no per-import state; the only fields are the three static tables below, and once the
    /// static constructor has filled them the shown methods only read them.
    /// </summary>
    public class ImportThinstall
    {
        /// <summary>
        /// Maps each three-character escape of the form "#XX" (two hex digits, compared without
        /// case) to the character with that code; _ReplaceSpecialCharacters uses it to unescape
        /// names and data read from the capture files.
        /// </summary>
        private static Dictionary<string, char> _dictSpecialTokens;
        /// <summary>
        /// Maps each path token, written without its closing '%', to the virtual folder text that
        /// replaces it, and every token is present a second time with a '?' after the leading '%'.
        /// Keys compare without case, both when _ReadFiles looks for token folders and when
        /// _ReplacePathTokens searches strings.
        /// </summary>
        private static Dictionary<string, string> _dictPathTokens;
        /// <summary>
        /// Tokens, in both spellings, whose mapping is an approximate folder location rather than a
        /// token of its own; meeting one of them in a folder name or a string logs
        /// TokenNotFullySupported.
        /// </summary>
        private static HashSet<string> _folderMacroWarnings;

        /// <summary>
        /// Static constructor
        /// </summary>
        static ImportThinstall()
        {
            // Both tables must be filled before any parse method runs; the path-token loader also
            // fills _folderMacroWarnings, and the two loads touch separate fields, so their order
            // does not matter.
            _LoadSpecialTokens();            
            _LoadPathTokens();
        }

        /// <summary>
        /// Determines if the data structure matches what is expected for an input file.
        /// </summary>
        public static bool Verify(string sPackagePath)
        {
            // Reads the file line by line and accepts it at the first line that, lowercased,
            // contains capturedusingversion and has an '=' anywhere; a file without such a line is
            // read to the end and rejected, while a missing or unreadable path throws from the
            // reader instead of returning false.
            using (StreamReader sr = new StreamReader(sPackagePath))
            {
                while (!sr.EndOfStream)
                {
                    string sLine = sr.ReadLine();
                    if (sLine.ToLower().Contains("capturedusingversion") && sLine.IndexOf('=') >= 0)
                    {
                        // This line appears to contain a Thinstall version. Consider this a valid input file.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null image name makes the other overload save the result as Import.xappl in the output
        /// folder.
        /// </summary>
        public static bool DoImport(Configuration config, string packagePath, string outputFolder, Progress status)
        {
            return DoImport(config, packagePath, outputFolder, null, status);
        }

        /// <summary>
        /// Runs the whole import and reports success as a bool. Any exception thrown by a step,
        /// such as a malformed GUID or a duplicate Version.* key in the package, is caught below,
        /// logged and turned into false. Files already copied and settings already applied stay in
        /// place. The folder that holds the package file is the source root for the hive files and
        /// for the token folders.
        /// </summary>
        public static bool DoImport(Configuration config, string packagePath, string outputFolder, string imageName, Progress status)
        {            
            ImportLog.Reset();
            Progress.EnsureNonNull(ref status);

            try
            {
                string sSourcePath = Path.GetDirectoryName(packagePath);

                // The output folder is set as the output location before the package is parsed, so
                // an OutDir build option read by _ReadPackage replaces it afterwards.
                config.SetConfigurationRootDirPath(outputFolder);
                config.OutputLocation = outputFolder;

                ImportUtil.SetImporterMetadata(config);

                VirtualNodeIsolation _defaultFilesystemIsolation;
                VirtualNodeIsolation _defaultRegistryIsolation;
                bool _fAutoStartServices;
                bool _fKeepAliveServices;
                // The package file is read first. It starts from WriteCopy for folders, Merge for
                // the registry, services auto-started and not kept alive, then returns whatever
                // [Isolation] and [BuildOptions] changed, and each later step relies on these
                // values.
                _ReadPackage(config, packagePath, outputFolder, status, out _defaultFilesystemIsolation, out _defaultRegistryIsolation, out _fAutoStartServices, out _fKeepAliveServices);

                // Overwrite isolation modes with registry setting
                config.Layers.DefaultLayer.Registry.Classes.Isolation = _defaultRegistryIsolation;
                config.Layers.DefaultLayer.Registry.CurrentUser.Isolation = _defaultRegistryIsolation;
                config.Layers.DefaultLayer.Registry.LocalMachine.Isolation = _defaultRegistryIsolation;
                config.Layers.DefaultLayer.Registry.Users.Isolation = _defaultRegistryIsolation;


                // Each hive file is optional, because _ReadRegistry logs a missing one and
                // returns. All three are read into the same registry with the package registry
                // isolation as the default for keys they create.
                string sRegistryFilePath;


                // read HKEY_CURRENT_USER
                sRegistryFilePath = Path.Combine(sSourcePath, "HKEY_CURRENT_USER.txt");
                _ReadRegistry(config.Layers.DefaultLayer.Registry, sRegistryFilePath, _defaultRegistryIsolation, status);

                // read HKEY_LOCAL_MACHINE
                sRegistryFilePath = Path.Combine(sSourcePath, "HKEY_LOCAL_MACHINE.txt");
                _ReadRegistry(config.Layers.DefaultLayer.Registry, sRegistryFilePath, _defaultRegistryIsolation, status);

                // read HKEY_USERS
                sRegistryFilePath = Path.Combine(sSourcePath, "HKEY_USERS.txt");
                _ReadRegistry(config.Layers.DefaultLayer.Registry, sRegistryFilePath, _defaultRegistryIsolation, status);

                // read files
                string sConfigPath = Path.Combine(outputFolder, (String.IsNullOrEmpty(imageName) ? "Import.xappl" : imageName));

                // Files must be imported before the shortcut icon lookup below, because that
                // lookup reads each shortcut target's SourcePath.
                _ReadFiles(config, sSourcePath, _defaultFilesystemIsolation, status);

                // now that the files and folders are imported, we can go ahead and look up the icons of the shortcuts targets
                foreach (Shortcut shortcut in config.Layers.DefaultLayer.Shortcuts.GetAllShortcuts())
                {
                    // Only consider file shortcuts for which the target has a source path (may not be the case for InlineFile)
                    if (!shortcut.Folder && shortcut.Target != null)
                    {
                        // The first icon found in the target's source file becomes the shortcut
                        // icon; the empty catch means a missing or unreadable target simply leaves
                        // the shortcut without one.
                        try
                        {
                            List<ResourceIcon> alIcons = ResourceIcon.ExtractAllIcons(shortcut.Target.SourcePath);
                            if (alIcons.Count > 0)
                            {
                                shortcut.ResourceIcon = alIcons[0];
                            }
                        }
                        catch { }
                    }
                }

                // Now that we have all the file shortcuts, try filling in any file extensions associated file type icons.
                _ResolveFileAssociations(config, Path.Combine(outputFolder, "files"));

                // now write out the results
                status.StartPhase(ImportResources.FinalConfigProcessing, 4);

                status.StartObject(ImportResources.VirtualServicesProcessing);

                // Services are built from the registry loaded above, which is why every hive file
                // is read before this point.
                config.Layers.DefaultLayer.Services.LoadFromRegistry();

                // IMPORTANT: This MUST be done after reading in any registry services
                foreach (Service service in config.Layers.DefaultLayer.Services)
                {
                    // The passed in value has precedence over whatever might be in the registry file
                    if (_fAutoStartServices)
                    {
                        // AutoLoad is forced only when the package asked for auto start; with
                        // AutoStartServices=0 each service keeps the start type read from the
                        // registry. KeepAlive, by contrast, is overwritten on every service from
                        // the package flag.
                        service.Start = VirtualServiceStartType.AutoLoad;
                    }

                    service.KeepAlive = _fKeepAliveServices;
                }

                status.StartObject(ImportResources.EnvironmentVariablesProcessing);
                // Runs after the registry is read, because the variables are taken from the
                // imported Environment keys.
                _ReadEnvironmentVariables(config);


                status.StartObject(ImportResources.ConfigurationSave);

                // Finally, save the entire configuration
                config.Save(sConfigPath);

            }
            catch (Exception ex)
            {
                // Only the exception message reaches the log; the exception type and stack trace
                // are dropped.
                ImportLog.LogError(string.Format(ImportResources.ExceptionFormat, ex.Message));
                return false;
            }

            return true;
        }




        /// <summary>
        /// Called after all the import methods have executed.  These make registry entries
        /// that describe the runtime environment.  This function finds the special environment
        /// variables that are implemented by looking at these registry entries.
        /// This is a convenient way to pick those from the imported data set and apply them.
        /// </summary>
        private static void _ReadEnvironmentVariables(Configuration config)
        {
            Layer layer;

            // Variables come from the layer named Default. System variables are appended before
            // user ones, and both are appended to whatever the layer already holds.
            layer = config.Layers["Default"];

            // Read System Environment Variables
            _ReadEnvironmentVariables(layer, @"@HKLM@\SYSTEM\CurrentControlSet\Control\Session Manager\Environment");

            // Read User Environment Variables
            _ReadEnvironmentVariables(layer, @"@HKCU@\Environment");
        }

        /// <summary>
        /// Reads a specific registry node that would like to be treated as a 
        /// collection of environment variables and adds them to the layer.
        /// </summary>
        private static void _ReadEnvironmentVariables(Layer layer, string sNodePath)
        {
            // A null result means the imported registry has no such key, and then nothing is
            // added.
            VirtualKeyNode nodeEnvironment = (VirtualKeyNode)layer.Registry.GetKey(sNodePath, false); // find the node
            if (null != nodeEnvironment)
            {
                foreach (EnvironmentVariable env in _ReadEnvironmentVariables(nodeEnvironment))  // read each environment variable into another list
                {
                    layer.EnvironmentVariables.Add(env);
                }
            }
        }

        /// <summary>
        /// Convert the passed in registry node into a collection of EnvironmentVariable objects
        /// </summary>
        private static List<EnvironmentVariable> _ReadEnvironmentVariables(VirtualKeyNode node)
        {
            List<EnvironmentVariable> list = new List<EnvironmentVariable>();
            // Each entry in Items is cast to a value node and becomes one variable, named after
            // the value and holding its AnyStringValue text.
            foreach (VirtualValueNode value in node.Items)
            {
                string
                    sName = value.Name,
                    sValue = value.AnyStringValue;
                list.Add(new EnvironmentVariable(sName, sValue));
            }
            return list;
        }

        /// <summary>
        /// Imports each token folder of the source directory into the default layer's virtual
        /// filesystem and copies the files under the layer's files path.
        /// </summary>
        private static void _ReadFiles(Configuration config, string sSourcePath, VirtualNodeIsolation defaultIsolation, Progress status)
        {
            ImportLog.LogInfo(ImportResources.ImportFilesystem);

            // The progress total counts every file, recursively, under any folder whose name
            // starts and ends with '%'. It can exceed the files actually copied, because folders
            // whose names match no token are counted but never imported, and ##Attributes.ini
            // files are counted but not copied.
            int nFileCount = 0;
            DirectoryInfo di = new DirectoryInfo(sSourcePath);
            foreach (DirectoryInfo siblingDir in di.GetDirectories("%*%"))
            {
                nFileCount += siblingDir.GetFiles("*.*", SearchOption.AllDirectories).Length;
            }
            status.StartPhase(ImportResources.ImportFilesystem, nFileCount);

            Layer layer = config.Layers.DefaultLayer;
            string filesRootPath = config.GetFilesPathForLayer(layer.Name);

            VirtualFilesystem fs = layer.Filesystem;
            // Every drive root gets the package-level folder isolation; token folders can then
            // override it per directory through their own attribute files.
            foreach (VirtualRootDirNode rootDir in fs.Roots)
            {
                // Apply the passed in flag to each drive as the default folder isolation mode. The registry isolation
                // mode has a different default value in the layer constructor and is thereby left alone.
                rootDir.Isolation = defaultIsolation;
            }

            // The folder name is the token plus a closing '%'. For example, the key
            // %ProgramFilesDir looks for <source>\%ProgramFilesDir% and imports it as
            // @PROGRAMFILESX86@, and the '?' key looks for %?ProgramFilesDir%, which maps to the
            // same virtual folder.
            foreach (string sPathToken in _dictPathTokens.Keys)
            {
                string pathToImport = Path.Combine(sSourcePath, sPathToken) + "%";
                if (LongFile.DirectoryExists(pathToImport))
                {
                    // Warn on folder macros that might have unexpected results
                    if (_folderMacroWarnings.Contains(sPathToken))
                    {
                        ImportLog.LogWarning(string.Format(ImportResources.TokenNotFullySupported, pathToImport));
                    }
                    // Recursion starts with the package default isolation, and each level passes
                    // down the isolation its own attribute file left.
                    _ReadFilesRecurse(fs, filesRootPath, pathToImport, _dictPathTokens[sPathToken], defaultIsolation, status);
                }
            }
        }

        /// <summary>
        /// Mirrors one source folder into the virtual directory sGarrarioPath, copying its files,
        /// and then recurses into its subfolders. Isolation is inherited by children, while exclude
        /// patterns apply only to this folder, because each call starts with a fresh list.
        /// </summary>
        private static void _ReadFilesRecurse(
            VirtualFilesystem fs, 
            string filesRootPath,
            string sSourcePath, 
            string sGarrarioPath, 
            VirtualNodeIsolation defaultIsolation, 
            Progress status)
        {
            VirtualNodeIsolation isolationInheritedAndModified = defaultIsolation;
            List<string> excludePatterns = new List<string>();

            // See if there is a "##Attributes.ini" file and process them if there is.
            string attributesPath = Path.Combine(sSourcePath, "##Attributes.ini");
            if (LongFile.FileExists(attributesPath))
            {
                status.StartObject(attributesPath);
                // May change the isolation and add ExcludePattern entries; without the file, this
                // folder keeps the inherited isolation and hides nothing.
                _ReadAttributesFile(attributesPath, ref isolationInheritedAndModified, excludePatterns);
            }

            // Always include an "everything" pattern so we don't need special casing for no include patterns.
            // But after special casing... the most generic pattern must be included last in the list.
            excludePatterns.Add("*.*");

            // Create the file object to house the node data
            VirtualDirNode dirNode = fs.GetDir(sGarrarioPath, true);
            // The virtual directory gets this folder's isolation before any file node is placed in
            // it.
            dirNode.Isolation = isolationInheritedAndModified;

            // Prepare the file copy destination
            string sDestinationPath = Path.Combine(filesRootPath, dirNode.GetFullPath());
            // The copy destination is the layer's files path joined with the directory's full
            // virtual path, so the tree on disk follows the virtual tree.
            LongFile.CreateDirectory(sDestinationPath, true);

            // Copy files in this directory 
            DirectoryInfo source = new DirectoryInfo(sSourcePath);
            // Holds the names of files already handled, so a file matched by several patterns is
            // placed once, by the first pattern that matches it.
            Hashtable processed = new Hashtable();
            
            // Mark the attributes file as processed so they don't get copied over to virtual space
            processed.Add("##Attributes.ini", true);
            
            // Worked example: ExcludePattern=*.log gives the list *.log, *.*. In pass 0, a.log is
            // copied with Hide set. In pass 1, *.* matches a.log again but skips it as processed,
            // and a.exe is copied with Hide false. Every pass before the last one hides what it
            // claims.
            for (int i = 0; i < excludePatterns.Count; i++)
            {
                // First see if any files match and only try to parse if there are
                FileInfo[] possibleFilesFound = source.GetFiles(excludePatterns[i]);
                if (possibleFilesFound.Length > 0)
                {
                    foreach (FileInfo currentFileInfo in possibleFilesFound)
                    {
                        // Only handle the file if it hasn't been processed already by an earlier pattern
                        if (false == processed.Contains(currentFileInfo.Name))
                        {
                            status.StartObject(currentFileInfo.FullName);

                            // Create a backing file node and mark it as processed in this pattern pass
                            processed.Add(currentFileInfo.Name, true);
                            // Hidden files are still copied; hiding only marks the virtual node.
                            VirtualFileNode fileNode = dirNode.GetFile(currentFileInfo.Name, true);
                            
                            // The last pattern through the loop is the special "everything (*.*)" pattern; files
                            // matched by any earlier (exclude) pattern are hidden.
                            fileNode.Hide = (i != excludePatterns.Count - 1);

                            // Copy the file to the destination
                            string sCopiedFile = Path.Combine(sDestinationPath, fileNode.Name);
                            // The node's source becomes the copy in the output folder, not the
                            // file in the capture, so the saved configuration refers to the output
                            // folder.
                            LongFile.CopyFile(currentFileInfo.FullName, sCopiedFile, true);

                            // Set the source path on the virtual file system node thus creating the actual association
                            fileNode.SetSourcePath(sCopiedFile, null);
                        }
                    }
                }
            }

            // Recurse into subdirectories
            foreach (DirectoryInfo child in source.GetDirectories())
            {
                // Subfolders keep their names under the virtual path, and inherit the isolation
                // this folder ended with after its attribute file was read.
                string subdirectoryPath = Path.Combine(sGarrarioPath, child.Name);
                _ReadFilesRecurse(fs, filesRootPath, child.FullName, subdirectoryPath, isolationInheritedAndModified, status);
            }
        }

        /// <summary>
        /// Parses a per-folder ##Attributes.ini. Lines are left-trimmed. Each recognised section
        /// header starts an inner loop on the same reader, so the outer loop resumes after whatever
        /// that inner loop consumed.
        /// </summary>
        private static void _ReadAttributesFile(string sPath, ref VirtualNodeIsolation Isolation, List<string> listExcludePatterns)
        {
            // Checked again even though the caller checks first, so the method returns quietly
            // when given any path without a file.
            if (!LongFile.FileExists(sPath))
            {
                return;
            }
            using (StreamReader sr = new StreamReader(sPath))
            {
                while (!sr.EndOfStream)
                {
                    string sLine = sr.ReadLine().TrimStart();
                    if (!string.IsNullOrEmpty(sLine))
                    {
                        // Section names match by prefix, ignoring case. [Isolation] reads forward
                        // to its first DirectoryIsolationMode line that has an '=', applies only
                        // that line, and passes over other lines without a warning.
                        if (sLine.StartsWith("[Isolation]", StringComparison.InvariantCultureIgnoreCase))
                        {
                            while (!sr.EndOfStream)
                            {
                                sLine = sr.ReadLine().TrimStart();
                                if (sLine.StartsWith("DirectoryIsolationMode", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int iEqualsSign = sLine.IndexOf('='); ;
                                    if (iEqualsSign >= 0)
                                    {
                                        string sIsolationMode = sLine.Substring(iEqualsSign + 1);
                                        // An unknown mode keeps the inherited isolation and logs a
                                        // warning; for example DirectoryIsolationMode=Merged gives
                                        // Merge.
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
                                sLine = sr.ReadLine().TrimStart();
                                if (sLine.StartsWith("ExcludePattern", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    int iEquals = sLine.IndexOf('=');
                                    // Here the '=' must not be the first character. The value is
                                    // split on commas with empty entries dropped, so
                                    // ExcludePattern=*.log,,*.tmp adds *.log and *.tmp, and only
                                    // the first ExcludePattern line with an '=' is read.
                                    if (iEquals > 0)
                                    {
                                        string sPatterns = sLine.Substring(iEquals + 1);
                                        string[] patterns = sPatterns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                        foreach (string pattern in patterns)
                                        {
                                            listExcludePatterns.Add(pattern);
                                        }
                                        break;
                                    }
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                                }
                            }
                        }
                        else if (sLine.StartsWith("[Compression]", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Compression is not supported; every line up to the next blank line,
                            // or the end of the file, is logged as unsupported.
                            while (!sr.EndOfStream)
                            {
                                sLine = sr.ReadLine().TrimStart();
                                if (string.IsNullOrEmpty(sLine))
                                {
                                    break;
                                }
                                ImportLog.LogWarning(string.Format(ImportResources.CompressionUnsupportedFormat, sLine));
                            }
                        }
                        else
                        {
                            // Any other non-blank line reaching the outer loop is logged as
                            // unexpected. This includes keys that follow a section whose inner
                            // loop has already finished.
                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine)); 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a folder isolation word, ignoring case and surrounding whitespace: full, merged and
        /// writecopy give Full, Merge and WriteCopy, and anything else returns the given default
        /// after a warning. For example " Merged " gives Merge, while "Merge" falls back to the
        /// default.
        /// </summary>
        private static VirtualNodeIsolation _ParseFilesystemIsolationMode(
            string sIsolationMode,
            VirtualNodeIsolation defaultIsolation)
        {
            switch (sIsolationMode.ToLower().Trim())
            {
                case "full": return VirtualNodeIsolation.Full;
                case "merged": return VirtualNodeIsolation.Merge;
                case "writecopy": return VirtualNodeIsolation.WriteCopy;
            }

            ImportLog.LogWarning(string.Format(ImportResources.IsolationModeParseFormat, sIsolationMode, defaultIsolation.ToString()));
            return defaultIsolation;
        }

        /// <summary>
        /// Parses the package file in one pass, filling config directly and returning through the
        /// out parameters the settings DoImport applies later. The section loops share the outer
        /// reader. When one of them meets a line starting with '[' it stores it in sSectionHandoff
        /// and breaks, and the outer loop handles that header next without reading a new line.
        /// </summary>
        private static void _ReadPackage(
            Configuration config, 
            string sFilePath, 
            string sOutputFolder, 
            Progress status,
            out VirtualNodeIsolation defaultFilesystemIsolation,
            out VirtualNodeIsolation defaultRegistryIsolation,
            out bool fAutoStartServices,
            out bool fKeepAliveServices)
        {
            // This is in line with the breakup of the configuration file section headers such as [Compression], [Isolation],
            // and [BuildOptions] as their own sections. Every other section header is treated as a startup file entry.

            status.StartPhase(ImportResources.PackageStart, _GetLineCount(sFilePath));

            ImportLog.LogInfo(string.Format(ImportResources.PackageStartFormat, sFilePath));

            // Captured By default
            config.Output.DiagnosticMode = true;
            // These defaults stand unless [Isolation] or [BuildOptions] change them, and DoImport
            // applies the registry value to all four hives.
            defaultFilesystemIsolation = VirtualNodeIsolation.WriteCopy; // a.k.a "Captured"
            defaultRegistryIsolation = VirtualNodeIsolation.Merge;
            fAutoStartServices = true;
            fKeepAliveServices = false;

            // Keyed by each accepted entry's command line, or by its source when it has no command
            // line. It blocks duplicates, and its count tells whether the entry just accepted is
            // the first.
            Hashtable nonDuplicatingStartupFilter = new Hashtable();
            // Both are only collected during the loop and combined after it, so SandboxName and
            // SandboxPath may appear in either order.
            string sSandboxName = null;
            string sSandboxPath = null;
            using (StreamReader sr = new StreamReader(sFilePath))
            {
                string sLine;
                string sSectionHandoff = null;
                // The second condition keeps the loop alive for a header handed off at the end of
                // the file, so a header on the last line is still processed.
                while (!sr.EndOfStream || sSectionHandoff != null)
                {
                    // The while loop handoff for a header line that is still in consumption state
                    if (sSectionHandoff != null)
                    {
                        sLine = sSectionHandoff;
                        sSectionHandoff = null;
                    }
                    else
                    {
                        // An empty char array makes TrimStart remove leading whitespace, the same
                        // as calling it without arguments.
                        sLine = sr.ReadLine().TrimStart(new char[] { });
                        status.StartObject(sLine);
                    }

                    // Blank lines and lines starting with ';' are comments and are skipped, here
                    // and in every section loop.
                    if (!String.IsNullOrEmpty(sLine) && false == sLine.StartsWith(";"))
                    {
                        // Headers match whole, ignoring case and trailing whitespace. A line such
                        // as "[Isolation] ;x" is not a known section and goes to the default
                        // branch as a startup entry named Isolation.
                        switch (sLine.TrimEnd(new char[] { }).ToLower())
                        {
                            case "[compression]":
                                // Reads until a new header, the end of the file or the first
                                // CompressionType line. That line only produces an unsupported
                                // warning, and any lines after it before the next header go to the
                                // outer loop, whose default branch warns on each of them.
                                while (!sr.EndOfStream)
                                {
                                    string sCompressionLine = sr.ReadLine().TrimStart(new char[] { });
                                    status.StartObject(sCompressionLine);

                                    if (!String.IsNullOrEmpty(sCompressionLine) && false == sCompressionLine.StartsWith(";"))
                                    {
                                        // Break back out if we encounter a new section.
                                        if (sCompressionLine.StartsWith("["))
                                        {
                                            sSectionHandoff = sCompressionLine;
                                            break;
                                        }

                                        if (sCompressionLine.StartsWith("CompressionType", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // When the line has no '=', IndexOf returns -1, so the
                                            // whole trimmed line is reported as the type.
                                            string sCompressionType = sCompressionLine.Substring(sCompressionLine.IndexOf('=') + 1).Trim();
                                            ImportLog.LogWarning(string.Format(ImportResources.CompressionUnsupportedFormat, sCompressionType));
                                            break;
                                        }

                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sCompressionLine));
                                    }
                                }
                                break;

                            case "[isolation]":
                                // The section loop ends after it applies the first mode line that
                                // has an '='; lines after that, up to the next header, are handled
                                // by the outer loop.
                                while (!sr.EndOfStream)
                                {
                                    string sIsolationLine = sr.ReadLine().TrimStart(new char[] { });
                                    status.StartObject(sIsolationLine);

                                    if (!String.IsNullOrEmpty(sIsolationLine) && !sIsolationLine.StartsWith(";"))
                                    {
                                        // Break back out if we encounter a new section.
                                        if (sIsolationLine.StartsWith("["))
                                        {
                                            sSectionHandoff = sIsolationLine;
                                            break;
                                        }

                                        if (sIsolationLine.StartsWith("DirectoryIsolationMode", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            int iEqualPos = sIsolationLine.IndexOf('=');
                                            if (iEqualPos >= 0)
                                            {
                                                string sIsolationMode = sIsolationLine.Substring(iEqualPos + 1);
                                                // The folder parser accepts full, merged and
                                                // writecopy, and an unknown word keeps the WriteCopy
                                                // default.
                                                defaultFilesystemIsolation = _ParseFilesystemIsolationMode(sIsolationMode, defaultFilesystemIsolation);
                                                break;
                                            }
                                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sIsolationLine));
                                        }
                                        else if (sIsolationLine.StartsWith("RegistryIsolationMode", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            int iEqualPos = sIsolationLine.IndexOf('=');
                                            if (iEqualPos >= 0)
                                            {
                                                string sIsolationMode = sIsolationLine.Substring(iEqualPos + 1);
                                                // The registry parser also strips an isolation_
                                                // prefix, so isolation_full is read as full.
                                                defaultRegistryIsolation = _ParseRegistryIsolationMode(sIsolationMode, defaultRegistryIsolation);
                                                if (defaultRegistryIsolation == VirtualNodeIsolation.WriteCopy)
                                                {
                                                    // WriteCopy is not supported for the registry; fall back to merged isolation.
                                                    ImportLog.LogWarning(ImportResources.ExplicitRegistryWriteCopy);
                                                    defaultRegistryIsolation = VirtualNodeIsolation.Merge;
                                                }
                                                break;
                                            }
                                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sIsolationLine));
                                        }
                                    }
                                }
                                break;

                            case "[buildoptions]":
                                while (!sr.EndOfStream)
                                {

                                    string sBuildOptionLine = sr.ReadLine().TrimStart(new char[] { });
                                    status.StartObject(sBuildOptionLine);

                                    if (!String.IsNullOrEmpty(sBuildOptionLine) && false == sBuildOptionLine.StartsWith(";"))
                                    {
                                        // Break back out if we encounter a new section.
                                        if (sBuildOptionLine.StartsWith("["))
                                        {
                                            sSectionHandoff = sBuildOptionLine;
                                            break;
                                        }

                                        // Expected following line format. Guard against malformatted lines.
                                        // 
                                        //      Key=Value
                                        int iEqualsSign = sBuildOptionLine.IndexOf('=');
                                        // A line without '=' is only warned about. Keys are tested
                                        // with StartsWith in the order below, so a key that merely
                                        // begins with a known name is handled as that name;
                                        // OutDirectory=x, for example, takes the OutDir branch.
                                        if (iEqualsSign == -1)
                                        {
                                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sBuildOptionLine));
                                        }
                                        else if (sBuildOptionLine.StartsWith("OutDir", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string sOutFolder = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                            // A rooted OutDir replaces the output location, while
                                            // a relative one such as .\bin is joined to the output
                                            // folder passed to DoImport.
                                            if (Path.IsPathRooted(sOutFolder))
                                            {
                                                // Absolute paths win.
                                                config.OutputLocation = sOutFolder;
                                            }
                                            else
                                            {
                                                // Expected to be relative like .\
                                                config.OutputLocation = Path.Combine(sOutputFolder, sOutFolder);
                                            }
                                        }
                                        else if (sBuildOptionLine.StartsWith("DisableTracing", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            if (!int.TryParse(sBuildOptionLine.Substring(iEqualsSign + 1).Trim(), out int iDisableTracing))
                                            {
                                                ImportLog.LogWarning(string.Format(ImportResources.DisableTracingUnexpectedFormat, sBuildOptionLine));
                                                iDisableTracing = 0;
                                            }
                                            // DiagnosticMode is set false only when the value is
                                            // exactly 1. A value that fails to parse counts as 0,
                                            // which leaves tracing on. A QualityReportingEnabled
                                            // line later in the section overwrites this setting.
                                            config.Output.DiagnosticMode = (iDisableTracing != 1);
                                        }
                                        else if (sBuildOptionLine.StartsWith("AutoStartServices", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Assume enabled if the value is malformatted
                                            if (!int.TryParse(sBuildOptionLine.Substring(iEqualsSign + 1).Trim(), out int iAutoStartServices))
                                            {
                                                ImportLog.LogWarning(string.Format(ImportResources.AutoStartServicesUnexpectedFormat, sBuildOptionLine));
                                                iAutoStartServices = 1;
                                            }
                                            // Any nonzero number enables auto start and only 0
                                            // disables it; DoImport forces AutoLoad on every
                                            // service only when this flag is true.
                                            fAutoStartServices = (iAutoStartServices != 0);
                                        }
                                        else if (sBuildOptionLine.StartsWith("AutoShutdownServices", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Assume enabled if the value is malformatted
                                            if (!int.TryParse(sBuildOptionLine.Substring(iEqualsSign + 1).Trim(), out int iAutoShutdownServices))
                                            {
                                                ImportLog.LogWarning(string.Format(ImportResources.AutoShutdownServicesUnexpectedFormat, sBuildOptionLine));
                                                iAutoShutdownServices = 1;
                                            }
                                            // The flag is inverted: AutoShutdownServices=0 keeps
                                            // services alive, while any other number, or an
                                            // unparsable value taken as 1, does not.
                                            fKeepAliveServices = (iAutoShutdownServices == 0);
                                        }
                                        else if (sBuildOptionLine.StartsWith("SandboxName", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Processed after this loop in case the order is changed
                                            sSandboxName = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                        }
                                        else if (sBuildOptionLine.StartsWith("SandboxPath", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Tokens are replaced now, before the path is combined
                                            // after the loop; SandboxPath=%AppData%\Box becomes
                                            // @APPDATA@\Box. SandboxName is not token-replaced.
                                            sSandboxPath = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();

                                            // Replace Thinstall tokens
                                            sSandboxPath = _ReplacePathTokens(sSandboxPath, out int[] unusedSubstitutions);
                                        }
                                        else if (sBuildOptionLine.StartsWith("ChildProcessEnvironmentDefault", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Overrides the global sandboxing mode on child processes
                                            string external_virtual = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                            // Only the words external and virtual are accepted,
                                            // ignoring case. External sets SpawnVm to false,
                                            // virtual sets it to true, and any other word leaves
                                            // the setting as it was.
                                            if (string.Compare(external_virtual, "external", true) == 0)
                                            {
                                                config.VirtualMachine.ChildProcessVirtualization.SpawnVm = false;
                                            }
                                            else if (string.Compare(external_virtual, "virtual", true) == 0)
                                            {
                                                config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
                                            }
                                            else
                                            {
                                                ImportLog.LogWarning(string.Format(ImportResources.ChildProcessEnvironmentDefaultUnexpectedFormat, sBuildOptionLine));
                                            }
                                        }
                                        else if (sBuildOptionLine.StartsWith("ChildProcessEnvironmentExceptions", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string exceptions = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                            // The split keeps empty entries, so a trailing ';'
                                            // passes an empty string to AddException.
                                            string[] specificExceptions = exceptions.Split(';');
                                            foreach (string exception in specificExceptions)
                                            {
                                                config.VirtualMachine.ChildProcessVirtualization.AddException(exception);
                                            }
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIFilename", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string sMsiFileName = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                            // The MSI path is built under the output folder given
                                            // to DoImport, not under OutDir, and the product name
                                            // is the file name without extension, so App.msi gives
                                            // App.
                                            config.Msi.OutputMsiPath = Path.Combine(sOutputFolder, sMsiFileName);
                                            config.Msi.ProductName = Path.GetFileNameWithoutExtension(sMsiFileName);
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIManufacturer", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            config.Msi.Manufacturer = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIProductVersion", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            config.Msi.ProductVersion = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIDefaultInstallAllUsers", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string sIsolatePerUser = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                            int iIsolatePerUser = 0;
                                            // A non-numeric value leaves IsolatePerUser unchanged,
                                            // and any nonzero number sets it true.
                                            if (int.TryParse(sIsolatePerUser, out iIsolatePerUser))
                                            {
                                                config.Msi.IsolatePerUser = (iIsolatePerUser != 0);
                                            }
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIInstallDirectory", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            config.Msi.ApplicationFolder = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIProductCode", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // The Guid constructor throws on a malformed value.
                                            // Nothing here catches it, so the exception ends the
                                            // import through DoImport's handler; the same holds
                                            // for MSIUpgradeCode below.
                                            config.Msi.ProductCode = new Guid(sBuildOptionLine.Substring(iEqualsSign + 1).Trim());
                                        }
                                        else if (sBuildOptionLine.StartsWith("MSIUpgradeCode", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            config.Msi.UpgradeCode = new Guid(sBuildOptionLine.Substring(iEqualsSign + 1).Trim());
                                        }
                                        else if (sBuildOptionLine.StartsWith("QualityReportingEnabled", StringComparison.OrdinalIgnoreCase))
                                        {
                                            string sQualityReporting = sBuildOptionLine.Substring(iEqualsSign + 1).Trim();
                                            // Any value other than the exact text 0 turns
                                            // diagnostics on, so an empty value enables them.
                                            // Whichever of this line and DisableTracing comes
                                            // later in the section decides the result.
                                            config.Output.DiagnosticMode = (sQualityReporting != "0");
                                        }

                                        // Options that are known but not handled for this conversion step
                                        else if (sBuildOptionLine.StartsWith("MSIArpProductIcon", StringComparison.InvariantCultureIgnoreCase) ||
                                                 sBuildOptionLine.StartsWith("CapturedUsingVersion", StringComparison.InvariantCultureIgnoreCase) ||
                                                 sBuildOptionLine.StartsWith("OriginalSnapshot", StringComparison.InvariantCultureIgnoreCase) ||
                                                 sBuildOptionLine.StartsWith("DestinationSnapshot", StringComparison.InvariantCultureIgnoreCase) ||
                                                 sBuildOptionLine.StartsWith("SuggestedName", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Not handled
                                        }
                                        else
                                        {
                                            // Unknown keys are logged as unsupported and otherwise
                                            // ignored.
                                            ImportLog.LogWarning(string.Format(ImportResources.BuildOptionUnsupportedFormat, sBuildOptionLine));
                                        }
                                    }
                                }
                                break;

                            // Reached by any non-blank, non-comment line that is not one of the
                            // three known headers. A plain line outside a section is warned about,
                            // while a header names a startup entry whose Key=Value lines follow
                            // it.
                            default:
                                // Presume this is a file description
                                if (!sLine.StartsWith("["))
                                {
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                                }
                                else
                                {
                                    int iStartIndexCloseBracket = sLine.IndexOf(']');
                                    // After the '[' check, IndexOf cannot return 0, so this test
                                    // only catches a header with no ']'. Text after the bracket is
                                    // ignored, and [Notepad.exe] gives the identifier Notepad.exe.
                                    if (iStartIndexCloseBracket <= 0)
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                                    }
                                    else
                                    {
                                        // Skip the '[' and ']' to get the identifier
                                        string identifier = sLine.Substring(1, iStartIndexCloseBracket - 1);

                                        string sApplicationTarget = null;
                                        bool fDisabled = false;
                                        bool fIsContainerOnly = false;
                                        string sIconPath = null;
                                        string sCmdArguments = null;
                                        string[] shortcuts = null;
                                        string[] fileTypes = null;

                                        // Collects the Version.* keys with the prefix removed,
                                        // compared without case; a second key that differs only in
                                        // case makes Add throw, which ends the import.
                                        Dictionary<string, string> mapMetadata = new Dictionary<string, string>(new EqualityCompareNoCase());
                                        while (!sr.EndOfStream)
                                        {
                                            string sAttrLine = sr.ReadLine().TrimStart(new char[] { });
                                            status.StartObject(sAttrLine);

                                            if (!String.IsNullOrEmpty(sAttrLine) && false == sAttrLine.StartsWith(";"))
                                            {
                                                // Break back out if we encounter a new section.
                                                if (sAttrLine.StartsWith("["))
                                                {
                                                    sSectionHandoff = sAttrLine;
                                                    break;
                                                }

                                                // Expected following line format. Guard against malformatted lines.
                                                // 
                                                //      Key=Value
                                                int iEqualsSign = sAttrLine.IndexOf('=');
                                                // Unlike [BuildOptions], a leading '=' (an empty
                                                // key) is rejected here as well.
                                                if (iEqualsSign <= 0)
                                                {
                                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sAttrLine));
                                                }
                                                else
                                                {
                                                    // The key is trimmed only at its end, and the value
                                                    // is kept exactly as written, so a Source value
                                                    // keeps any trailing spaces.
                                                    string key = sAttrLine.Substring(0, iEqualsSign).TrimEnd(new char[] { });
                                                    string value = sAttrLine.Substring(iEqualsSign + 1);
                                                    switch (key.ToLower())
                                                    {
                                                        case "shortcut":
                                                            // Ignored
                                                            break;
                                                        case "icon":
                                                            // Relative icon paths are relative to the package file
                                                            sIconPath = value;
                                                            if (!Path.IsPathRooted(sIconPath))
                                                            {
                                                                sIconPath = Path.Combine(Path.GetDirectoryName(sFilePath), sIconPath);
                                                            }
                                                            break;
                                                        case "disabled":
                                                            // A value that is neither true nor false counts as
                                                            // true, so Disabled=1 disables the entry.
                                                            if (!bool.TryParse(value, out fDisabled))
                                                            {
                                                                fDisabled = true;  // Consider present even if value is malformatted
                                                            }
                                                            break;
                                                        case "source":
                                                            // The target location
                                                            sApplicationTarget = value;
                                                            break;
                                                        case "commandline":
                                                            // Env vars as documented in FAQ aren't handled.
                                                            {
                                                                // Escapes are decoded before tokens are replaced,
                                                                // the same order used for Source below, so the
                                                                // target text inside the command line matches the
                                                                // converted Source and can be stripped from it.
                                                                string sCmdLineWithTokens = _ReplaceSpecialCharacters(value);
                                                                sCmdArguments = _ReplacePathTokens(sCmdLineWithTokens, out int[] unusedSubstitutions);
                                                                break;
                                                            }
                                                        case "metadatacontaineronly":
                                                            if (!bool.TryParse(value, out fIsContainerOnly))
                                                            {
                                                                fIsContainerOnly = true;  // Consider present even if value is malformatted
                                                            }
                                                            break;
                                                        // The whole value is token-replaced before being
                                                        // split on ';' with empty entries dropped; each
                                                        // piece later becomes a shortcut folder path.
                                                        case "shortcuts":
                                                            {
                                                                // Doesn't handle envar expansion as documenttation stipulates.
                                                                shortcuts = _ReplacePathTokens(value, out int[] unusedSubstitutions).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                                                break;
                                                            }
                                                        case "filetypes":
                                                            {
                                                                // Doesn't handle envar expansion as documenttation stipulates.
                                                                // Doesn't handle general token expansion.
                                                                string sTypes = value;
                                                                // FileTypes=.txt.log splits on '.' into txt and log,
                                                                // which are later registered as .txt and .log.
                                                                fileTypes = sTypes.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                                                                break;
                                                            }

                                                        default:
                                                            // Version metadata can be arbitrary
                                                            if (key.StartsWith("version.", StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                //      Source=%SystemSystem%\NOTEPAD.EXE
                                                                //      Version.Title=Notepad
                                                                //
                                                                string augmentedProp = key.Substring("version.".Length);// Skip past the "version.", the rest should be the name of a custom property

                                                                mapMetadata.Add(augmentedProp, value);
                                                            }
                                                            else
                                                            {
                                                                // Any other key is logged with the entry name and
                                                                // otherwise ignored.
                                                                ImportLog.LogWarning(string.Format(ImportResources.UnimplementedAppOptionFormat, identifier, key));
                                                            }
                                                            break;
                                                    }
                                                }
                                            }
                                        }

                                        // The command line wins over the source as the key of the startup file
                                        string sCalculatedTargetPath = sCmdArguments;
                                        // The command line, when present, is the duplicate key;
                                        // two entries with the same Source but different command
                                        // lines therefore both become startup files.
                                        if (string.IsNullOrEmpty(sCalculatedTargetPath))
                                        {
                                            sCalculatedTargetPath = sApplicationTarget;
                                        }

                                        // Late out for important criteria states.
                                        if (!string.IsNullOrEmpty(sCalculatedTargetPath) &&
                                                false == string.IsNullOrEmpty(sApplicationTarget) &&
                                                false == fDisabled &&
                                                false == fIsContainerOnly &&
                                                false == nonDuplicatingStartupFilter.Contains(sCalculatedTargetPath))
                                        {
                                            // An entry is accepted only when it has a Source, is
                                            // neither Disabled nor MetadataContainerOnly, and has
                                            // a key not seen before. A rejected entry adds
                                            // nothing, including its shortcuts, file types, icon
                                            // and metadata.
                                            nonDuplicatingStartupFilter.Add(sCalculatedTargetPath, true);

                                            int[] pathInfoTuples;
                                            // Entries without a Source are skipped above, so
                                            // sApplicationTarget is set here.
                                            string sApplicationTargetTokenVariables = _ReplacePathTokens(_ReplaceSpecialCharacters(sApplicationTarget), out pathInfoTuples);
                                            string sCmdArgumentsConverted = string.Empty;
                                            if (!string.IsNullOrEmpty(sCmdArguments))
                                            {
                                                // Strip the (optionally quoted) target path from the command line, leaving the arguments
                                                Regex targetPattern = new Regex(string.Format("\"?{0}\"?", Regex.Escape(sApplicationTargetTokenVariables)), RegexOptions.IgnoreCase);
                                                // For example, with target
                                                // @PROGRAMFILESX86@\App\app.exe and the command line
                                                // "@PROGRAMFILESX86@\App\app.exe" /s, the pattern
                                                // removes the path with its quotes and leaves /s for
                                                // PathReplacer. Regex.Replace removes every
                                                // occurrence, not only the first.
                                                sCmdArgumentsConverted = targetPattern.Replace(sCmdArguments, string.Empty).Trim();
                                                sCmdArgumentsConverted = PathReplacer.ReplacePath(sCmdArgumentsConverted);
                                            }

                                            // The entry is the default startup file only when it
                                            // is the first accepted, because the filter count is 1
                                            // just after the first Add; every entry is created as
                                            // x86.
                                            StartupFile startupFile = new StartupFile(
                                                config,
                                                sApplicationTargetTokenVariables,
                                                Path.GetFileNameWithoutExtension(sApplicationTargetTokenVariables),
                                                sCmdArgumentsConverted, /* The first one will be the default at runtime */
                                                (1 == nonDuplicatingStartupFilter.Count),
                                                TargetArchitecture.x86
                                            );

                                            config.StartupFiles.Add(startupFile);

                                            // Only the first startup file supplies the icon and metadata
                                            if (1 == nonDuplicatingStartupFilter.Count)
                                            {
                                                // The icon path was already made absolute against
                                                // the package folder when it was read, and is parsed
                                                // here by ResourceFromRegistryString.
                                                if (!String.IsNullOrEmpty(sIconPath))
                                                {
                                                    config.IconResource = ResourceIcon.ResourceFromRegistryString(sIconPath);
                                                }

                                                // Apply the first metadata as initial values for important fields...
                                                foreach (string sMetadataKey in mapMetadata.Keys)
                                                {
                                                    // Known names, ignoring case, fill the standard
                                                    // fields, and each pair such as CompanyName and
                                                    // Publisher shares one field, so when both are
                                                    // present whichever is enumerated last wins. All
                                                    // other keys become custom metadata.
                                                    switch (sMetadataKey.ToLower())
                                                    {
                                                        case "comments":
                                                        case "description":
                                                            config.StandardMetadata.Description = mapMetadata[sMetadataKey];
                                                            break;

                                                        case "companyname":
                                                        case "publisher":
                                                            config.StandardMetadata.Publisher = mapMetadata[sMetadataKey];
                                                            break;

                                                        case "productname":
                                                        case "title":
                                                            config.StandardMetadata.Title = mapMetadata[sMetadataKey];
                                                            break;

                                                        case "productversion":
                                                        case "version":
                                                            config.StandardMetadata.Version = mapMetadata[sMetadataKey];
                                                            break;

                                                        case "website":
                                                            config.StandardMetadata.Website = mapMetadata[sMetadataKey];
                                                            break;

                                                        default:
                                                            config.CustomMetadata.Add(new CustomMetadataItem(sMetadataKey, mapMetadata[sMetadataKey]));
                                                            break;
                                                    }
                                                }
                                            }

                                            // "Shortcuts"
                                            if (null != shortcuts)
                                            {
                                                // Process each shortcut that was specified
                                                foreach (string sTargetShortcut in shortcuts)
                                                {
                                                    // Creates any directories to the destination location.
                                                    Shortcut nodeShortcut = config.Layers.DefaultLayer.Shortcuts.GetNodeFromPath(sTargetShortcut, true);
                                                    if (null != nodeShortcut)
                                                    {
                                                        // One shortcut is added per listed folder. It is
                                                        // named after the header identifier without
                                                        // extension, so [Notepad.exe] gives Notepad, and it
                                                        // targets this startup file with the converted
                                                        // arguments.
                                                        Shortcut nodeFile = new Shortcut(config.Layers.DefaultLayer, nodeShortcut);
                                                        nodeFile.Target = startupFile;
                                                        nodeFile.Filename = Path.GetFileNameWithoutExtension(identifier);
                                                        nodeFile.Target = startupFile;
                                                        nodeFile.Arguments = sCmdArgumentsConverted;

                                                        nodeShortcut.Children.Add(nodeFile);
                                                    }
                                                }
                                            }

                                            // "Filetypes"
                                            if (null != fileTypes)
                                            {
                                                // Create file type associations as specified by e.g. "FileTypes=.txt.log"
                                                foreach (string sFileType in fileTypes)
                                                {
                                                    // Extensions are only created here; their ProgIds,
                                                    // MIME types and verbs are filled later by
                                                    // _ResolveFileAssociations from the imported
                                                    // registry.
                                                    Extension extension = new Extension(config.Layers.DefaultLayer);
                                                    extension.Name = ("." + sFileType);
                                                    config.Layers.DefaultLayer.Extensions.Add(extension);
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            // Set the sandbox location.
            if (!String.IsNullOrEmpty(sSandboxPath) || !String.IsNullOrEmpty(sSandboxName))
            {
                // Default sSandboxPath
                if (string.IsNullOrEmpty(sSandboxPath))
                {
                    // SandboxName=Box alone gives
                    // @APPDATALOCAL@\<AppSettings.Publisher>\Sandbox\Box, and SandboxPath=D:\S
                    // alone gives D:\S\@TITLE@\@VERSION@. With neither option, the sandbox
                    // location is left as it was.
                    sSandboxPath = string.Format(@"@APPDATALOCAL@\{0}\Sandbox", AppSettings.Publisher);
                }

                if (string.IsNullOrEmpty(sSandboxName))
                {
                    sSandboxPath = Path.Combine(sSandboxPath, @"@TITLE@\@VERSION@");
                }
                else
                {
                    // Named sandbox below the sandbox path
                    sSandboxPath = Path.Combine(sSandboxPath, sSandboxName);
                }

                // Assign to model
                config.VirtualMachine.SandboxLocation = sSandboxPath;
            }
        }

        /// <summary>
        /// For each extension declared by the package, finds its class key in the imported registry
        /// and records its ProgId and Content Type. When the ProgId key has a shell subkey, it also
        /// builds a ProgId entry with description, icon, URL-protocol flag and verbs. Extensions
        /// without a class key, or whose key has an empty default value, are left as they were
        /// created.
        /// </summary>
        private static void _ResolveFileAssociations(Configuration config, string filesDir)
        {
            foreach (Extension extension in config.Layers.DefaultLayer.Extensions)
            {
                // find its coresponding ProgId in the registry

                // First look in HKCU (gets precendence)
                string sClassesEntry = @"Software\Classes\" + extension.Name;
                // HKCU is checked first, so its class key hides an HKLM one for the same
                // extension.
                VirtualKeyNode classesNode = config.Layers.DefaultLayer.Registry.GetNode(@"@HKCU@\" + sClassesEntry, null, false) as VirtualKeyNode;

                // If not present, try "HKLM"
                if (null == classesNode)
                {
                    classesNode = config.Layers.DefaultLayer.Registry.GetNode(@"@HKLM@\" + sClassesEntry, null, false) as VirtualKeyNode;
                }

                if (null != classesNode)
                {
                    string sTargetRegistryEntry = classesNode.GetDefaultValue();
                    if (!string.IsNullOrEmpty(sTargetRegistryEntry))
                    {
                        extension.ProgId = sTargetRegistryEntry;

                        VirtualValueNode mimeTypeNode = classesNode.GetValue("Content Type", false);
                        if (null != mimeTypeNode)
                        {
                            extension.MimeType = mimeTypeNode.StringValue;
                        }

                        // The ProgId key is looked up under the root of the hive where the
                        // extension key was found, never in the other hive.
                        string sNodeRef = classesNode.GetRootNode().Name + @"\Software\Classes\" + sTargetRegistryEntry;

                        // Find the registry node that describes the ProgID represented by the extension
                        VirtualKeyNode progIdHandlerDefinition = config.Layers.DefaultLayer.Registry.GetNode(sNodeRef, null, false) as VirtualKeyNode;
                        if (null != progIdHandlerDefinition)
                        {
                            // We support the Shell key currently, not the OpenWithList/OpenWithProgids keys.
                            //
                            // Example definition:
                            //  Key: "\Software\Classes\Example.Document\"
                            //
                            //      -[Default] = "Example Document" (description)
                            //      |[DefaultIcon] = "C:\Program Files\Example\example.exe,1" (resource icon)
                            //      |[URL Protocol] (URL protocol registration)
                            //      L[shell]                        
                            //        L[open]
                            //         L[command]
                            //           L[Default] = "C:\Program Files\Example\example.exe" "%1"
                            //
                            VirtualKeyNode shellNode = progIdHandlerDefinition.GetKey("shell", false);
                            // A ProgId key without a shell subkey adds no ProgId entry, although
                            // the extension keeps the ProgId name set above.
                            if (null != shellNode)
                            {
                                // Register the extension as a portion of the new progId associated data
                                ProgId handler = new ProgId(config.Layers.DefaultLayer);
                                handler.Name = sTargetRegistryEntry;

                                // Default (presumedly a friendly name not "open")
                                handler.Description = progIdHandlerDefinition.GetDefaultValue();

                                // URL
                                handler.UrlProtocol = (null != progIdHandlerDefinition.GetValue("URL Protocol", false));

                                config.Layers.DefaultLayer.ProgIds.Add(handler);

                                // Resource Icon
                                VirtualKeyNode defaultIcon = progIdHandlerDefinition.GetKey("DefaultIcon", false);
                                if (null != defaultIcon)
                                {
                                    string sDefaultIconRegValue = defaultIcon.GetDefaultValue();
                                    if (!string.IsNullOrEmpty(sDefaultIconRegValue))
                                    {
                                        handler.ResourceIcon = ResourceIcon.ResourceFromRegistryString(sDefaultIconRegValue);

                                        // A tokenized icon path may not resolve on its own; try it relative to the imported files folder.
                                        if (null == handler.ResourceIcon)
                                        {
                                            // Only values starting with '@' get the second try.
                                            // The tokenized path is joined under filesDir, so
                                            // @PROGRAMFILESX86@\App\a.exe,0 becomes
                                            // <output>\files\@PROGRAMFILESX86@\App\a.exe,0.
                                            if (sDefaultIconRegValue.StartsWith("@"))
                                            {
                                                sDefaultIconRegValue = Path.Combine(filesDir, sDefaultIconRegValue);
                                                handler.ResourceIcon = ResourceIcon.ResourceFromRegistryString(sDefaultIconRegValue);
                                            }
                                        }
                                    }
                                }

                                // Verbs (Shell node)                            
                                string sAppDefaultVerb = shellNode.GetDefaultValue();
                                // Every subkey of shell becomes a verb. The verb whose name equals
                                // the default value of shell is marked default, with a
                                // case-sensitive comparison, and CommandName is read from the verb
                                // key's own default value.
                                foreach (VirtualNode progIdChild in shellNode.GetAllChildren())
                                {
                                    VirtualKeyNode command = progIdChild as VirtualKeyNode;
                                    if (null != command)
                                    {
                                        Verb verb = new Verb(handler.Layer, handler);
                                        verb.Name = progIdChild.Name;

                                        // open, print, etc.
                                        verb.Default = (progIdChild.Name == sAppDefaultVerb);

                                        // Default
                                        verb.CommandName = command.GetDefaultValue();

                                        handler.Verbs.Add(verb);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses one hive file. Each non-indented line names a key as "&lt;isolation&gt;
        /// &lt;path&gt;", and the indented lines after it, up to a blank line, come in pairs of a
        /// Value line and a data line. The key is created with the default isolation and then given
        /// the mode written on its own line.
        /// </summary>
        private static void _ReadRegistry(VirtualRegistry registry, string sFilePath, VirtualNodeIsolation defaultIsolation, Progress status)
        {            
            ImportLog.LogInfo(string.Format(ImportResources.RegistryStartFormat, sFilePath));

            // A missing hive file is expected; the phase is started with zero work, and the method
            // returns without error.
            if (!File.Exists(sFilePath))
            {
                status.StartPhase(
                    sFilePath,
                    // Nothing to read. Just finish up immediately.
                    0
                );

                ImportLog.LogInfo(string.Format(ImportResources.MissingFileFormat, sFilePath));
                return;
            }

            status.StartPhase(
                sFilePath,    
                _GetLineCount(sFilePath)
            );
            
            using (StreamReader sr = new StreamReader(sFilePath))
            {
                while (false == sr.EndOfStream)
                {
                    string sLine = sr.ReadLine();
                    status.StartObject(sLine);

                    if (!String.IsNullOrEmpty(sLine))
                    {
                        // Key lines start with the isolation mode ("isolation_...")
                        if (sLine[0] != 'i' && sLine[0] != 'I')
                        {
                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                            continue;
                        }

                        // Parse the line: "<isolation mode> <key path>"
                        int firstSpaceIndex = sLine.IndexOf(' ');
                        if (firstSpaceIndex == -1)
                        {
                            ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sLine));
                            continue;
                        }

                        // For example, "isolation_full Software\App" splits into isolation_full
                        // and the path. The path is passed by ref to ReplaceRegistryTokens, whose
                        // result only chooses which warning to log if no key comes back.
                        string sIsolationMode = sLine.Substring(0, firstSpaceIndex).Trim();
                        string sRegistryNodeSection = sLine.Substring(firstSpaceIndex + 1);

                        // Expand macros
                        bool bHasHkcuMacro = ImportUtil.ReplaceRegistryTokens(ref sRegistryNodeSection);

                        // A null key still lets the value loop run, so its lines are consumed and
                        // skipped rather than read as new keys.
                        VirtualKeyNode registryNode = registry.GetKey(sRegistryNodeSection, true, defaultIsolation);
                        if (null == registryNode)
                        {
                            if (bHasHkcuMacro)
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.UnknownRegistryNodeFormat, sRegistryNodeSection));
                            }
                            else
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.UnsupportedRegistryNodeFormat, sRegistryNodeSection));
                            }
                        }
                        else
                        {
                            // An unknown mode keeps the hive default. Writecopy is accepted here
                            // for a single key, although the package-level check turns a WriteCopy
                            // registry default into Merge.
                            registryNode.Isolation = _ParseRegistryIsolationMode(sIsolationMode, defaultIsolation);
                        }

                        // Add any following values 
                        for (string sValueLine = _ReadRegistryLine(sr); !string.IsNullOrEmpty(sValueLine.Trim()); sValueLine = _ReadRegistryLine(sr))
                        {
                            // Each line in this loop comes from _ReadRegistryLine, which returns
                            // an empty string at the end of the file, so the loop stops there or
                            // at a blank line. A continue still runs the loop step, which reads
                            // the next line.
                            status.StartObject(sValueLine);

                            // A line that does not begin with two spaces and Value is warned
                            // about, and the following line is then read as a new Value line.
                            if (!sValueLine.StartsWith("  Value", StringComparison.InvariantCultureIgnoreCase))
                            {
                                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sValueLine));
                                continue;
                            }
                            else
                            {
                                // Options:
                                //  "  Value=<param_value_name>" or "  Value~<param_value_name>"
                                int indexOfSeparator = 7;

                                // Index 7 is just past "  Value". The '=' form keeps the name
                                // literally, escapes included, while the '~' form sends it through
                                // token and escape replacement.
                                char cSeparator = sValueLine[indexOfSeparator];
                                if (cSeparator != '=' && cSeparator != '~')
                                {
                                    ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sValueLine));
                                    continue;
                                }

                                string sSubValueName = sValueLine.Substring(indexOfSeparator + 1);

                                // Expand macros
                                int[] nameSubstitutionLocations;
                                if (cSeparator == '~')
                                {
                                    // Decoding may leave trailing null characters, which are
                                    // trimmed, so Value~Name#00 gives the name Name; the
                                    // substitution positions are passed to GetValue with it.
                                    sSubValueName = _ReplaceAllTokens(sSubValueName, out nameSubstitutionLocations).TrimEnd(new char[] { '\0' });
                                }
                                else
                                {
                                    nameSubstitutionLocations = new int[] { };
                                }

                                // With no key there is nowhere to store the value, but its data
                                // line must still be read so that the next step starts on a Value
                                // line.
                                if (null == registryNode)
                                {
                                    // Consume and ignore the associated value line -- no place to apply it.
                                    status.StartObject(
                                        _ReadRegistryLine(sr)
                                    );
                                    continue;
                                }

                                // Create new value
                                VirtualValueNode valueNode = registryNode.GetValue(sSubValueName, true, nameSubstitutionLocations);

                                // The data line directly follows each Value line, and its type
                                // prefix, again after two spaces, selects the parser below.
                                string sValueData = _ReadRegistryLine(sr);
                                status.StartObject(sValueData);

                                int[] formatStream;
                                if (sValueData.StartsWith("  REG_SZ", StringComparison.InvariantCultureIgnoreCase) ||
                                    sValueData.StartsWith("  REG_EXPAND_SZ", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The separator sits right after the type name: at index 8
                                    // after "  REG_SZ" and at 15 after "  REG_EXPAND_SZ". A '~'
                                    // separator replaces tokens and escapes and records
                                    // substitution positions, while '=' leaves the positions
                                    // empty.
                                    int indexOfDataType = sValueData.StartsWith("  REG_SZ", StringComparison.InvariantCultureIgnoreCase) ? 8 : 15;

                                    char cDataSeparator = sValueData[indexOfDataType];
                                    if (cDataSeparator != '=' && cDataSeparator != '~')
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sValueData));
                                        continue;
                                    }
                                    string sRegistryValueData = sValueData.Substring(indexOfDataType + 1);

                                    if (cDataSeparator == '~')
                                    {
                                        sRegistryValueData = _ReplaceAllTokens(sRegistryValueData, out formatStream);
                                    }
                                    else
                                    {
                                        formatStream = new int[] { };
                                    }

                                    // Unescape the remaining special characters.
                                    sRegistryValueData = _ReplaceSpecialCharacters(sRegistryValueData);

                                    // Remove null termination
                                    int iRemoveNullTermination = sRegistryValueData.LastIndexOf('\0');
                                    // Everything from the last null character onward is cut, so
                                    // REG_SZ=abc#00 decodes to abc followed by a null and is
                                    // stored as abc.
                                    if (iRemoveNullTermination >= 0)
                                    {
                                        sRegistryValueData = sRegistryValueData.Substring(0, iRemoveNullTermination);
                                    }

                                    if (sValueData.StartsWith("  REG_EXPAND_SZ", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // REG_EXPAND_SZ data goes to ExpandStringValue and REG_SZ
                                        // data to StringValue; both keep the same substitution
                                        // positions.
                                        valueNode.ExpandStringValue = sRegistryValueData;
                                    }
                                    else
                                    {
                                        valueNode.StringValue = sRegistryValueData;
                                    }
                                    valueNode.PathInformationTuples = formatStream;
                                }
                                else if (sValueData.StartsWith("  REG_MULTI_SZ", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Index 14 is just past "  REG_MULTI_SZ".
                                    int indexOfDataType = 14;
                                    char cDataSeparator = sValueData[indexOfDataType];
                                    if (cDataSeparator != '=' && cDataSeparator != '~')
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sValueData));
                                        continue;
                                    }
                                    string sMultiStringRegistryValueData = sValueData.Substring(indexOfDataType + 1);

                                    string[] values;
                                    bool unicode = cDataSeparator == '~';
                                    if (unicode)
                                    {
                                        // For example, one#00two#00#00 in the '=' form splits into
                                        // one and two, with the empty pieces from the double
                                        // terminator dropped; the '~' form splits the same way on
                                        // #2300.
                                        values = sMultiStringRegistryValueData.Split(new string[] { "#2300" }, StringSplitOptions.RemoveEmptyEntries);
                                    }
                                    else
                                    {
                                        values = sMultiStringRegistryValueData.Split(new string[] { "#00" }, StringSplitOptions.RemoveEmptyEntries);
                                    }

                                    List<string> valuesstringList = new List<string>();
                                    List<int[]> indexlist = new List<int[]>(values.Length);

                                    foreach (string val in values)
                                    {
                                        int[] indexes;
                                        // Same as the REG_SZ implementation: 
                                        string value = val;

                                        // Each string gets its own substitution positions, stored
                                        // at the same index in the parallel array.
                                        if (unicode)
                                        {
                                            value = _ReplaceAllTokens(value, out indexes);
                                        }
                                        else
                                        {
                                            indexes = new int[] { };
                                        }

                                        value = _ReplaceSpecialCharacters(value);

                                        valuesstringList.Add(value);
                                        indexlist.Add(indexes);
                                    }

                                    valueNode.StringArrayValue = valuesstringList.ToArray();
                                    valueNode.PathInformationTuplesArray = indexlist.ToArray();
                                }
                                else if (sValueData.StartsWith("  REG_DWORD=", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Hex bytes in little endian order
                                    StringBuilder sb = new StringBuilder(8);
                                    // Skips the prefix and one more character, then takes two hex
                                    // digits every three characters and prepends each pair, so the
                                    // first byte ends up lowest. For example "
                                    // REG_DWORD=#01#02#00#00" builds 00000201, which is 513.
                                    for (int i = 13; i < sValueData.Length; i += 3)
                                    {
                                        sb.Insert(0, sValueData.Substring(i, 2));
                                    }

                                    uint nValue;
                                    // Text that does not parse as hex, such as the empty string
                                    // from a line with no bytes or more than four bytes, stores 0
                                    // and logs a warning.
                                    if (!uint.TryParse(sb.ToString(), NumberStyles.HexNumber, null, out nValue))
                                    {
                                        nValue = 0;
                                        ImportLog.LogWarning(string.Format(ImportResources.DwordUnexpectedFormat, sValueData));
                                    }

                                    valueNode.UInt32Value = nValue;
                                }
                                else
                                {
                                    if (sValueData.StartsWith("  REG_QWORD=", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Same as DWORD:
                                        StringBuilder sb = new StringBuilder();
                                        // Uses the same layout as REG_DWORD but parses 64 bits, so
                                        // more than eight bytes fails to parse and stores 0.
                                        for (int i = 13; i < sValueData.Length; i += 3)
                                        {
                                            sb.Insert(0, sValueData.Substring(i, 2));
                                        }

                                        ulong nValue;
                                        if (!ulong.TryParse(sb.ToString(), NumberStyles.HexNumber, null, out nValue))
                                        {
                                            nValue = 0;
                                            ImportLog.LogWarning(string.Format(ImportResources.QwordUnexpectedFormat, sValueData));
                                        }

                                        valueNode.UInt64Value = nValue;
                                    }
                                    else if (sValueData.StartsWith("  REG_BINARY=", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Process remainder as a sequence of hex encoded byte pairs
                                        try
                                        {
                                            List<byte> byteData = new List<byte>();
                                            // Bytes are kept in file order, unlike DWORD and
                                            // QWORD, starting one character past "  REG_BINARY=",
                                            // so "  REG_BINARY=#0A#FF" gives 0x0A then 0xFF. Any
                                            // bad pair throws inside the try, and the value
                                            // becomes an empty array instead of partial data.
                                            for (int i = 14, iMax = sValueData.Length; i < iMax; i += 3)
                                            {
                                                byteData.Add(byte.Parse(sValueData.Substring(i, 2), NumberStyles.HexNumber));
                                            }
                                            valueNode.BlobValue = byteData.ToArray();
                                        }
                                        catch (Exception)
                                        {
                                            ImportLog.LogWarning(string.Format(ImportResources.BinaryUnexpectedFormat, sValueData));
                                            valueNode.BlobValue = new byte[] { };
                                        }
                                    }
                                    // Datatypes that aren't supported are dropped
                                    else if (sValueData.StartsWith("  REG_DWORD_BIG_ENDIAN", StringComparison.InvariantCultureIgnoreCase) ||
                                            sValueData.StartsWith("  REG_LINK", StringComparison.InvariantCultureIgnoreCase) ||
                                            sValueData.StartsWith("  REG_RESOURCE_LIST", StringComparison.InvariantCultureIgnoreCase) ||
                                            sValueData.StartsWith("  REG_FULL_RESOURCE_DESCRIPTOR", StringComparison.InvariantCultureIgnoreCase) ||
                                            sValueData.StartsWith("  REG_RESOURCE_REQUIREMENTS_LIST", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // GetValue has already created the value node, so for
                                        // these types the value stays in the key without data.
                                        ImportLog.LogWarning(string.Format(ImportResources.TypeUnsupportedFormat, sValueData));
                                    }
                                    else
                                    {
                                        ImportLog.LogWarning(string.Format(ImportResources.UnexpectedFormat, sValueLine));
                                    }
                                }

                                // Ends the value loop at the end of the file without another call
                                // to _ReadRegistryLine.
                                if (sr.EndOfStream)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strips a leading isolation_ (ten characters, any case), then maps full, merged and
        /// writecopy like the folder parser, so ISOLATION_Merged gives Merge. An unknown word logs
        /// a warning with the stripped text and returns the default.
        /// </summary>
        private static VirtualNodeIsolation _ParseRegistryIsolationMode(string sIsolationMode, VirtualNodeIsolation defaultIsolation)
        {
            // Remove leading "isolation_" characters.
            if (sIsolationMode.StartsWith("isolation_", StringComparison.InvariantCultureIgnoreCase))
            {
                sIsolationMode = sIsolationMode.Substring(10);
            }

            switch (sIsolationMode.ToLower().Trim())
            {
                case "full": return VirtualNodeIsolation.Full;
                case "merged": return VirtualNodeIsolation.Merge;
                case "writecopy": return VirtualNodeIsolation.WriteCopy;
            }

            ImportLog.LogWarning(string.Format(ImportResources.IsolationModeParseFormat, sIsolationMode, defaultIsolation.ToString()));
            return defaultIsolation;
        }

        /// <summary>
        /// Reads one logical line for the hive parser and returns non-indented lines whole. An
        /// indented line is read up to its first '=' or '~', and the prefix before that character
        /// decides where the line ends: at the line break, or at a terminator sequence found by
        /// _ReadToEndBlock, whichever comes first. The result includes the prefix and the
        /// separator.
        /// </summary>
        private static string _ReadRegistryLine(StreamReader sr)
        {
            // Blank result at the end of the file
            if (sr.EndOfStream)
            {
                // Returning an empty string instead of null lets callers call Trim and StartsWith
                // directly, and it ends the value loop.
                return string.Empty;
            }

            // Lines that are not indented are read as a whole.
            if ((char)sr.Peek() != ' ')
            {
                // Peek is only cast to char after the end-of-stream check, so its -1 result is not
                // seen here.
                return sr.ReadLine();
            }

            StringBuilder sbldr = new StringBuilder();
            string sValueData = string.Empty;
            char ch = '\0';

            while (!sr.EndOfStream)
            {
                ch = (char)sr.Read();
                if (ch == '=' || ch == '~')
                {
                    sValueData = sbldr.ToString();
                    sbldr.Append(ch);
                    break;
                }

                sbldr.Append(ch);
            }

            // Abort line parsing if this file is truncated unexpectedly.
            if (sr.EndOfStream)
            {
                // Reached when no '=' or '~' appears before the end of the file, or when the
                // separator is the file's last character; the partial text is returned after a
                // warning.
                ImportLog.LogWarning(string.Format(ImportResources.UnexpectedEndOfFileFormat, sbldr.ToString()));
                return sbldr.ToString();
            }

            // Value is compared without case, but the type names are compared exactly, so a
            // lowercase reg_sz line ends at its line break instead of at its terminator.
            if (String.Compare(sValueData, "  Value", true) == 0)
            {
                // Terminates at line end not by encoding.
                if (ch == '=')
                {
                    sbldr.Append(sr.ReadLine());
                }
                else
                {
                    // Stops after the first #00, and anything after it on that line is discarded.
                    _ReadToEndBlock(sr, sbldr, "#00");
                }
            }
            else if (sValueData == "  REG_SZ" ||
                     sValueData == "  REG_EXPAND_SZ")
            {
                if (ch == '=')
                {
                    _ReadToEndBlock(sr, sbldr, "#00");
                }
                else
                {
                    _ReadToEndBlock(sr, sbldr, "#2300");
                }
            }
            else if (sValueData == "  REG_MULTI_SZ")
            {
                if (ch == '=')
                {
                    _ReadToEndBlock(sr, sbldr, "#00#00");
                }
                else
                {
                    _ReadToEndBlock(sr, sbldr, "#2300#2300");
                }
            }
            else
            {
                // All other types terminate at the line end.
                sbldr.Append(sr.ReadLine());
            }

            return sbldr.ToString();
        }

        /// <summary>
        /// Reads characters into the builder until the terminating block is found (the rest of that
        /// line is discarded) or a line break is reached.
        /// </summary>
        private static bool _ReadToEndBlock(StreamReader sr, StringBuilder sb, string sBlock)
        {
            // Returns true only when the block was found. The block itself is kept in the builder,
            // while line-break characters are not. With block #00 and input ab#00xy plus a
            // newline, the builder gets ab#00 and the rest of the line is discarded. The index is
            // advanced before each character is compared, so -1 means nothing has matched yet.
            int indexInBlock = -1;


            while (false == sr.EndOfStream)
            {
                indexInBlock++;

                char c = (char)sr.Read();

                // A line break ends the search without a match, and one following CR or LF is
                // consumed so that a CRLF pair counts as one break.
                if (c == '\n' || c == '\r')
                {
                    // Consume remaining new line characters
                    c = (char)sr.Peek();
                    if (c == '\n' || c == '\r')
                    {
                        sr.Read();
                    }

                    return false;
                }

                // A mismatching character that equals the block's first character starts a new
                // match. With block #2300 on input #23#2300, the second '#' breaks the first
                // attempt at index 3 and restarts at 0, and then 2300 completes the match.
                sb.Append(c);

                if (c != sBlock[indexInBlock])
                {
                    // Restart matching if the character starts the block.
                    if (c == sBlock[0])
                    {
                        indexInBlock = 0;
                    }
                    else
                    {
                        // Reset if pattern mismatch.
                        indexInBlock = -1;
                    }
                }

                // The whole block was matched
                if (indexInBlock == sBlock.Length - 1)
                {
                    // Discard the rest of the line.
                    sr.ReadLine();
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Builds the escapes #00 through #FE, each mapped to the character with that code. The
        /// loop stops before byte.MaxValue, so #FF is not in the table and stays as text, and the
        /// comparer makes #0a and #0A equivalent.
        /// </summary>
        private static void _LoadSpecialTokens()
        {
            _dictSpecialTokens = new Dictionary<string, char>(new EqualityCompareNoCase());

            for (byte nNumber = 0; nNumber < byte.MaxValue; nNumber++)
            {
                _dictSpecialTokens.Add(
                    string.Format("#{0:X2}", nNumber),
                    (char)nNumber
                );
            }
        }

        /// <summary>
        /// Scans with a three-character window. A window that is a known escape adds its character
        /// and jumps past it; otherwise one character is copied. For example a#20b gives a, then a
        /// space from #20, then the leftover b appended after the loop, producing "a b".
        /// </summary>
        private static string _ReplaceSpecialCharacters(string sValue)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            for (; i < sValue.Length - 2; i++)
            {
                string subValue = sValue.Substring(i, 3);
                if (_dictSpecialTokens.ContainsKey(subValue))
                {
                    sb.Append(_dictSpecialTokens[subValue]);
                    i += 2;
                }
                else
                {
                    sb.Append(sValue[i]);
                }
            }
            // Copies the last one or two characters the window could not reach; a string shorter
            // than three characters passes through unchanged, and an empty one gives an empty
            // result.
            if (i < sValue.Length)
            {
                sb.Append(sValue.Substring(i));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys leave out the closing '%' because the character after the key selects the form: '%'
        /// for a plain token, or '~' for one followed by four hex digits.
        /// </summary>
        private static void _LoadPathTokens()
        {
            // Since thinstall path variable expansion is case insensitive need to compare no case here.
            _dictPathTokens = new Dictionary<string, string>(new EqualityCompareNoCase());

            // Used in the case where thinstall supports a path token such as %SendTo%
            // but it is not fully supported in the virtual file system.
            _folderMacroWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // %SystemSystem% becomes @SYSWOW64@ and %SystemSystem(x64)% becomes @SYSTEM@; the
            // shorter key never takes the longer token, because the character after it there is
            // '(' rather than '%' or '~'.
            _dictPathTokens["%SystemSystem"] = "@SYSWOW64@";
            _dictPathTokens["%SystemSystem(x64)"] = "@SYSTEM@";
            _dictPathTokens["%ProgramFilesDir"] = "@PROGRAMFILESX86@";
            _dictPathTokens["%ProgramFilesDir(x64)"] = "@PROGRAMFILES@";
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
            // Some tokens map to a subfolder of another location rather than to a token of their
            // own, so %Fonts% becomes @WINDIR@\Fonts.
            _dictPathTokens["%Fonts"] = "@WINDIR@\\Fonts";
            _dictPathTokens["%Resources"] = "@WINDIR@\\Resources";
            _dictPathTokens["%drive_c"] = "@SYSDRIVE@";

            // Directories without a matching token; mapped to their usual location and warned about
            _dictPathTokens["%SendTo"] = @"@APPDATA@\Microsoft\Windows\SendTo";
            _folderMacroWarnings.Add("%SendTo");
            _dictPathTokens["%Recent"] = @"@APPDATA@\Microsoft\Windows\Recent";
            _folderMacroWarnings.Add("%Recent");
            _dictPathTokens["%NetHood"] = @"@APPDATA@\Microsoft\Windows\Network Shortcuts";
            _folderMacroWarnings.Add("%NetHood");
            _dictPathTokens["%My Videos"] = @"@PROFILE@\Videos";
            _folderMacroWarnings.Add("%My Videos");
            _dictPathTokens["%AdminTools"] = @"@APPDATA@\Microsoft\Windows\Start Menu\Programs\Administrative Tools";
            _folderMacroWarnings.Add("%AdminTools");
            _dictPathTokens["%CDBurn Area"] = @"@APPDATALOCAL@\Microsoft\Windows\Burn";
            _folderMacroWarnings.Add("%CDBurn Area");
            _dictPathTokens["%Common AdminTools"] = @"@APPDATACOMMON@\Microsoft\Windows\Start Menu\Programs\Administrative Tools";
            _folderMacroWarnings.Add("%Common AdminTools");
            _dictPathTokens["%Cookies"] = @"@APPDATA@\Microsoft\Windows\Cookies";
            _folderMacroWarnings.Add("%Cookies");
            _dictPathTokens["%History"] = @"@APPDATALOCAL@\Microsoft\Windows\History";
            _folderMacroWarnings.Add("%History");
            _dictPathTokens["%Internet Cache"] = @"@APPDATALOCAL@\Microsoft\Windows\Temporary Internet Files";
            _folderMacroWarnings.Add("%Internet Cache");
            _dictPathTokens["%PrintHood"] = @"@APPDATA@\Microsoft\Windows\Printer Shortcuts";
            _folderMacroWarnings.Add("%PrintHood");
            _dictPathTokens["%TEMP"] = @"@APPDATALOCAL@\Temp";
            _folderMacroWarnings.Add("%TEMP");

            // Also register every token with a '?' after the leading '%'.
            foreach (string key in new List<string>(_dictPathTokens.Keys))
            {
                // For example, %SendTo gains %?SendTo with the same mapping, and because %SendTo
                // is in the warning set, %?SendTo is added to it too. The keys are copied to a
                // list first, since a dictionary cannot be added to while it is being enumerated.
                string sAlternateExpandedKeyValue = key;

                sAlternateExpandedKeyValue = sAlternateExpandedKeyValue.Insert(1, "?");

                _dictPathTokens.Add(sAlternateExpandedKeyValue, _dictPathTokens[key]);
                if (_folderMacroWarnings.Contains(key))
                {
                    _folderMacroWarnings.Add(sAlternateExpandedKeyValue);
                }
            }
        }

        /// <summary>
        /// Path tokens are replaced first and escapes decoded second, so the recorded substitution
        /// positions are measured in the text before escape decoding.
        /// </summary>
        private static string _ReplaceAllTokens(string sValue, out int[] aPathInfoTuples)
        {
            return _ReplaceSpecialCharacters(_ReplacePathTokens(sValue, out aPathInfoTuples));
        }

        /// <summary>
        /// For each key, repeatedly finds its first occurrence, ignoring case, and rewrites it
        /// until a pass changes nothing. Only the '~' form records a substitution; the plain '%'
        /// form is replaced without a record.
        /// </summary>
        private static string _ReplacePathTokens(string sValue, out int[] aPathInfoTuples)
        {
            List<int> aPathInfo = new List<int>();
            foreach (string key in _dictPathTokens.Keys)
            {
                // Replace every instance of this token
                bool bIsSpecialCaseEnvvar = false;
                string sLastVariableBytestring;
                // The first occurrence must be followed by '%' or '~' to be replaced. Otherwise
                // the pass leaves the string unchanged, and the loop for this key ends.
                do
                {
                    // Compare to determine if progress has been made against this key
                    sLastVariableBytestring = sValue;

                    // Find match
                    int iStart = sValue.ToLower().IndexOf(key.ToLower());

                    // If match continue
                    if (-1 != iStart)
                    {
                        if (_folderMacroWarnings.Contains(key) &&
                            false == bIsSpecialCaseEnvvar)
                        {
                            // The warning is logged on every pass that finds the key, once per
                            // occurrence replaced, and also for a final match that is not
                            // replaced.
                            ImportLog.LogWarning(string.Format(ImportResources.TokenNotFullySupported, sValue));
                        }

                        // %AppData%\x becomes @APPDATA@\x with nothing recorded.
                        // %ProgramFilesDir~0010\a becomes @PROGRAMFILESX86@\a: the key and the
                        // five characters ~0010 are removed, and the triple 4, start index, 17 is
                        // recorded, 17 being the length of @PROGRAMFILESX86@.
                        if (sValue[iStart + key.Length] == '%')
                        {
                            // Replace key and % sign and continue.
                            sValue = sValue.Substring(0, iStart) + _dictPathTokens[key] + sValue.Substring(iStart + key.Length + 1);
                        }
                        else if (sValue[iStart + key.Length] == '~')
                        {
                            // The token is followed by four hex digits
                            int iStop = int.Parse(sValue.Substring(iStart + key.Length + 1, 4), NumberStyles.HexNumber);

                            // Replace the token and the hex digits
                            sValue = sValue.Substring(0, iStart) + _dictPathTokens[key] + sValue.Substring(iStart + key.Length + 5);

                            // Record the substitution: (4, position, length)
                            aPathInfo.Add(4);
                            
                            aPathInfo.Add(iStart);
                            aPathInfo.Add(_dictPathTokens[key].Length);
                        }
                    }

                    // Repeat while a match succeeded
                } while (sLastVariableBytestring != sValue);
            }

            aPathInfoTuples = aPathInfo.ToArray();
            return sValue;
        }

        /// <summary>
        /// Reads the whole file once only to count its lines for the progress phase, and the parser
        /// then reads the file again from the start.
        /// </summary>
        private static long _GetLineCount(string sTextFilePath)
        {
            long iLineCount = 0;
            using (StreamReader sr = new StreamReader(sTextFilePath))
            {
                while (false == sr.EndOfStream)
                {
                    iLineCount++;
                    sr.ReadLine();
                }
            }
            return iLineCount;
        }
    }
}
