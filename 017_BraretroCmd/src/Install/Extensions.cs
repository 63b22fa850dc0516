/*
 * Registers a container's file associations and native shell extensions with Windows, and removes
 * them again. The Register overloads gather entries from downloaded images, with their
 * dependencies flattened. They create an installation directory and a launcher wrapper exe that
 * carries the app's icon and name. They then write extension, ProgID and verb keys under
 * Software\Classes in the current-user or local-machine hive, and copy the extension files out of
 * the image layers. The extensions.json and native-extensions.json files in the installation
 * directory record what was registered, so Unregister can delete those keys, restore default verbs
 * and remove the directory. PrepareNativeExtensionSvm separately packs extension DLLs into a new
 * component image. A test hook can redirect every registry write to a supplied key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Cmd.WindowsApi;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using PelvaZa.Core.Images.Version;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Braretro.Sync;
using PelvaZa;
using PelvaZa.Build;

namespace Braretro.Cmd.Install
{
    /// <summary>
    /// Stateless apart from the test registry hook; every method works from its arguments, the
    /// installation directory and the registry.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// This name is used twice: for the metadata file in the installation directory, and for
        /// the copy placed in the braretro folder of a packaged image.
        /// </summary>
        public const string ShellExtMetaFileName = "native-extensions.json";
        /// <summary>
        /// Extensions read from image layers that are never turned into associations. The set
        /// ignores case, so ".EXE" is skipped as well as ".exe".
        /// </summary>
        static readonly HashSet<string> c_IgnoredExtensions = new HashSet<string>(new[] { "*", ".msi", ".exe", ".bin", ".dll", ".compositefont", ".application", ".appref-ms" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An entry whose ProgID is in this set is skipped entirely during registration, including
        /// the key for its file extension.
        /// </summary>
        static readonly HashSet<string> c_ProgIdsToIgnore = new HashSet<string>(new[] { "*", "exefile", "dllfile", "AllFileSystemObjects", "Directory", "Folder", "Drive", "Network", "NetShare", "NetServer", "Printers", "AudioCD", "DVD" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Value names in a ProgID's Shell key are this prefix plus the registration id, for
        /// example "defaultBackup.MyApp". Each holds the default verb that registration chose.
        /// </summary>
        const string DefaultVerbBackupPrefix = "defaultBackup.";
        /// <summary>
        /// Event id handed to SHChangeNotify to tell the shell that file associations changed.
        /// </summary>
        const uint SHCNE_ASSOCCHANGED = 0x08000000;

        /// <summary>
        /// Container path: always per-user and never offline. Unlike the other overload, it does
        /// not unregister an earlier registration first. When neither requested kind yields
        /// anything, it returns an empty UndoAction before any directory is created.
        /// </summary>
        public static UndoAction Register(ContainerMeta container, IEnumerable<DownloadedImages> images, IconStorage icons, LineOutput output, bool includeShellExtensions, bool includeFileAssociations)
        {
            var registrationEntries = Enumerable.Empty<ShellRegistrationEntry>();
            var nativeExts = Enumerable.Empty<NativeExtension>();
            if (includeFileAssociations)
            {
                registrationEntries = _GetRegistrationEntries(images);
            }

            if (includeShellExtensions)
            {
                nativeExts = _GetNativeExtensions(images);
            }

            // Both sequences are materialized collections or empty, so these Any calls do not
            // trigger loading twice.
            if (!registrationEntries.Any() && !nativeExts.Any())
            {
                return new UndoAction(null);
            }

            // Name, falling back to Id, is the registration id; Unregister(ContainerMeta) derives
            // the same key, so the two must stay in step.
            var id = container.Name ?? container.Id;
            var installationPath = InstallationStorage.GetInstallationDir(id, false);
            LongFile.CreateDirectory(installationPath);
            var cmdFilePath = Path.Combine(installationPath, "cmd.txt");
            // Verb commands point at this file rather than the container id; for id "notes" it
            // holds "start notes".
            File.WriteAllText(cmdFilePath, "start " + id);
            // The created icon becomes the default icon for ProgIDs that have none, and the icon
            // of the launcher wrapper.
            var iconPath = icons.CreateIcon(output, container);
            return _RegisterInternal(false, installationPath, id, container.InstallName, iconPath, registrationEntries, nativeExts, cmdFilePath, false);
        }

        /// <summary>
        /// Removes an existing registration with the same id and scope first, so registering again
        /// replaces the old keys instead of merging with them.
        /// </summary>
        public static UndoAction Register(bool offlineMode, string registrationId, string name, string iconPath, IEnumerable<ShellRegistrationEntry> entries, IEnumerable<NativeExtension> nativeExtensions, string braretroCmdFile, bool allusers)
        {
            var installationPath = InstallationStorage.GetInstallationDir(registrationId, allusers);
            if (LongFile.DirectoryExists(installationPath))
            {
                Unregister(registrationId, allusers);
            }

            return _RegisterInternal(offlineMode, installationPath, registrationId, name, iconPath, entries, nativeExtensions, braretroCmdFile, allusers);
        }

        /// <summary>
        /// Order matters: the directory is created, disabled entries are filtered out, and the
        /// method returns early if nothing is left. Then it builds the wrapper, binds the undo
        /// action to Unregister, and writes the registry and files. If anything throws, the undo
        /// action is disposed and the exception is rethrown.
        /// </summary>
        static UndoAction _RegisterInternal(bool offlineMode, string installationPath, string registrationId, string name, string iconPath, IEnumerable<ShellRegistrationEntry> entries, IEnumerable<NativeExtension> nativeExtensions, string braretroCmdFile, bool allusers)
        {
            LongFile.CreateDirectory(installationPath);
            var extensionsFile = Path.Combine(installationPath, "extensions.json");
            if (entries != null)
            {
                // Where is lazy, so each later Any or foreach filters again over the same source
                // objects; entries with Enabled false never reach the registry or the JSON.
                entries = entries.Where(e => e.Enabled);
            }

            // A null sequence counts as empty, so either kind can be absent while the other is
            // still registered.
            if ((entries == null || !entries.Any()) && (nativeExtensions == null || !nativeExtensions.Any()))
            {
                return new UndoAction(null);
            }

            // The wrapper is built even when only native extensions are present; its path is what
            // every verb command launches.
            var modifiedBraretroCmdExe = _CreateLauncherWrapper(offlineMode, installationPath, name, iconPath);

            // Unregister only acts on what the installation directory records, so the undo action
            // covers exactly the parts written before a failure.
            var undo = new UndoAction(() => Unregister(registrationId, allusers));
            try
            {
                if (entries != null && entries.Any())
                {
                    // Written before any key is touched, so Unregister can find the keys if a
                    // later step throws. It is written again after the loop, which picks up the
                    // IconPath values that _RegisterProgId assigned.
                    File.WriteAllText(extensionsFile, JsonConvert.SerializeObject(entries));
                    // Several extensions can share one ProgID; for example .htm and .html pointing
                    // at the same ProgID get two extension keys but one ProgID registration.
                    var addedProgIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Opened writable; RootRegistry chooses HKLM, HKCU or the test key from
                    // allusers.
                    using (var classesKey = RootRegistry(allusers).OpenSubKey(@"Software\Classes", true))
                    {
                        foreach (var fileExt in entries)
                        {
                            if (c_ProgIdsToIgnore.Contains(fileExt.ProgIdName))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Ignoring ProgID '{0}'", fileExt.ProgIdName);
                                continue;
                            }

                            // Entries created from a standalone ProgID have no file extension, so
                            // only their ProgID key is written.
                            if (!String.IsNullOrEmpty(fileExt.FileExtension))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Adding file association for {0}", fileExt.FileExtension);
                                // The key is opened through RegistryKeyWithBackup with the
                                // registration id; Unregister opens it the same way and calls
                                // Delete.
                                using (var extKey = RegistryKeyWithBackup.Create(registrationId, classesKey, fileExt.FileExtension))
                                {
                                    // The extension key's default value names the ProgID that
                                    // handles it.
                                    extKey.SetValue("", fileExt.ProgIdName);
                                }
                            }

                            if (!addedProgIds.Contains(fileExt.ProgIdName))
                            {
                                addedProgIds.Add(fileExt.ProgIdName);
                                _RegisterProgId(offlineMode, registrationId, iconPath, braretroCmdFile, modifiedBraretroCmdExe, classesKey, fileExt, installationPath);
                            }
                        }
                    }

                    var json = JsonConvert.SerializeObject(entries);
                    File.WriteAllText(extensionsFile, json);

                    // The shell is notified once, after all association keys are written.
                    _NotifyFileAssocChanged();
                }

                if (nativeExtensions != null && nativeExtensions.Any())
                {
                    // Tracks file names already placed in the installation directory. Two
                    // extensions both shipping ext.dll end up as "ext.dll" and "ext (2).dll", and
                    // a third as "ext (3).dll".
                    var copiedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var ext in nativeExtensions)
                    {
                        // An extension whose image file is missing copies nothing but is still
                        // serialized into the metadata file below.
                        if (LongFile.FileExists(ext.SvmPath))
                        {
                            // Loaded with files so _CopyImageFile can read each layer's virtual
                            // filesystem.
                            using (var config = ConfigurationLoader.GetWithFiles(ext.SvmPath))
                            {
                                if (!String.IsNullOrEmpty(ext.DllPath))
                                {
                                    var dllFileName = Path.GetFileNameWithoutExtension(ext.DllPath);
                                    var dllExt = Path.GetExtension(ext.DllPath);
                                    var targetFileName = dllFileName + dllExt;
                                    var ctr = 2;
                                    while (copiedFiles.Contains(targetFileName))
                                    {
                                        targetFileName = String.Format(@"{0} ({1}){2}", dllFileName, ctr, dllExt);
                                        ++ctr;
                                    }

                                    // The installed path is assigned before the copy. If the copy
                                    // fails, continue also skips that extension's additional files
                                    // and icon, and the name is not reserved.
                                    ext.InstalledDllPath = Path.Combine(installationPath, targetFileName);
                                    if (!_CopyImageFile(config, ext.DllPath, ext.InstalledDllPath))
                                    {
                                        continue;
                                    }

                                    copiedFiles.Add(targetFileName);
                                }

                                // Additional files keep only their bare file name. Because the
                                // copy uses FileMode.Create, a later file with the same name
                                // replaces an earlier one.
                                foreach (var resource in ext.AdditionalFiles)
                                {
                                    var target = Path.Combine(installationPath, Path.GetFileName(resource));
                                    if (!_CopyImageFile(config, resource, target))
                                    {
                                        LogManager.Current.Trace(
                                            LogManager.TraceLevel.Error, 
                                            "Error while copying '{0}' to '{1}' from '{2}'", resource,
                                            target, ext.SvmPath);
                                    }
                                }

                                // The icon is copied next to the DLL. IconPath is rewritten to the
                                // installed copy, or cleared if the copy fails, and the metadata
                                // file records the result.
                                if (!String.IsNullOrEmpty(ext.IconPath))
                                {
                                    var target = Path.Combine(installationPath, Path.GetFileName(ext.IconPath));
                                    if (!_CopyImageFile(config, ext.IconPath, target))
                                    {
                                        LogManager.Current.Trace(
                                            LogManager.TraceLevel.Error, 
                                            "Error while copying icon '{0}' to '{1}' from '{2}'", 
                                            ext.IconPath, target, ext.SvmPath);
                                        ext.IconPath = null;
                                    }
                                    else
                                    {
                                        // Assume the icon file is on the same layer as the dll.
                                        ext.IconPath = target;
                                    }
                                }
                            }
                        }
                    }

                    // Serialized after the loop so InstalledDllPath and IconPath reflect the
                    // copies just made.
                    var nativeExtInfoPath = Path.Combine(installationPath, ShellExtMetaFileName);
                    var nativeExtJson = JsonConvert.SerializeObject(nativeExtensions);
                    File.WriteAllText(nativeExtInfoPath, nativeExtJson);
                }
                
                return undo;
            }
            catch
            {
                undo.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes one ProgID: its description, DefaultIcon, a blanked CurVer if present, and a
        /// Shell verb key per verb. Any exception is logged and the ProgID key deleted without
        /// rethrowing, so the other entries still register.
        /// </summary>
        static void _RegisterProgId(bool offlineMode, string registrationId, string defaultIconPath, string braretroCmdFile, string launcherPath, RegistryKey classesKey, ShellRegistrationEntry entry, string installationPath)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Adding progid for {0}", entry.ProgIdName);
            // Entries without their own icon take the container icon. An entry that has its own
            // icon saves it as <ProgId>.ico in the installation directory.
            if (!entry.HasIcon())
            {
                entry.IconPath = defaultIconPath;
            }
            else
            {
                entry.SaveIcon(Path.Combine(installationPath, entry.ProgIdName + ".ico"));
            }

            using (var progIdKey = RegistryKeyWithBackup.Create(registrationId, classesKey, entry.ProgIdName))
            {
                try
                {
                    // A missing description is written as an empty string, not left unset.
                    progIdKey.SetValue("", entry.ProgIdDescription ?? "");
                    using (var defaultIconKey = progIdKey.CreateSubKey("DefaultIcon"))
                    {
                        defaultIconKey.SetValue("", entry.IconPath);
                    }

                    // CurVer is only opened, never created; if it exists its value is blanked.
                    using (var curVerKey = progIdKey.OpenSubKey("CurVer", true))
                    {
                        if (curVerKey != null)
                        {
                            // Don't want to keep an incorrect curVer
                            curVerKey.SetValue("", "");
                        }
                    }

                    using (var verbs = progIdKey.CreateSubKey(@"Shell"))
                    {
                        // Verb order matters: the first verb becomes the ProgID's default verb.
                        for (int i = 0; i < entry.Verbs.Length; ++i)
                        {
                            var verb = entry.Verbs[i];
                            // Exact ordinal comparison against existing verb names. If "open"
                            // already exists and the id is "My App", the key becomes "open.MyApp"
                            // and its description gets " (My App)" appended.
                            var conflictedVerbs = verbs.GetSubKeyNames().Where(n => n == verb.Name).Any();
                            var subKeyName = verb.Name;
                            if (conflictedVerbs)
                            {
                                // Conflicts with existing verb
                                subKeyName = subKeyName + "." + registrationId.Replace(" ", "");
                            }

                            using (var verbKey = verbs.CreateSubKey(subKeyName, true))
                            {
                                if (i == 0)
                                {
                                    // Overrides whatever default verb was set before. The backup
                                    // value written next lets _FixDefaultVerbIf restore a default
                                    // after uninstall.
                                    verbs.SetValue("", subKeyName);

                                    // Make a backup of the setting to restore it if we leave Braretro
                                    verbs.SetValue(DefaultVerbBackupPrefix + registrationId, subKeyName, true);
                                }

                                // Without a description, the verb name is title-cased in the
                                // current culture, so "edit" is shown as "Edit".
                                var description = String.IsNullOrEmpty(verb.Description) ? System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(verb.Name) : verb.Description;
                                if (conflictedVerbs)
                                {
                                    description += String.Format(" ({0})", registrationId);
                                }

                                verbKey.SetValue("", description);
                                using (var commandKey = verbKey.CreateSubKey("Command"))
                                {
                                    // For verb "open" this gives "<wrapper>" braretro execute
                                    // "<cmd file>" --startup-verb=open --startup-file="%1", and
                                    // the shell substitutes the opened file for %1. The verb key
                                    // name is passed, including any ".id" suffix.
                                    var command = String.Format(@"""{0}"" braretro execute ""{1}"" --startup-verb={2} --startup-file=""%1""",
                                        launcherPath,
                                        braretroCmdFile,
                                        subKeyName);
                                    commandKey.SetValue("", command);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while updating progid: {0}", e);

                    // Clean up anything we may have created
                    progIdKey.Delete();
                }
            }
        }

        /// <summary>
        /// With a test key set, each scope maps to its own subkey, "allusers" or "local-user",
        /// created on demand.
        /// </summary>
        static RegistryKey RootRegistry(bool allusers)
        {
            if (_testRegistry != null)
            {
                return _testRegistry.CreateSubKey(allusers ? "allusers" : "local-user");
            }

            return allusers ? Registry.LocalMachine : Registry.CurrentUser;
        }

        /// <summary>
        /// Volatile so a value set by test code is seen by later registry calls; null means the
        /// real hives are used.
        /// </summary>
        static volatile RegistryKey _testRegistry;
        [SuppressMessage("Microsoft.Design", "CA1057:StringUriOverloadsCallSystemUriOverloads", Justification = "Only used in tests")]
        internal static RegistryKey __TestExtensionRegistry { get { return _testRegistry; } set { _testRegistry = value; } }

        /// <summary>
        /// Searches the layers in order and copies the first match, so earlier layers take
        /// precedence. Returns false with a warning when no layer has the file; an existing target
        /// is overwritten.
        /// </summary>
        static bool _CopyImageFile(Configuration config, string sourcePath, string targetPath)
        {
            VirtualFileNode sourceFile = null;
            foreach (var layer in config.Layers)
            {
                sourceFile = layer.Filesystem.GetFile(sourcePath);
                if (sourceFile != null)
                {
                    break;
                }
            }

            if (sourceFile == null)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unable to find the specified shell extension: {0}", sourcePath);
                return false;
            }

            using (var targetStream = LongFile.Open(targetPath, FileMode.Create))
            {
                Braretro.Common.Utility.Util.CopyStream(sourceFile.CreateStream(), targetStream);
            }

            return true;
        }

        /// <summary>
        /// Prepares an SVM file that has the Shell Extension files for this project.
        /// </summary>
        /// <param name="nativeExtensions">The selected extensions.</param>
        /// <param name="imageHash">
        /// The hash of the svm; if null, no hash is used to identify it.
        /// This must be null if you update the svm to work around a bug checking for the
        /// previously downloaded svm file.
        /// </param>
        /// <param name="tempDir">The folder where we should do the processing.</param>
        public static string PrepareNativeExtensionSvm(IEnumerable<NativeExtension> nativeExtensions, Hash imageHash, string tempDir)
        {
            // Builds a component image in tempDir. Each extension DLL goes into the default layer
            // at its original directory, and the metadata file goes into the braretro folder. Any
            // exception makes the method return an empty string instead of a path.
            try
            {
                using (var config = new Configuration())
                {
                    var defaultLayer = config.Layers["Default"].Filesystem;
                    foreach (var ext in nativeExtensions)
                    {
                        if (LongFile.FileExists(ext.SvmPath))
                        {
                            using (var extConfig = ConfigurationLoader.GetWithFiles(ext.SvmPath))
                            {
                                // GUID file names keep same-named DLLs from different extensions
                                // apart in tempDir.
                                var targetPath = Guid.NewGuid().ToString();
                                var destination = System.IO.Path.Combine(tempDir, targetPath);
                                // An extension whose DLL isn't found in its image is left out of
                                // the layer, but it stays in the serialized metadata.
                                if (!_CopyImageFile(extConfig, ext.DllPath, destination))
                                {
                                    continue;
                                }

                                var dirName = System.IO.Path.GetDirectoryName(ext.DllPath);
                                // GetDir with true creates the directory in the virtual filesystem
                                // if it does not exist.
                                var nativeExtDir = defaultLayer.GetDir(dirName, true);
                                // Full isolation on the DLL folder and the metadata folder
                                // lets the packaged files take precedence in the built image.
                                nativeExtDir.Isolation = VirtualNodeIsolation.Full;
                                var fileName = System.IO.Path.GetFileName(ext.DllPath);
                                nativeExtDir.GetFile(fileName, true).SetSourcePath(destination);
                            }
                        }
                    }

                    var nativeExtInfoPath = System.IO.Path.Combine(tempDir, ShellExtMetaFileName);
                    var nativeExtJson = JsonConvert.SerializeObject(nativeExtensions);
                    File.WriteAllText(nativeExtInfoPath, nativeExtJson);

                    // The literal braretro folder is passed through PathReplacer before it is used
                    // as a layer path.
                    var braretroDir = PathReplacer.ReplacePath(@"c:\__braretro\");
                    var braretroInSvmDir = defaultLayer.GetDir(braretroDir, true);
                    braretroInSvmDir.Isolation = VirtualNodeIsolation.Full;
                    braretroInSvmDir.GetFile(ShellExtMetaFileName, true).SetSourcePath(System.IO.Path.Combine(tempDir, nativeExtInfoPath));

                    // Make the new svm
                    config.OutputFile = $"{imageHash}.svm";
                    config.OutputLocation = tempDir;
                    // Built as a component with an uncompressed payload.
                    config.ProjectType = ProjectTypeEnum.Component;

                    // Don't compress payload because we probably want to reuse it when building containers locally. Compressed
                    // layers don't help when creating containers since we just manipulate the store file directly.
                    config.VirtualMachine.CompressPayload = false;

                    // The build runs inside Configuration.RollbackChanges, whose callback hands
                    // its three arguments to BuildHelper.Build.
                    Configuration.RollbackChanges(config, (c, s, wd) =>
                    {
                        BuildHelper.Build(null, c, s, wd, true, true, null, null, null, null, null, null);
                    });

                    // The result is tempDir combined with "<hash>.svm".
                    return System.IO.Path.Combine(config.OutputLocation, config.OutputFile);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static void Unregister(ContainerMeta container)
        {
            // Always per-user, using the same name-or-id key as the container overload of
            // Register.
            Unregister(container.Name ?? container.Id, false);
        }

        /// <summary>
        /// Does nothing if the installation directory is absent. Otherwise it reads
        /// extensions.json, deletes each extension and ProgID key, and repairs default verbs. It
        /// then deletes the whole directory, including the wrapper and copied extension files, and
        /// notifies the shell. Native extensions are only removed by that directory deletion.
        /// </summary>
        public static void Unregister(string registrationId, bool allusers)
        {
            var installationPath = InstallationStorage.GetInstallationDir(registrationId, allusers);
            if (!LongFile.DirectoryExists(installationPath))
            {
                return;
            }

            var extensionsFile = System.IO.Path.Combine(installationPath, "extensions.json");

            if (LongFile.FileExists(extensionsFile))
            {
                // Only extensions.json drives registry cleanup; native-extensions.json is removed
                // with the directory and never read here.
                var extensions = JsonConvert.DeserializeObject<IEnumerable<ShellRegistrationEntry>>(File.ReadAllText(extensionsFile));
                using (var classesKey = RootRegistry(allusers).OpenSubKey(@"Software\Classes", true))
                {
                    foreach (var ext in extensions)
                    {
                        if (!String.IsNullOrEmpty(ext.FileExtension))
                        {
                            using (var extKey = RegistryKeyWithBackup.Create(registrationId, classesKey, ext.FileExtension))
                            {
                                extKey.Delete();
                            }
                        }

                        using (var progIdKey = RegistryKeyWithBackup.Create(registrationId, classesKey, ext.ProgIdName))
                        {
                            progIdKey.Delete();
                        }

                        // Runs after the ProgID key is deleted, so it only finds a Shell key when
                        // that key still exists afterwards.
                        _FixDefaultVerbIf(classesKey, ext);
                    }
                }
            }

            LongFile.DeleteDirectory(installationPath, true, true);
            _NotifyFileAssocChanged();
        }

        /// <summary>
        /// If the ProgID's Shell default names a verb subkey that no longer exists, the default is
        /// restored from the first "defaultBackup." value found. For example, default "open.MyApp"
        /// is gone and "defaultBackup.Other" holds "edit", so the default becomes "edit". Only
        /// SecurityException is caught and logged.
        /// </summary>
        static void _FixDefaultVerbIf(RegistryKey classesKey, ShellRegistrationEntry ext)
        {
            try
            {
                using (var shellKey = classesKey.OpenSubKey(ext.ProgIdName + @"\Shell", true))
                {
                    if (shellKey == null)
                    {
                        // No shell key would mean the default for this prog id was deleted
                        return;
                    }

                    var defaultVal = shellKey.GetValue("") as string;
                    if (defaultVal == null)
                    {
                        // Nothing to find
                        return;
                    }

                    var hasDefaultVal = shellKey.GetSubKeyNames().Where(n => n == defaultVal).Any();
                    if (!hasDefaultVal)
                    {
                        // Current Braretro managed default value doesn't even exist
                        // Look for a backup
                        var backupKeyName = shellKey.GetValueNames().Where(n => n.StartsWith(DefaultVerbBackupPrefix)).FirstOrDefault();
                        if (!String.IsNullOrEmpty(backupKeyName))
                        {
                            defaultVal = shellKey.GetValue(backupKeyName) as string;
                            shellKey.SetValue("", defaultVal);
                        }
                    }
                }
            }
            catch (System.Security.SecurityException se)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception trying to restore default verb for {0}: {1}", ext.ProgIdName, se);
            }
        }

        /// <summary>
        /// Flattens the images and their dependencies depth-first with a stack. Images A (depending
        /// on B) and C are visited C, A, B, because the stack pops in reverse order. That order
        /// matters: the first image seen keeps a shared extension. A hash reached twice is listed
        /// twice.
        /// </summary>
        static IEnumerable<ShellRegistrationEntry> _GetRegistrationEntries(IEnumerable<DownloadedImages> images)
        {
            // Flatten the image dependencies.
            // GetRegistrationEntries (not plural) handles the dependencies, but only on the first config, not on imageHashes
            var imageHashes = new List<Hash>();
            var stack = new Stack<DownloadedImages>(images);
            while (stack.Count > 0)
            {
                var image = stack.Pop();
                imageHashes.Add(image.Hash);
                foreach (var dep in image.Dependencies)
                {
                    stack.Push(dep);
                }
            }

            return GetRegistrationEntries(imageHashes);
        }

        /// <summary>
        /// Loads each image that exists on disk. A load or read failure is logged and that image
        /// skipped. Extensions are de-duplicated across images, first one winning, and entries with
        /// no extension are always kept.
        /// </summary>
        public static IEnumerable<ShellRegistrationEntry> GetRegistrationEntries(IEnumerable<Hash> imageHashes)
        {
            var registrationEntries = new List<ShellRegistrationEntry>();
            var uniqueExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var imageHash in imageHashes)
            {
                var svmPath = SvmStorage.GetPath(imageHash);
                if (LongFile.FileExists(svmPath))
                {
                    try
                    {
                        using (var config = ConfigurationLoader.Get(svmPath))
                        {
                            foreach (var entry in GetRegistrationEntries(config))
                            {
                                if (String.IsNullOrEmpty(entry.FileExtension) || !uniqueExtensions.Contains(entry.FileExtension))
                                {
                                    uniqueExtensions.Add(entry.FileExtension);
                                    registrationEntries.Add(entry);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while reading extensions from config '{0}': {1}", svmPath, ex);
                    }
                }
            }

            return registrationEntries;
        }

        /// <summary>
        /// Works layer by layer. A ProgID name defined twice in a layer keeps the later definition.
        /// An extension is skipped if it is ignored, seen in an earlier layer, or its ProgID isn't
        /// defined in the same layer. Any ProgID not used by an extension in that layer then
        /// becomes a standalone entry.
        /// </summary>
        public static IEnumerable<ShellRegistrationEntry> GetRegistrationEntries(Configuration config)
        {
            var registrationEntries = new List<ShellRegistrationEntry>();
            var uniqueExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var layer in config.Layers)
            {
                // Reset per layer, so a ProgID used by an extension in one layer can still become
                // a standalone entry in another.
                var registeredProgIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var progIdsByName = new Dictionary<string, ProgId>(StringComparer.OrdinalIgnoreCase);
                foreach (var progId in layer.ProgIds)
                {
                    progIdsByName[progId.Name] = progId;
                }

                foreach (var fileExt in layer.Extensions)
                {
                    if (c_IgnoredExtensions.Contains(fileExt.Name))
                    {
                        continue;
                    }

                    if (uniqueExtensions.Contains(fileExt.Name))
                    {
                        continue;
                    }

                    ShellRegistrationEntry fileAssoc = null;
                    ProgId progId;
                    if (progIdsByName.TryGetValue(fileExt.ProgId, out progId))
                    {
                        fileAssoc = ShellRegistrationEntry.CreateFileAssociation(fileExt, progId);
                    }

                    if (fileAssoc != null)
                    {
                        registrationEntries.Add(fileAssoc);
                        uniqueExtensions.Add(fileExt.Name);
                        registeredProgIds.Add(fileAssoc.ProgIdName);
                    }
                }

                // Also look for MsiProgIds that would have been registered by a file association
                foreach (var progId in progIdsByName.Values)
                {
                    if (!registeredProgIds.Contains(progId.Name))
                    {
                        // CreateProgId may return null, and such ProgIDs are dropped.
                        var progIdEntry = ShellRegistrationEntry.CreateProgId(progId);
                        if (progIdEntry != null)
                        {
                            registrationEntries.Add(progIdEntry);
                        }
                    }
                }
            }

            return registrationEntries;
        }

        /// <summary>
        /// Same stack-based flattening as _GetRegistrationEntries, so repeated hashes are loaded
        /// again.
        /// </summary>
        static IEnumerable<NativeExtension> _GetNativeExtensions(IEnumerable<DownloadedImages> images)
        {
            // Flatten the image dependencies.
            var imageHashes = new List<Hash>();
            var stack = new Stack<DownloadedImages>(images);
            while (stack.Count > 0)
            {
                var image = stack.Pop();
                imageHashes.Add(image.Hash);
                foreach (var dep in image.Dependencies)
                {
                    stack.Push(dep);
                }
            }

            return _GetNativeExtensions(imageHashes);
        }

        /// <summary>
        /// Duplicates are removed through NativeExtension's own equality. Unlike the registration
        /// path, there is no try/catch here around loading an image.
        /// </summary>
        static IEnumerable<NativeExtension> _GetNativeExtensions(IEnumerable<Hash> imageHashes)
        {
            var uniqueExtensions = new HashSet<NativeExtension>();
            foreach (var imageHash in imageHashes)
            {
                var svmPath = SvmStorage.GetPath(imageHash);
                if (LongFile.FileExists(svmPath))
                {
                    using (var config = ConfigurationLoader.GetFullNoThrow(svmPath))
                    {
                        foreach (var entry in GetNativeExtensions(config))
                        {
                            if (!uniqueExtensions.Contains(entry))
                            {
                                uniqueExtensions.Add(entry);
                            }
                        }
                    }
                }
            }

            return uniqueExtensions;
        }

        /// <summary>
        /// Collects every layer's shell extensions, passing the configuration's file name to
        /// NativeExtension.Create. The result is a set, so its order is not defined.
        /// </summary>
        public static IEnumerable<NativeExtension> GetNativeExtensions(Configuration config)
        {
            var extensions = new HashSet<NativeExtension>();
            foreach (var layer in config.Layers)
            {
                if (!layer.ShellExtensions.Any())
                {
                    continue;
                }

                foreach (var shellExt in layer.ShellExtensions)
                {
                    var extension = NativeExtension.Create(shellExt, config.Filename);
                    if (!extensions.Contains(extension))
                    {
                        extensions.Add(extension);
                    }
                }                
            }

            return extensions;
        }

        /// <summary>
        /// Copies the offline or play executable into the installation directory, overwriting any
        /// earlier copy. It then sets the icon and writes the name into the version resource.
        /// Failures are only logged, and the path is returned anyway, so verb commands still point
        /// at it.
        /// </summary>
        static string _CreateLauncherWrapper(bool offlineMode, string installationDir, string name, string iconPath)
        {
            // We create a wrapper around Braretro play to 1) avoid nukamipping issues due to DLL version
            // and 2) write metadata to the exe with the app info.
            var rawWrapper = offlineMode ? Util.GetBraretroWPathForPersist() : Util.GetBraretroPlayPathForPersist();
            var modifiedBraretroCmdExe = Path.Combine(installationDir, Path.GetFileName(rawWrapper));
            try
            {
                LongFile.CreateDirectory(installationDir);
                LongFile.CopyFile(rawWrapper, modifiedBraretroCmdExe, true);

                // Set icon
                if (!String.IsNullOrEmpty(iconPath))
                {
                    ResourceIcon icon = null;
                    // A comma marks a registry-style icon string with a resource part, such as a
                    // path followed by ",0"; any other value is treated as an icon file.
                    if (iconPath.Contains(","))
                    {
                        icon = ResourceIcon.ResourceFromRegistryString(iconPath);
                    }
                    else
                    {
                        icon = ResourceIcon.CreateResource(iconPath);
                    }

                    icon.AddToExe(modifiedBraretroCmdExe);
                }

                // Embed the right data
                VersionResource vr;
                // The read stream is opened without sharing and closed by the using before
                // AddToExe modifies the same file.
                using (var s = new FileStream(modifiedBraretroCmdExe, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    vr = new VersionResource(s, modifiedBraretroCmdExe);
                }

                vr.AddCustomMetadata("ProductName", name);
                vr.AddCustomMetadata("FileDescription", name);
                vr.AddCustomMetadata("InternalName", name);

                vr.AddToExe(modifiedBraretroCmdExe);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to create the installed launcher wrapper at '{0}': {1}", modifiedBraretroCmdExe, e);
            }

            return modifiedBraretroCmdExe;
        }

        /// <summary>
        /// Sends the association-changed event recursively and flushes the notification without
        /// waiting for it to be processed.
        /// </summary>
        static void _NotifyFileAssocChanged()
        {
            var flags = Shell32API.SHChangeNotifyFlags.SHCNF_FLUSHNOWAIT | Shell32API.SHChangeNotifyFlags.SHCNF_NOTIFYRECURSIVE;
            Shell32API.SHChangeNotify(SHCNE_ASSOCCHANGED, (uint)flags, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
