using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using Braretro.Common;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Import.AppV;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Converts an App-V package into xappl configurations in an output folder. The package is
    /// extracted to a ".tmp" folder, read for files, manifest and registry, then saved as a main
    /// and a "_Config" file. Nearby dynamic configuration XML files are converted as well.
    /// </summary>
    public class ImportAppV
    {
        /// <summary>
        /// A null imageName makes the outputs "Import.xappl" and "Import_Config.xappl".
        /// </summary>
        public static bool DoImport(Configuration config, string packagePath, string outputFolder, Progress status)
        {
            return DoImport(config, packagePath, outputFolder, null, status);
        }

        public static bool DoImport(Configuration config, string packagePath, string outputFolder, 
            string imageName, Progress status)
        {
            // Clears earlier entries so summaries and errors of a previous import do not mix into
            // this one.
            ImportLog.Reset();

            // After this, status is used without null checks in every helper.
            Progress.EnsureNonNull(ref status);

            // Used to hold global objects which are reused in multiple pipeline items
            // (i.e. applications and icons). NOTE: Icons use the icon API
            // abstraction and not ICO directly.
            Dictionary<string, Application> appCache = new Dictionary<string, Application>();
            Dictionary<string, ResourceIcon> iconCache = new Dictionary<string, ResourceIcon>();

            try
            {
                // Paths
                string packageFolder = LongFile.GetDirectoryName(packagePath);
                string packageName = LongFile.GetFileName(packagePath);
                // A null or empty imageName gives "Import". Both extension and directory are
                // dropped, so "sub\MyApp.xappl" gives "MyApp", and the outputs become
                // "MyApp.xappl" and "MyApp_Config.xappl".
                string packageOutputName = Path.GetFileNameWithoutExtension(String.IsNullOrEmpty(imageName) ? "Import.xappl" : imageName);
                string packageOutputFile = packageOutputName + ".xappl";
                string extensionOutputFile = packageOutputName + "_Config.xappl";
                string packageOutputPath = Path.Combine(outputFolder, packageOutputFile);
                string extensionsOutputPath = Path.Combine(outputFolder, extensionOutputFile);


                // This is set before _ReadFiles, which copies files below
                // config.GetFilesPathForLayer for the default layer.
                config.SetConfigurationRootDirPath(outputFolder);
                config.OutputLocation = outputFolder;
                ImportUtil.SetImporterMetadata(config);

                // This config is used to hold values that will be exported to the extension XML file.
                // This includes:
                // (1) StartupFiles
                // (2) File Type Overrides
                Configuration extensionsConfig = _CreateConfiguration(outputFolder);      

                // Unload any previously loaded hives for this import job. This
                // step is necessary so that a subsequent import will not encounter
                // errors about a hive key already being loaded.
                RegistryInterop.Unload(true);

                // First, we need to extract the entire AppV archive.
                string destinationPath;
                _ExtractPackage(packagePath, outputFolder, out destinationPath, status);

                // Read the filesystem metadata for the root dir path
                string fsRootDir;
                _ReadFilesystemMetadata(destinationPath, status, out fsRootDir);
                // This must run before _ReadFiles and _ReadPackage. Both resolve folder names and
                // targets through Pathing tokens.
                Pathing.LoadPathTokens(fsRootDir);

                // Filesystem Import: Copy files and remap into our virtual FS structure
                _ReadFiles(config, destinationPath, fsRootDir, VirtualNodeIsolation.Defaulted, status);

                // XML Imports: Use the manifest/metadata to create our applications and registry xpath configs
                _ReadPackage(config, extensionsConfig, destinationPath, appCache, iconCache, status);

                // Read the registry metadata (stored as Registry.dat, a registry hive) as
                // the last step in the import process so that we can set up our application
                // mappings using CSIDL tokens. Technically the packages could be imported in
                // any order.
                string registryDatFile = Path.Combine(destinationPath, "Registry.dat");
                // A missing Registry.dat is only a warning. The import continues, and services are
                // loaded from whatever the virtual registry holds.
                if (LongFile.FileExists(registryDatFile))
                {
                    _ReadRegistry(config.Layers.DefaultLayer.Registry, registryDatFile, 
                        VirtualNodeIsolation.Defaulted, status);
                }
                else
                {
                    ImportLog.LogWarning("Missing registry file '{0}'", registryDatFile);
                }

                // Virtual Services have to be discovered after the registry as that's where they are loaded from.
                status.StartPhase(ImportResources.VirtualServicesProcessing, 0);
                config.Layers.DefaultLayer.Services.LoadFromRegistry();

                // Config Import: Export our XML files to disk
                status.StartPhase(ImportResources.FinalConfigProcessing, 2);
                status.StartObject(ImportResources.ConfigurationSave);
                // The main configuration is written before the extensions file. An exception here
                // skips all later saves and the cleanup.
                config.Save(packageOutputPath);
                ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, packageName,
                    ImportResources.PackageText, packageOutputFile);

                status.StartObject(ImportResources.ConfigurationSave);
                extensionsConfig.Save(extensionsOutputPath);
                ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, packageName,
                        ImportResources.ExtensionPointsText, extensionOutputFile);

                // Dynamic Configurations: Also look for dynamic configurations we can add to the package
                _ImportDynamicConfigurations(packageFolder, outputFolder, appCache, iconCache, status);

                // Cleanup: Remove any files we've used as temporary containers
                status.StartPhase(ImportResources.DeleteTempFiles, 0);
                // Only reached on success. After a failure the ".tmp" folder remains until the
                // next extraction of the same package name removes it.
                if (LongFile.DirectoryExists(destinationPath))
                {
                    LongFile.DeleteDirectory(destinationPath, true, false);
                }

                // This returns true even when reading the manifest, filesystem, filesystem
                // metadata or registry failed. Those helpers log and swallow their own exceptions.
                // Only failures in extraction, saving or the enumeration of dynamic configuration
                // files reach the catch below.
                return true;
            }
            catch (Exception ex)
            {
                // Files already saved before the exception stay in outputFolder.
                ImportLog.LogError(ImportResources.ExceptionFormat, ex.Message);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
                return false;
            }
        }

        private static void _ExtractPackage(string packagePath, string outputFolder, 
            out string destinationPath, Progress status)
        {
            ImportLog.LogInfo(ImportResources.ExtractStartFormat, packagePath);
            status.StartPhase(ImportResources.ExtractStart, 0);

            // Find a folder name we can use
            string packageName = Path.GetFileNameWithoutExtension(packagePath) + ".tmp";
            // For example, "C:\pkgs\App.appv" extracts to "<outputFolder>\App.tmp". Packages with
            // the same file name share this folder.
            destinationPath = Path.Combine(outputFolder, packageName);

            // Delete any and all contents in the directory before we start writing to it
            if (LongFile.DirectoryExists(destinationPath))
            {
                // This removes leftovers from an earlier or failed run, so stale files are not
                // imported with this package.
                LongFile.DeleteDirectory(destinationPath, true, false);
            }

            // Every extracted entry must resolve to a location below this folder
            string destinationRoot = LongFile.GetFullPath(destinationPath);
            // The trailing separator matters for the prefix test below. Without it,
            // "C:\out\App.tmp" would also be a prefix of "C:\out\App.tmpX\a.dll", a sibling
            // folder.
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            // Start reading the package
            using (ZipArchive input = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in input.Entries)
                {
                    using (var inputStream = entry.Open())
                    {
                        // Calculate our full path, ensuring our FS separator is Windows-centric
                        string entryName = entry.FullName.Replace("/", @"\");
                        string fullPath = LongFile.GetFullPath(Path.Combine(destinationPath, entryName));

                        // Guards against entries that escape the extraction folder. GetFullPath
                        // collapses ".." segments, so an entry named "..\..\x.dll" resolves above
                        // destinationRoot and fails the check. Case is ignored because Windows
                        // paths are case-insensitive. The throw abandons the whole extraction, and
                        // DoImport then returns false.
                        if (!fullPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(String.Format(
                                "Package entry '{0}' resolves outside of the extraction folder.", entry.FullName));
                        }

                        // Folder entries have no content, only their folder is made
                        if (entryName.EndsWith(@"\", StringComparison.Ordinal))
                        {
                            LongFile.CreateDirectory(fullPath, true);
                            continue;
                        }

                        // Ensure any directory path exists
                        string dirPath = LongFile.GetDirectoryName(fullPath);

                        if (!LongFile.DirectoryExists(dirPath))
                        {
                            // Needed for archives that list files without separate folder entries.
                            LongFile.CreateDirectory(dirPath);
                        }

                        // FileMode.Create overwrites, so when entry names repeat, the last one
                        // wins.
                        using (var outputStream = LongFile.Open(fullPath, FileMode.Create))
                        {
                            Util.CopyStream(inputStream, outputStream);
                        }
                    }
                }
            }
        }

        private static void _ReadPackage(Configuration config, Configuration extensionsConfig, string filePath, Dictionary<string, Application> appCache, Dictionary<string, ResourceIcon> iconCache, Progress status)
        {
            try
            {
                ImportLog.LogInfo(ImportResources.PackageStartFormat, filePath);
                status.StartPhase(ImportResources.PackageStart, 0);

                // Get the manifest from the package. Note that Windows also supports a *.xml 
                // variant of the XML file.
                XElement doc = XElement.Load(Path.Combine(filePath, "AppxManifest.xml"));

                // We'll be using these namespaces a lot
                XNamespace defaultNS = doc.GetDefaultNamespace();
                // The "appv" prefix must be declared in the manifest. If it is not, sequenceNS is
                // null and building the element names below throws, ending the manifest read.
                XNamespace sequenceNS = doc.GetNamespaceOfPrefix("appv");

                // Get the package level properties
                XElement properties = doc.Element(defaultNS + "Properties");
                if (properties != null)
                {
                    string displayName;
                    // Each TryGet assigns only when the element is found, so a missing element
                    // leaves the previous metadata value as it was.
                    if (XmlUtil.TryGetXElementValue(properties, sequenceNS, "DisplayName", out displayName))
                    {
                        config.StandardMetadata.Title = displayName;
                    }

                    string publisherName;
                    if (XmlUtil.TryGetXElementValue(properties, sequenceNS, "PublisherDisplayName", out publisherName))
                    {
                        config.StandardMetadata.Publisher = publisherName;
                    }

                    string description;
                    if (XmlUtil.TryGetXElementValue(properties, sequenceNS, "Description", out description))
                    {
                        config.StandardMetadata.Description = description;
                    }
                }

                // Attempt to look in the asset intelligence namespace. If we fail to look there, also
                // try the one from the topmost namespace.
                XElement assetIntelligence = doc.Element(sequenceNS + "AssetIntelligence");
                if (assetIntelligence != null)
                {
                    XElement assetProperties = assetIntelligence.Element(sequenceNS + "AssetIntelligenceProperties");

                    if (assetProperties != null)
                    {
                        string productName;
                        // Asset intelligence is read after Properties. Where both define them,
                        // ProductName and Publisher override the display values set above.
                        if (XmlUtil.TryGetXElementValue(assetProperties, sequenceNS, "ProductName", out productName))
                        {
                            config.StandardMetadata.Title = productName;
                        }

                        string productPublisher;
                        if (XmlUtil.TryGetXElementValue(assetProperties, sequenceNS, "Publisher", out productPublisher))
                        {
                            config.StandardMetadata.Publisher = productPublisher;
                        }

                        string productVersion;
                        if (XmlUtil.TryGetXElementValue(assetProperties, sequenceNS, "ProductVersion", out productVersion))
                        {
                            config.StandardMetadata.Version = productVersion;
                        }
                    }
                }

                // Enumerate all of the <Application> elements. Note: This XPath may return zero results.
                XElement applications = doc.Element(sequenceNS + "Applications");
                if (applications != null)
                {
                    foreach (XElement appNode in applications.Elements(sequenceNS + "Application"))
                    {
                        string appId;
                        // The result is ignored. A null appId only means the application is not
                        // cached for dynamic configurations.
                        XmlUtil.TryGetXElementAttribute(appNode, "Id", out appId);

                        string appTarget;
                        XmlUtil.TryGetXElementValue(appNode, sequenceNS, "Target", out appTarget);

                        // Get the title
                        string title = null;
                        XElement visualElements = appNode.Element(sequenceNS + "VisualElements");
                        if (visualElements != null)
                        {
                            XmlUtil.TryGetXElementValue(visualElements, sequenceNS, "Name", out title);
                        }

                        // Note: We are making the assumption that since one AppV package equals 
                        // one executable there won't be any relative path differences. If a path is 
                        // empty we skip adding it because it will produce no effect if added in our 
                        // ending StartupFile collection.
                        if (!String.IsNullOrEmpty(appTarget))
                        {
                            string path = Pathing.ReplacePathTokens(appTarget);
                            var startupFile = new StartupFile(config, path, title, null, false, TargetArchitecture.AnyCpu);
                            config.StartupFiles.Add(startupFile);

                            // Add the same startup file to the extensions configuration.
                            StartupFile extensionsStartupFile = new StartupFile(extensionsConfig, path, title, null, false, TargetArchitecture.AnyCpu);
                            extensionsConfig.StartupFiles.Add(startupFile);

                            // Add the application id as an opaque strong so that the dynamic configuration importer can 
                            // match them up to the source executable using label association. This doesn't work for the 
                            // base configuration which uses path association.
                            // In addition, it wouldn't make much sense to have a dynamic config that has no AppV apps to 
                            // associate it to.
                            if (!String.IsNullOrEmpty(appId))
                            {
                                // Dictionary.Add throws on a repeated Id. That exception is caught
                                // at the end of _ReadPackage, so later applications, the default
                                // startup choice and Extensions are not read for this manifest.
                                appCache.Add(appId, new Application(appId, title, appTarget));
                            }
                        }
                    }

                    // Set the first as default if we only have one item
                    if (config.StartupFiles.Count() == 1)
                    {
                        // Default is set only when exactly one startup file exists; with several,
                        // none is marked here. Count() covers every entry in config.StartupFiles,
                        // not only those added by this loop.
                        config.StartupFiles[0].Default = true;
                    }
                }

                //
                // Extensions: Convert any extensions.
                //
                XElement extensions = doc.Element(sequenceNS + "Extensions");
                if (extensions != null)
                {
                    // Extensions go only to extensionsConfig. Icons added to iconCache here are
                    // reused by the dynamic configuration importers.
                    ConfigurationImporter.ImportExtensions(extensions, extensionsConfig, iconCache);
                }
            }
            catch (Exception ex)
            {
                ImportLog.LogError("An error ocurred while reading the package manifest: {0}", ex.Message);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
            }
        }

        private static void _ReadFilesystemMetadata(string sourcePath, Progress status, out string rootVFSPath)
        {
            rootVFSPath = null;

            try
            {
                // Write
                ImportLog.LogInfo(ImportResources.ImportFilesystemMetadata);
                status.StartPhase(ImportResources.ImportFilesystemMetadata, 0);

                // Open our metadata file
                XElement doc = XElement.Load(Path.Combine(sourcePath, "FilesystemMetadata.xml"));

                // Set up our namespace aliases
                XNamespace defaultNS = doc.GetDefaultNamespace();

                // Get the file system element
                var fsElement = doc.Element(defaultNS + "Filesystem");
                if (fsElement != null)
                {
                    // This Root is the VFS path on disk
                    string virtualRoot = fsElement.Attribute("Root").Value;
                    // rootVFSPath stays null when the Filesystem element is missing or reading
                    // fails. _ReadFiles then skips the Root import with a warning.
                    rootVFSPath = PathReplacer.ReplacePath(virtualRoot);
                }
            }
            catch (Exception ex)
            {
                ImportLog.LogError("An error ocurred while reading the package filesystem metadata: {0}", ex.Message);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
            }
        }

        private static void _ReadFiles(Configuration config, string sourcePath, 
            string rootDestPath, VirtualNodeIsolation defaultIsolation, Progress status)
        {
            try
            {
                // Environment setup
                ImportLog.LogInfo(ImportResources.ImportFilesystem);
                status.StartPhase(ImportResources.ImportFilesystem, 0);
                Layer defaultLayer = config.Layers.DefaultLayer;
                string absoluteDestConfigPath = config.GetFilesPathForLayer(defaultLayer.Name);
                VirtualFilesystem fs = defaultLayer.Filesystem;

                // Non-VFS System drives: Directories which translate directly to environment paths.
                // The possible filesystem structure is defined in the Filesystem.xml file, not the
                // manifest file.
                if (!String.IsNullOrEmpty(rootDestPath))
                {
                    // The VFS folder inside Root is handled in the second pass below.
                    string absoluteSourceRootPath = Path.Combine(sourcePath, "Root");

                    if (LongFile.DirectoryExists(absoluteSourceRootPath))
                    {
                        foreach (string childSourceDir in LongFile.GetDirectories(
                            absoluteSourceRootPath, "*", SearchOption.TopDirectoryOnly))
                        {
                            string relativeSourceDir = LongFile.GetFileName(childSourceDir);

                            // VFS holds the token-mapped system folders and is imported separately
                            // below.
                            if (relativeSourceDir == "VFS")
                                continue;

                            string absoluteSourceRootDir = Path.Combine(absoluteSourceRootPath, relativeSourceDir);
                            // Folder names in the package are percent-escaped. For example,
                            // "Program%20Files" becomes "Program Files".
                            string relativeDestPath = Uri.UnescapeDataString(relativeSourceDir);
                            string absoluteDestDir = Path.Combine(rootDestPath, relativeDestPath);

                            _ReadFilesRecurse(fs, absoluteSourceRootDir, absoluteDestConfigPath, absoluteDestDir, defaultIsolation, status);
                        }
                    }
                }
                else
                {
                    ImportLog.LogWarning("Filesystem metadata did not define a root path. Skipping Root import.");
                }

                // Virtual "system drive" directories: Environment variables we resolve to our
                // own path structure. These are independent directories and won't be resolved
                // against a root path or any engine virtual root as the paths are directly 
                // environment derived.
                string absoluteSourceVFSRootPath = Path.Combine(sourcePath, "Root", "VFS");
                if (LongFile.DirectoryExists(absoluteSourceVFSRootPath))
                {
                    // Check each potential system drive. NOTE: These are alphanumeric folder
                    // names, e.g. ProgramFilesCommon.
                    foreach (string sysVFSDir in LongFile.GetDirectories(absoluteSourceVFSRootPath, "*", SearchOption.TopDirectoryOnly))
                    {
                        string driveName = LongFile.GetFileName(sysVFSDir);

                        string tokenDrivePath;
                        // Only VFS folders whose name is a loaded path token are imported. Any
                        // other folder is skipped without a log entry.
                        if (Pathing.PathTokens.TryGetValue(driveName, out tokenDrivePath))
                        {
                            string absoluteSourceDriveFolder = Path.Combine(absoluteSourceVFSRootPath, driveName);
                            _ReadFilesRecurse(fs, absoluteSourceDriveFolder, absoluteDestConfigPath, tokenDrivePath, defaultIsolation, status);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ImportLog.LogError("An error ocurred while importing the package filesystem: {0}", ex.Message);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
            }
        }

        private static void _ReadFilesRecurse(VirtualFilesystem fs, 
            string absoluteSourcePath, string absoluteDestConfigPath, string absoluteDestPath, 
            VirtualNodeIsolation defaultIsolation, Progress status)
        {
            try
            {
                // Get an empty dir in our virtual filesystem
                VirtualDirNode vDest = fs.GetDir(absoluteDestPath, true, defaultIsolation);

                // Ensure our corresponding NTFS dir exists.
                string absoluteNTFSDir = Path.Combine(absoluteDestConfigPath, vDest.GetFullPath());
                // Mirrors the virtual directory on disk below the layer's files path, so copied
                // files have a matching folder.
                LongFile.CreateDirectory(absoluteNTFSDir);

                // Copy all of the files in this directory
                foreach (string absoluteSourceFile in LongFile.GetFiles(absoluteSourcePath, "*", SearchOption.TopDirectoryOnly))
                {
                    status.StartObject(absoluteSourceFile);

                    string fileName = LongFile.GetFileName(absoluteSourceFile);
                    fileName = Uri.UnescapeDataString(fileName);

                    string absoluteDestFile = Path.Combine(absoluteNTFSDir, fileName);

                    // Names are unescaped before use, so a stored name such as "..%5Cx" becomes
                    // "..\x". The resolved parent of the destination must equal absoluteNTFSDir,
                    // otherwise the file would land elsewhere. Such files are skipped with a
                    // warning. TrimEnd is needed because GetDirectoryName returns no trailing
                    // separator.
                    if (!String.Equals(LongFile.GetDirectoryName(LongFile.GetFullPath(absoluteDestFile)),
                        LongFile.GetFullPath(absoluteNTFSDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    {
                        ImportLog.LogWarning("Skipping file '{0}' with an invalid name.", absoluteSourceFile);
                        continue;
                    }

                    VirtualFileNode fileNode = vDest.GetFile(fileName, true);
                    // This overwrites an existing file, such as one left in the output by an
                    // earlier import.
                    LongFile.CopyFile(absoluteSourceFile, absoluteDestFile, true);
                    // The node points at the copy under the configuration output, not at the
                    // ".tmp" extraction folder. DoImport deletes that folder once the import
                    // succeeds.
                    fileNode.SetSourcePath(absoluteDestFile);
                }

                // Recurse into our subdirectories
                foreach (string sourceChildDir in LongFile.GetDirectories(absoluteSourcePath, "*", SearchOption.TopDirectoryOnly))
                {
                    string dirName = LongFile.GetFileName(sourceChildDir);
                    // Unescaped like file names, so the virtual path uses the real folder name.
                    dirName = Uri.UnescapeDataString(dirName);

                    string destChildDir = Path.Combine(absoluteDestPath, dirName);
                    _ReadFilesRecurse(fs, sourceChildDir, absoluteDestConfigPath, destChildDir, defaultIsolation, status);
                }
            }
            catch (Exception ex)
            {
                // A failure ends only this directory's subtree; siblings handled by the caller
                // still continue.
                ImportLog.LogError("An error ocurred while importing the package filesystem: {0}", ex.Message);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
            }
        }

        private static void _ReadRegistry(VirtualRegistry registry, string registryDatFile, 
            VirtualNodeIsolation isolation, Progress status)
        {
            try
            {
                string registryMessage = String.Format(ImportResources.RegistryStartFormat, registryDatFile);
                ImportLog.LogInfo(registryMessage);
                status.StartPhase(registryMessage, 0);

                // Load the hive
                string unhashedKeyName;
                // The hive is mounted under unhashedKeyName in HKLM, and the four package roots
                // are opened beneath it. OpenSubKey returns null when a root is absent, and that
                // null is passed to Import unchanged.
                RegistryInterop.Load(registryDatFile, out unhashedKeyName);

                // There are four roots we want to extract:
                // HKLM - The system registry (e.g. HKEY_LOCAL_MACHINE)
                // HKU  - The administrator's registry (e.g. HKEY_USERS\.DEFAULT)
                // HKCU - The user registry (e.g. HKEY_USERS\S-1..)
                // HKCUC - The user Classes registry (e.g. inside of Software)
                // Each of these will be imported into our virtual registry.
                // NOTE: We intentionally only load the sub-keys so that our registry key name won't be restricted by 
                // the local machine we are operating on. In other words, it doesn't matter if the system we are running
                // on is named "HKLM" or "FOO", it will match the values in the package file and not the machine we are
                // running on.

                using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(unhashedKeyName + "\\" + RegistryImporter.AppVRegistryRootHKLM))
                {
                    RegistryImporter.Import(registry, subkey, isolation, status);
                }

                using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(unhashedKeyName + "\\" + RegistryImporter.AppVRegistryRootHKU))
                {
                    RegistryImporter.Import(registry, subkey, isolation, status);
                }

                using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(unhashedKeyName + "\\" + RegistryImporter.AppVRegistryRootHKCU))
                {
                    RegistryImporter.Import(registry, subkey, isolation, status);
                }

                using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(unhashedKeyName + "\\" + RegistryImporter.AppVRegistryRootHKCUClasses))
                {
                    RegistryImporter.Import(registry, subkey, isolation, status);
                }

                // If any Import above throws, this is skipped and the hive stays loaded. The
                // Unload(true) call at the start of the next DoImport clears it.
                RegistryInterop.Unload(false);
            }
            catch (Exception ex)
            {
                ImportLog.LogError("An error ocurred while importing the package registry: {0}", ex.Message);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
            }

        }

        private static void _ImportDynamicConfigurations(string packageFolder, string outputFolder, 
            Dictionary<string, Application> appCache, Dictionary<string, ResourceIcon> iconCache, 
            Progress status)
        {
            ImportLog.LogInfo(ImportResources.ImportDynamicConfigurationsFormat, packageFolder);

            // Get all of the *.xml files at the containing folder level.
            IEnumerable<string> xmlFiles = LongFile.GetFiles(packageFolder, "*.xml", SearchOption.TopDirectoryOnly);
            // Only .xml files next to the package are scanned, not those inside the extracted
            // archive.
            status.StartPhase(ImportResources.ImportDynamicConfigurations, xmlFiles.Count());

            // Find all of the .xml files in the folder
            foreach (string xmlFile in xmlFiles)
            {
                // Each file has its own try, so one unreadable .xml does not stop the rest.
                try
                {
                    status.StartObject(xmlFile);

                    // Paths
                    string filename = LongFile.GetFileName(xmlFile);
                    string nameNoExt = Path.GetFileNameWithoutExtension(filename);

                    //
                    // User Configurations
                    // Note: This checks that the .xml file can deserialize as a user configuration.
                    //

                    var userConfig = _CreateConfiguration(outputFolder);
                    // The user and deployment checks run independently on fresh configurations.
                    // One .xml file can therefore yield up to three outputs, e.g. "App.xml" gives
                    // "App.xappl", "App_User.xappl" and "App_Machine.xappl".
                    if (UserConfigurationImporter.Load(xmlFile, userConfig, VirtualNodeIsolation.Defaulted, appCache, iconCache))
                    {
                        string userOutFile = nameNoExt + ".xappl";
                        string userOutPath = Path.Combine(outputFolder, userOutFile);
                        userConfig.Save(userOutPath);
                        ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, filename, ImportResources.UserConfigurationText, userOutFile);
                    }

                    //
                    // Deployment Configurations
                    // Note: This checks that the file can deserialize as a deployment configuration.
                    //

                    var deploymentUserConfig = _CreateConfiguration(outputFolder);
                    var deploymentMachineConfig = _CreateConfiguration(outputFolder);

                    if (DeploymentConfigurationImporter.Load(xmlFile, deploymentUserConfig, deploymentMachineConfig, 
                        VirtualNodeIsolation.Defaulted, appCache, iconCache))
                    {
                        // Arrange our output files
                        string deploymentUserOutFile = nameNoExt + "_User.xappl";
                        string deploymentMachineOutFile = nameNoExt + "_Machine.xappl";
                        string deploymentUserOutPath = Path.Combine(outputFolder, deploymentUserOutFile);
                        string deploymentMachineOutPath = Path.Combine(outputFolder, deploymentMachineOutFile);

                        // Save both files to disk
                        deploymentUserConfig.Save(deploymentUserOutPath);
                        // Deployment user output is logged with the same label as a user
                        // configuration.
                        ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, filename, ImportResources.UserConfigurationText, deploymentUserOutFile);
                        deploymentMachineConfig.Save(deploymentMachineOutPath);
                        ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, filename, ImportResources.MachineConfigurationText, deploymentMachineOutFile);
                    }
                }
                catch (Exception ex)
                {
                    ImportLog.LogError("An error ocurred while importing the dynamic configurations: {0}", ex.Message);
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, Util.GetExceptionDetails(ex));
                }
            }
        }

        /// <summary>
        /// Applies the same root, output location and importer metadata as DoImport gives the main
        /// configuration. This keeps every saved file consistent.
        /// </summary>
        private static Configuration _CreateConfiguration(string outputFolder)
        {
            var config = new Configuration();
            config.SetConfigurationRootDirPath(outputFolder);
            config.OutputLocation = outputFolder;
            ImportUtil.SetImporterMetadata(config);

            return config;
        }
    }
}
