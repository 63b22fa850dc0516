/*
 * Converts an AppV package into xappl configuration files, or reads an already unpacked AppV root
 * from disk into a configuration the caller supplies. For a package, the zip archive is extracted
 * to a temporary folder beside the output. FilesystemMetadata.xml then gives the root path and
 * loads the path tokens, Root and Root\VFS are walked into the default layer's filesystem,
 * AppxManifest.xml supplies metadata, entry points and extensions, and Registry.dat is loaded into
 * the layer registry. The main configuration and a separate extension-point configuration are
 * saved, and each top-level .xml file beside the package is then tried as a user or deployment
 * configuration, using application and icon caches filled from the manifest. Most helpers catch
 * and log their own errors into the static ImportLog, so an import goes on past a failed step.
 */
namespace PelvaZa.Import
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using System.IO.Compression;

    using Microsoft.Win32;

    using Braretro.Common.Utility;
    using PelvaZa.Config;
    using PelvaZa.Core.Images.Icon;
    using PelvaZa.Import.AppV;

    #endregion

    /// <summary>
    /// Holds only static members and keeps no instance state; data shared between steps travels
    /// through parameters and through the static ImportLog and Pathing classes.
    /// </summary>
    public class ImportAppV
    {
        #region Methods

        /// <summary>
        /// Passes a null image name, so the outputs get the default names Import.xappl and
        /// Import_Config.xappl.
        /// </summary>
        public static Boolean DoImport(
            Configuration config,
            string packagePath,
            string outputFolder,
            Progress status)
        {
            return DoImport(config, packagePath, outputFolder, null, status);
        }
        /// <summary>
        /// Returns true once every step has run, even when some steps only logged errors. Returns
        /// false only when an exception reaches the catch at the end, for example from extraction,
        /// a save, or listing the package folder.
        /// </summary>
        public static Boolean DoImport(
            Configuration config,
            string packagePath,
            string outputFolder,
            string imageName,
            Progress status)
        {
            // The log is static and shared, so it is cleared first to hold only this run's
            // entries.
            ImportLog.Reset();
            // status is passed by ref so a null argument can be replaced; every later step calls
            // it without a null check.
            Progress.EnsureNonNull(ref status);

            // Filled by _ReadPackage from the manifest, with applications keyed by their Id, and
            // read by _ImportDynamicConfigurations, so the manifest must be read before the
            // dynamic configurations.
            var appCache = new Dictionary<string, AppV.Application>();
            var iconCache = new Dictionary<string, ResourceIcon>();

            try
            {
                var packageFolder = LongFile.GetDirectoryName(packagePath);
                var packageFileName = LongFile.GetFileName(packagePath);

                // Only the name without extension is kept. A null or empty imageName gives
                // "Import", which yields Import.xappl and Import_Config.xappl; "App.xappl" gives
                // "App"; "My.App" gives "My".
                var imageNameOrDefault = Path.GetFileNameWithoutExtension(String.IsNullOrEmpty(imageName) ? "Import.xappl" : imageName);
                var imageFileName = imageNameOrDefault + ".xappl";
                var imageConfigFileName = imageNameOrDefault  + "_Config.xappl";
                var imagePath = Path.Combine(outputFolder, imageFileName);
                var imageConfigPath = Path.Combine(outputFolder, imageConfigFileName);

                // Set before _ReadFiles, which asks the configuration for the layer files path
                // that extracted files are copied into.
                config.SetConfigurationRootDirPath(outputFolder);
                config.OutputLocation = outputFolder;

                ImportUtil.SetImporterMetadata(config);
                // A second configuration with the same root and importer metadata; it receives
                // only entry points and extension data and is saved on its own as the _Config
                // file.
                var configExtensions = _CreateConfiguration(outputFolder);

                // extract all files from the dat package
                string packageTempFolder;
                // Has no catch of its own: a missing or unreadable archive reaches the catch below
                // and the import returns false.
                _ExtractPackage(packagePath, outputFolder, out packageTempFolder, status);

                // retrieve package vfs root token path
                string rootVfsPath;
                // Must run before _ReadFiles and _ReadPackage, because it loads the path tokens
                // both of them look up. If it fails, rootVfsPath stays null, the Root import is
                // skipped, and only Root\VFS folders with known tokens are read.
                _ReadFilesystemMetadata(packageTempFolder, status, out rootVfsPath);

                // retrieve file system information
                _ReadFiles(config, packageTempFolder, rootVfsPath, VirtualNodeIsolation.Merge, true, status);

                // retrieve information from package manifest
                _ReadPackage(config, configExtensions, packageTempFolder, appCache, iconCache, status);

                // retreive registry environment files
                var registryFilePath = Path.Combine(packageTempFolder, "Registry.dat");
                // A missing Registry.dat only logs a warning; the import goes on without registry
                // data.
                if (LongFile.FileExists(registryFilePath))
                {
                    _ReadRegistry(config.Layers.DefaultLayer.Registry, registryFilePath, VirtualNodeIsolation.Merge, status);
                }
                else
                {
                    ImportLog.LogWarning("Missing registry file '{0}'", registryFilePath);
                }

                status.StartPhase(ImportResources.VirtualServicesProcessing);
                // Follows the registry import, so the default layer's registry is already filled
                // when services are loaded from it.
                config.Layers.DefaultLayer.Services.LoadFromRegistry();

                // save new xappl
                status.StartPhase(ImportResources.FinalConfigProcessing, 2);

                status.StartObject(ImportResources.ConfigurationSave);
                // The main configuration, with filesystem, registry, metadata and entry points, is
                // saved before the extension configuration.
                config.Save(imagePath);

                ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3,
                                     packageFileName, ImportResources.PackageText, imageFileName);

                status.StartObject(ImportResources.ConfigurationSave);
                configExtensions.Save(imageConfigPath);

                ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3,
                                     packageFileName, ImportResources.ExtensionPointsText, imageConfigFileName);

                // Runs after both saves and reuses the application and icon caches that the
                // manifest filled.
                _ImportDynamicConfigurations(packageFolder, outputFolder, appCache, iconCache, status);

                // cleanup
                status.StartPhase(ImportResources.DeleteTempFiles);
                // Each file entry's source path now points at its copy under the layer files path,
                // because copyFilesToDest was true, so the extracted tree is no longer needed.
                if (LongFile.DirectoryExists(packageTempFolder))
                {
                    LongFile.DeleteDirectory(packageTempFolder, true);
                }

                return true;
            }
            catch (Exception e)
            {
                ImportLog.LogError(ImportResources.ExceptionFormat, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads an unpacked AppV root into the given configuration without extracting, copying or
        /// saving anything. File entries keep pointing at the original files, and the caller
        /// decides what to save. The manifest and dynamic configurations are not read, and registry
        /// data comes from the .dat files in root\vreg rather than from Registry.dat.
        /// </summary>
        public static bool DoImportFromFilesystem(Configuration config, string rootLocation, Progress status)
        {
            ImportLog.Reset();
            Progress.EnsureNonNull( ref status );

            ImportLog.LogInfo("Importing AppV root from local filesystem at: {0}", rootLocation);

            try
            {
                // retrieve package vfs root token path
                _ReadFilesystemMetadata(rootLocation, status, out var rootVfsPath);

                // retrieve file system information
                _ReadFiles(config, rootLocation, rootVfsPath, VirtualNodeIsolation.Merge, false, status);

                // retreive registry environment files
                var vregPath = Path.Combine(rootLocation, "root\\vreg");
                if (Directory.Exists(vregPath))
                {
                    // EndsWith here is case-sensitive, so a name ending in ".DAT" is not loaded.
                    // Files are read in the order the directory listing returns them, all into the
                    // same default-layer registry.
                    foreach(var vregFile in Directory.EnumerateFiles(vregPath).Where(f => f.EndsWith(".dat")))
                    {
                        _ReadRegistry(config.Layers.DefaultLayer.Registry, vregFile, VirtualNodeIsolation.Merge, status);
                    }
                }

                return true;
            }
            catch ( Exception e )
            {
                // Errors go to Trace rather than ImportLog, and the method returns false.
                System.Diagnostics.Trace.WriteLine( Util.GetExceptionDetails( e ) );
                return false;
            }
            finally
            {
                // Runs on success and failure alike and writes the whole log collected by the
                // helpers during this run.
                System.Diagnostics.Trace.WriteLine( string.Format("Local filesystem AppV import log: \n{0}", ImportLog.GetFinalLog()));
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Unzips the package into outputFolder\&lt;package name without extension&gt;.tmp and
        /// returns that folder through destinationPath; for example C:\pkgs\Foo.appv gives
        /// C:\out\Foo.tmp. Exceptions are not caught here and propagate to DoImport.
        /// </summary>
        private static void _ExtractPackage(string packagePath,
                                            string outputFolder,
                                            out string destinationPath,
                                            Progress status)
        {
            ImportLog.LogInfo(ImportResources.ExtractStartFormat, packagePath);

            status.StartPhase(ImportResources.ExtractStart);

            var tempDestinationFolder = Path.GetFileNameWithoutExtension(packagePath) + ".tmp";
            destinationPath = Path.Combine(outputFolder, tempDestinationFolder);

            // A folder left from an earlier run is removed first, so stale files cannot mix with
            // this package's content.
            if (LongFile.DirectoryExists(destinationPath))
            {
                LongFile.DeleteDirectory(destinationPath, true);
            }

            var destinationRoot = LongFile.GetFullPath(destinationPath);
            // The trailing separator makes the prefix test below exact. With root C:\out\Foo.tmp\,
            // an entry resolving to C:\out\Foo.tmpx\a fails the test. Without the separator,
            // C:\out\Foo.tmp would match it as a prefix.
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            // The package is read as a plain zip archive; only entry names and contents are used.
            using (var archive = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Every file entry is opened and copied as a file. Entries that only stand
                    // for folders just create that folder. The folder of each target is created
                    // on demand, so entries can arrive in any order.
                    using (var stream = entry.Open())
                    {
                        // get filepath of file/folder inside of dat
                        // swap out the '/' with the native system separator
                        var relativeEntryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

                        // append path to the new destination folder
                        var filePath = LongFile.GetFullPath(Path.Combine(destinationPath, relativeEntryPath));

                        // entries must resolve to a location within the destination folder
                        if (!filePath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, an entry named ../x.txt resolves to C:\out\x.txt, which
                            // is outside C:\out\Foo.tmp\, so it is logged and skipped.
                            ImportLog.LogWarning("Skipping archive entry '{0}' located outside of the extraction folder", entry.FullName);
                            continue;
                        }

                        // folder entries have no content, only their folder is made
                        if (relativeEntryPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            // Zip folder entries have names ending in '/', which the earlier
                            // replace turned into the native separator.
                            if (!LongFile.DirectoryExists(filePath))
                            {
                                LongFile.CreateDirectory(filePath, true);
                            }
                            continue;
                        }

                        var fileDir = LongFile.GetDirectoryName(filePath);

                        // check to see if the dest directory exists, if not, make it
                        if (!LongFile.DirectoryExists(fileDir))
                        {
                            LongFile.CreateDirectory(fileDir, true);
                        }

                        // FileMode.Create overwrites, so when two entries share a name, the later
                        // one wins.
                        using (var destinationStream = LongFile.Open(filePath, FileMode.Create))
                        {
                            // move file from source to destination
                            Util.CopyStream(stream, destinationStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads AppxManifest.xml from the extracted folder. Metadata and entry points go to
        /// config; entry points and extensions go to extensionsConfig. Any exception, including a
        /// missing manifest, is logged and ends this step early, so whatever was set before it
        /// stays.
        /// </summary>
        private static void _ReadPackage(Configuration config,
                                         Configuration extensionsConfig,
                                         string filePath,
                                         Dictionary<string, AppV.Application> appCache,
                                         Dictionary<string, ResourceIcon> iconCache,
                                         Progress status)
        {
            try
            {
                ImportLog.LogInfo(ImportResources.PackageStartFormat, filePath);

                status.StartPhase(ImportResources.PackageStart);

                // Load AppxManifest.xml
                var manifestDoc = XElement.Load(Path.Combine(filePath, "AppxManifest.xml"));

                var defaultNs = manifestDoc.GetDefaultNamespace();
                // The root's Properties element is looked up in the default namespace, while its
                // children and every other section use the namespace bound to the appv prefix.
                var appvNs = manifestDoc.GetNamespaceOfPrefix("appv");

                // Extract properties
                var properties = manifestDoc.Element(defaultNs + "Properties");

                if (properties != null)
                {
                    if (XmlUtil.TryGetXElementValue(properties, appvNs, "DisplayName", out var displayName))
                    {
                        config.StandardMetadata.Title = displayName;
                    }

                    if (XmlUtil.TryGetXElementValue(properties, appvNs, "PublisherDisplayName", out var publisher))
                    {
                        config.StandardMetadata.Publisher = publisher;
                    }

                    if (XmlUtil.TryGetXElementValue(properties, appvNs, "Description", out var description))
                    {
                        config.StandardMetadata.Description = description;
                    }
                }

                // Extract asset intelligence properties
                var assetIntelligence = manifestDoc.Element(appvNs + "AssetIntelligence");

                // Read after Properties, so ProductName and the asset Publisher replace
                // DisplayName and PublisherDisplayName when both are present. For example,
                // DisplayName X and ProductName Y leave Title Y.
                if (assetIntelligence != null)
                {
                    var assetProperties = assetIntelligence.Element(appvNs + "AssetIntelligenceProperties");

                    if (assetProperties != null)
                    {
                        if (XmlUtil.TryGetXElementValue(assetProperties, appvNs, "ProductName", out var productName))
                        {
                            config.StandardMetadata.Title = productName;
                        }

                        if (XmlUtil.TryGetXElementValue(assetProperties, appvNs, "Publisher", out var publisher))
                        {
                            config.StandardMetadata.Publisher = publisher;
                        }

                        if (XmlUtil.TryGetXElementValue(assetProperties, appvNs, "ProductVersion", out var version))
                        {
                            config.StandardMetadata.Version = version;
                        }
                    }
                }

                // Processes and adds all applications entry points to the configuration
                var applications = manifestDoc.Element(appvNs + "Applications");

                if (applications != null)
                {
                    // An application without an Id still gets entry points but is not cached. Its
                    // Target has its path tokens replaced using the tokens loaded by
                    // _ReadFilesystemMetadata.
                    foreach (var application in applications.Elements(appvNs + "Application"))
                    {
                        // Gets the id of the application
                        XmlUtil.TryGetXElementAttribute(application, "Id", out var id);

                        // Gets the target value - path to the executable file
                        XmlUtil.TryGetXElementValue(application, appvNs, "Target", out var target);

                        // Gets the application name - this can be later overriden by extensions
                        string appName = null;

                        var visualElements = application.Element(appvNs + "VisualElements");
                        if (visualElements != null)
                        {
                            XmlUtil.TryGetXElementValue(visualElements, appvNs, "Name", out appName);
                        }

                        // Creates an entry point only if the target is not empty
                        if (!string.IsNullOrEmpty(target))
                        {
                            // Replace prefixed paths tokens in target
                            var targetPath = Pathing.ReplacePathTokens(target);

                            // Creates an entry point for wow64 applications, as there is no way to determine if the application is wow64 othewise
                            var entryPoint = new StartupFile(config, targetPath, appName, null, false, TargetArchitecture.x86);

                            // Every entry point is created as x86 with the name taken from
                            // VisualElements, which may be null.
                            config.StartupFiles.Add(entryPoint);

                            // Creates an entry point with the same settings for the extensions, this is to allow extensions
                            // to be applied to all, the invalid entry points will simply be ignored
                            var extensionPoint = new StartupFile(extensionsConfig, targetPath, appName, null, false, TargetArchitecture.x86);

                            extensionsConfig.StartupFiles.Add(extensionPoint);

                            // Adds the application to cache. The cache is used when processing extensions
                            if (!string.IsNullOrEmpty(id))
                            {
                                // The cache keeps the raw Target, not the token-replaced path. A
                                // repeated Id makes Add throw; the catch below logs it, and the
                                // remaining applications and the extensions are not read.
                                appCache.Add(id, new AppV.Application(id, appName, target));
                            }
                        }
                    }

                    // Counts every startup file in config, not only those added by this loop. With
                    // exactly one, it becomes the default; with two applications, neither is
                    // marked, and extensionsConfig is never marked.
                    if (config.StartupFiles.Count() == 1)
                    {
                        config.StartupFiles[0].Default = true;
                    }
                }

                // Processes extensions
                var extensions = manifestDoc.Element(appvNs + "Extensions");

                if (extensions != null)
                {
                    // The icon cache handed over here is the same dictionary later passed to the
                    // dynamic configuration importers.
                    ConfigurationImporter.ImportExtensions(extensions, extensionsConfig, iconCache);
                }
            }
            catch (Exception e)
            {
                ImportLog
                    .LogError("An error ocurred while reading the package manifest: {0}", e.Message);
            }
        }

        /// <summary>
        /// Sets rootVFSPath from the Root attribute of the Filesystem element, passed through
        /// PathReplacer, and loads the path tokens for it. On any failure the out value stays null.
        /// </summary>
        private static void _ReadFilesystemMetadata(string sourcePath, Progress status, out string rootVFSPath)
        {
            // Assigned before the try, so the out parameter is set even when loading throws.
            rootVFSPath = null;

            try
            {
                ImportLog.LogInfo(ImportResources.ImportFilesystemMetadata);

                status.StartPhase(ImportResources.ImportFilesystemMetadata);

                // Load FilesystemMetadata.xml    
                var metadataDoc = XElement.Load(Path.Combine(sourcePath, "FilesystemMetadata.xml"));
                var defaultNs = metadataDoc.GetDefaultNamespace();

                // retrieve the Filesystem Element
                var filesystem = metadataDoc.Element(defaultNs + "Filesystem");
                // A missing Root attribute makes .Value throw, so the tokens are not loaded.
                // Without a Filesystem element, tokens are loaded with a null root.
                if (filesystem != null)
                {
                    // get the root attribute to correlate the token mapping
                    var rootPath = filesystem.Attribute("Root").Value;
                    rootVFSPath = PathReplacer.ReplacePath(rootPath);
                }

                // Add the path mapping tokens to the filesystom so that we can quickly find the physical location of the files in the 
                // future. 
                Pathing.LoadPathTokens(rootVFSPath);
            }
            catch (Exception e)
            {
                ImportLog
                    .LogError("An error ocurred while reading the package filesystem metadata: {0}", e.Message);
            }
        }

        /// <summary>
        /// Maps Root\&lt;name&gt; folders under rootDestPath and Root\VFS\&lt;token&gt; folders to
        /// their token values, recording every file in the default layer's filesystem. The
        /// copyFilesToDest flag decides whether files are copied into the layer files path or
        /// referenced where they are.
        /// </summary>
        private static void _ReadFiles(Configuration config,
                                      string sourcePath,
                                      string rootDestPath,
                                      VirtualNodeIsolation defaultIsolation,
                                      Boolean copyFilesToDest,
                                      Progress status)
        {
            try
            {
                ImportLog.LogInfo(ImportResources.ImportFilesystem);
                status.StartPhase(ImportResources.ImportFilesystem);

                var layer = config.Layers.DefaultLayer;
                var layerFilesPath = config.GetFilesPathForLayer(layer.Name);
                var fs = layer.Filesystem;

                // Import the root directories from AppV Package
                if (!String.IsNullOrEmpty(rootDestPath))
                {
                    // This pass runs only when the metadata gave a root path; the VFS pass below
                    // runs either way.
                    var vfsRootSource = Path.Combine(sourcePath, "Root");
                    if (LongFile.DirectoryExists(vfsRootSource))
                    {
                        // Loop through the dir of the VFS subfolder to find the mapping roots (e.g. c:\ ProgramFilesx64)
                        var vfsSubPaths = LongFile.GetDirectories(vfsRootSource, "*", SearchOption.TopDirectoryOnly);
                        foreach (var vfsSubPath in vfsSubPaths)
                        {
                            // get the vfs root mapping folder name, i.e. SystemX86, ProgramFilesX64
                            var vfsSubName = LongFile.GetFileName(vfsSubPath);

                            // the VFS folder contains windows folders, those don't apply
                            if (vfsSubName != "VFS")
                            {
                                // construct the actual file path for the contents to import
                                var vfsPathSource = Path.Combine(vfsRootSource, vfsSubName);

                                // The vfsSubName contains the escaped sub directory(e.g. Program%20Files) 
                                // If necessary, unescape the directory to retreive the full directory mapping.
                                var vfsPathUnescaped = Uri.UnescapeDataString(vfsSubName);

                                // For example, a folder named Program%20Files is added as
                                // rootDestPath\Program Files.
                                var vfsPathDest = Path.Combine(rootDestPath, vfsPathUnescaped);

                                // Parse the vfs subdir file
                                _ReadFilesRecurse(fs, vfsPathSource, layerFilesPath, vfsPathDest, defaultIsolation, copyFilesToDest, status);
                            }
                        }
                    }
                }
                else
                {
                    ImportLog.LogWarning("Filesystem metadata did not define a root path. Skipping Root import.");
                }


                // Import the token mapped directories under Root\VFS
                var vfsPath = Path.Combine(sourcePath, "Root", "VFS");
                // The tokens loaded by _ReadFilesystemMetadata decide which of these folders are
                // imported.
                if (LongFile.DirectoryExists(vfsPath))
                {
                    var vfsSubPaths = LongFile.GetDirectories(vfsPath, "*", SearchOption.TopDirectoryOnly);
                    foreach (var vfsSubPath in vfsSubPaths)
                    {
                        // get the vfs root mapping folder name, i.e. SystemX86, ProgramFilesX64
                        var vfsPathSourceSubName = LongFile.GetFileName(vfsSubPath);

                        // only folders that map to a known path token are imported
                        if (Pathing.PathTokens.TryGetValue(vfsPathSourceSubName, out var vfsPathDestTokenValue))
                        {
                            var vfsSubSource = Path.Combine(vfsPath, vfsPathSourceSubName);

                            // A folder whose name has no token entry is skipped without a log
                            // message.
                            _ReadFilesRecurse(fs, vfsSubSource, layerFilesPath, vfsPathDestTokenValue, defaultIsolation, copyFilesToDest, status);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ImportLog
                    .LogError("An error ocurred while importing the package filesystem: {0}", e.Message);
            }
        }

        /// <summary>
        /// Creates or reuses the virtual folder at configPath, records each file in sourcePath, and
        /// recurses into subfolders with unescaped names. The try is per call, so an error in one
        /// folder is logged and the parent carries on with its next sibling.
        /// </summary>
        private static void _ReadFilesRecurse(VirtualFilesystem fs,
                                              string sourcePath,
                                              string layerFilesPath,
                                              string configPath,
                                              VirtualNodeIsolation defaultIsolation,
                                              Boolean copyFilesToDest,
                                              Progress status)
        {
            try
            {
                // The true argument creates missing folders along configPath with the given
                // isolation.
                var dir = fs.GetDir(configPath, true, defaultIsolation);

                // The physical location mirrors the virtual path under the layer files path; the
                // folder is created only when files are copied.
                var physicalDirPath = Path.Combine(layerFilesPath, dir.GetFullPath());
                if (copyFilesToDest)
                {
                    LongFile.CreateDirectory(physicalDirPath, true);
                }

                // get each file and read each
                foreach (var srcFilePath in LongFile.GetFiles(sourcePath, "*", SearchOption.TopDirectoryOnly))
                {
                    status.StartObject(srcFilePath);

                    // Because the AppV files are already URI Escaped, unescape them here as they will be escaped again in later phases.                    
                    var fileName = Uri.UnescapeDataString(LongFile.GetFileName(srcFilePath));
                    // The unescaped name must have physicalDirPath as its parent. For example,
                    // a%5Cb.txt becomes a\b.txt, whose parent is physicalDirPath\a, so the file is
                    // logged and skipped.
                    var destFilePath = Path.Combine(physicalDirPath, fileName);

                    // an unescaped name must still name a file inside this folder
                    if (!String.Equals(LongFile.GetDirectoryName(LongFile.GetFullPath(destFilePath)),
                        LongFile.GetFullPath(physicalDirPath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    {
                        ImportLog.LogWarning("Skipping file '{0}' with an invalid name.", srcFilePath);
                        continue;
                    }

                    var child = dir.GetFile(fileName, true);
                    if (copyFilesToDest)
                    {
                        // Existing copies are overwritten, so importing twice into the same output
                        // reuses the same paths.
                        LongFile.CopyFile(srcFilePath, destFilePath, true);
                    }

                    // set the source path to the phsyical location of the file
                    child.SetSourcePath(copyFilesToDest ? destFilePath : srcFilePath, null);
                }

                // get each subdirectory and parse each directory
                foreach (string srcSubDirPath in LongFile.GetDirectories(sourcePath, "*", SearchOption.TopDirectoryOnly))
                {
                    // Folder names are unescaped like file names, so virtual paths match the names
                    // added above.
                    var srcDirName = Uri.UnescapeDataString(LongFile.GetFileName(srcSubDirPath));
                    var configSubDir = Path.Combine(configPath, srcDirName);

                    _ReadFilesRecurse(fs, srcSubDirPath, layerFilesPath,configSubDir, defaultIsolation, copyFilesToDest, status);
                }
            }
            catch (Exception e)
            {
                ImportLog
                    .LogError("An error ocurred while importing the package filesystem: {0}", e.Message);
            }
        }

        /// <summary>
        /// Loads a registry hive file under a new root name and imports its HKLM, HKU, HKCU and
        /// HKCU classes roots into the virtual registry, in that order, with the given isolation.
        /// </summary>
        private static void _ReadRegistry(VirtualRegistry registry,
                                          string registryDatFile,
                                          VirtualNodeIsolation isolation,
                                          Progress status)
        {
            // A fresh root name for each call lets the several vreg .dat files be loaded one after
            // another.
            String rootName = RegistryImporter.CreateRegistryRootName();

            bool isRegistryLoaded = false;

            try
            {
                var regStartLog = String.Format(ImportResources.RegistryStartFormat, registryDatFile);

                ImportLog.LogInfo(regStartLog);
                status.StartPhase(regStartLog);

                // When loading fails, nothing is imported and the finally block does not unload.
                if (RegistryInterop.Load(rootName, registryDatFile))
                {
                    isRegistryLoaded = true;

                    // The loaded hive is opened below the local machine key under rootName; each
                    // key is closed by its using block before the finally block unloads the hive.
                    using (var hklmRoot = Registry.LocalMachine.OpenSubKey($"{rootName}\\{RegistryImporter.AppVRegistryRootHKLM}"))
                    {
                        RegistryImporter.Import(registry, hklmRoot, isolation, status);
                    }

                    using (var hkuRoot = Registry.LocalMachine.OpenSubKey($"{rootName}\\{RegistryImporter.AppVRegistryRootHKU}"))
                    {
                        RegistryImporter.Import(registry, hkuRoot, isolation, status);
                    }

                    using (var hkcuRoot = Registry.LocalMachine.OpenSubKey($"{rootName}\\{RegistryImporter.AppVRegistryRootHKCU}"))
                    {
                        RegistryImporter.Import(registry, hkcuRoot, isolation, status);
                    }

                    using (var hkcrRoot = Registry.LocalMachine.OpenSubKey($"{rootName}\\{RegistryImporter.AppVRegistryRootHKCUClasses}"))
                    {
                        RegistryImporter.Import(registry, hkcrRoot, isolation, status);
                    }
                }
            }
            catch (Exception e)
            {
                ImportLog
                    .LogError("An error ocurred while importing the package registry: {0}", e.Message);
            }
            finally
            {
                // Unloads only a hive that was loaded, including when an import step threw.
                if (isRegistryLoaded)
                {
                    RegistryInterop.Unload(rootName);
                }
            }
        }

        /// <summary>
        /// Treats each top-level .xml file beside the package as both a possible user configuration
        /// and a possible deployment configuration, and saves whichever loaders report success.
        /// Listing errors are not caught here and reach DoImport.
        /// </summary>
        private static void _ImportDynamicConfigurations(string packageFolder,
                                                         string outputFolder,
                                                         Dictionary<string, AppV.Application> appCache,
                                                         Dictionary<string, ResourceIcon> iconCache,
                                                         Progress status)
        {
            ImportLog.LogInfo(ImportResources.ImportDynamicConfigurationsFormat, packageFolder);

            // Only the package's own folder is searched, not its subfolders.
            var appvConfs = LongFile.GetFiles(packageFolder, "*.xml", SearchOption.TopDirectoryOnly);

            status.StartPhase(ImportResources.ImportDynamicConfigurations, appvConfs.Count());

            foreach (var appvConf in appvConfs)
            {
                try
                {
                    // start each import in its own try/catch, if one image fails just log an error and continue
                    status.StartObject(appvConf);

                    var inputName = LongFile.GetFileName(appvConf);
                    var imageName = Path.GetFileNameWithoutExtension(inputName);

                    // Creates a user configuration
                    var configUser = _CreateConfiguration(outputFolder);

                    // Each importer gets a fresh configuration from _CreateConfiguration, so one
                    // file's data never mixes with another's or with the main configuration.
                    if (UserConfigurationImporter.Load(appvConf, configUser, VirtualNodeIsolation.Merge, appCache, iconCache))
                    {
                        var configName = imageName + ".xappl";

                        var configPath = Path.Combine(outputFolder, configName);
                        configUser.Save(configPath);

                        ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, inputName, ImportResources.UserConfigurationText, configName);
                    }

                    // Creates a user and machine configuration
                    var configDeploymentUser = _CreateConfiguration(outputFolder);
                    var configDeploymentMachine = _CreateConfiguration(outputFolder);

                    // The same file is also tried as a deployment configuration, which fills a
                    // user and a machine configuration together.
                    if (DeploymentConfigurationImporter.Load(appvConf, configDeploymentUser, configDeploymentMachine, VirtualNodeIsolation.Merge, appCache, iconCache))
                    {
                        // For example, Foo_DeploymentConfig.xml gives
                        // Foo_DeploymentConfig_User.xappl and Foo_DeploymentConfig_Machine.xappl
                        // in outputFolder.
                        var configUserName = imageName + "_User.xappl";
                        var configMachineName = imageName + "_Machine.xappl";

                        var configUserPath = Path.Combine(outputFolder, configUserName);
                        var configMachinePath = Path.Combine(outputFolder, configMachineName);

                        configDeploymentUser.Save(configUserPath);

                        ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, inputName, ImportResources.UserConfigurationText, configUserName);

                        configDeploymentMachine.Save(configMachinePath);

                        ImportLog.LogSummary(ImportResources.ImportAppVToXapplFormat3, inputName, ImportResources.MachineConfigurationText, configMachineName);
                    }

                }
                catch (Exception e)
                {
                    ImportLog.LogError("An error ocurred while importing the dynamic configurations: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Builds an empty configuration rooted at outputFolder, with the same root, output
        /// location and importer metadata that DoImport gives the main configuration.
        /// </summary>
        private static Configuration _CreateConfiguration(String outputFolder)
        {
            var config = new Configuration();

            config.SetConfigurationRootDirPath(outputFolder);
            config.OutputLocation = outputFolder;

            ImportUtil.SetImporterMetadata(config);

            return config;
        }

        #endregion
    }
}
