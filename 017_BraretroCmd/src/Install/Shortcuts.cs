/*
 * Creates, records and removes Windows .lnk shortcuts that start containers or registered run
 * targets through the Braretro launcher. The folder helpers resolve the Programs, Desktop and
 * SendTo locations, or test overrides, and create them on demand. ExtractShortcuts walks
 * configuration layers to build Shortcut values. RegisterShortcuts then picks free file names and
 * writes a shortcuts.json manifest; through _UpdateShortcuts it saves one command-line .txt file
 * per shortcut plus DEFAULT and creates each missing link via the WSH COM shell. UpdateShortcuts
 * replays a saved manifest, and UnregisterShortcuts deletes the links, prunes emptied folders and
 * removes the registration folder.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.WindowsApi;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Braretro.Common.Shared;
using PelvaZa.Config;
using Braretro.Cmd.Subscriptions;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Install
{
    public static class Shortcuts
    {
        /// <summary>
        /// While a field is null, the matching getter falls back to the real special folder. The
        /// fields are volatile so that overrides set by SetLocationsForTest are seen by other
        /// threads.
        /// </summary>
        private static volatile string _testOverridePrograms;
        private static volatile string _testOverrideCommonPrograms;
        private static volatile string _testOverrideDesktop;
        private static volatile string _testOverrideCommonDesktop;
        private static volatile string _testOverrideSendTo;

        /// <summary>
        /// Returns the per-user or common Programs (Start menu) folder, or its test override. The
        /// folder is created if missing, so callers can combine paths under it without checking.
        /// </summary>
        public static string GetProgramsDir(bool allUsers)
        {
            string testOverride = allUsers ? _testOverrideCommonPrograms : _testOverridePrograms;
            var result = testOverride == null ? System.Environment.GetFolderPath(allUsers ? System.Environment.SpecialFolder.CommonPrograms : System.Environment.SpecialFolder.Programs) : testOverride;
            if (!LongFile.DirectoryExists(result))
            {
                LongFile.CreateDirectory(result, recursive: true);
            }
            return result;
        }

        /// <summary>
        /// Same pattern as GetProgramsDir, for the per-user or common desktop folder.
        /// </summary>
        public static string GetDesktopDir(bool allUsers)
        {
            string testOverride = allUsers ? _testOverrideCommonDesktop : _testOverrideDesktop;
            var result = testOverride == null ? System.Environment.GetFolderPath(allUsers ? System.Environment.SpecialFolder.CommonDesktopDirectory : System.Environment.SpecialFolder.DesktopDirectory) : testOverride;
            if (!LongFile.DirectoryExists(result))
            {
                LongFile.CreateDirectory(result, recursive: true);
            }
            return result;
        }

        /// <summary>
        /// SendTo exists only per user. With allUsers true the test override is ignored and the
        /// result is null; _MapShortcutPath treats that as an unmapped root and drops the shortcut.
        /// </summary>
        public static string GetSendToDir(bool allUsers)
        {
            string testOverride = allUsers ? null : _testOverrideSendTo;
            var result = testOverride == null ?
                    allUsers ?
                            null :
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.SendTo) :
                    testOverride;
            // The null check is needed because allUsers returns null here, unlike the other folder
            // getters.
            if (!string.IsNullOrEmpty(result) && !LongFile.DirectoryExists(result))
            {
                LongFile.CreateDirectory(result, recursive: true);
            }
            return result;
        }

        // Only for use by unit tests
        static internal void SetLocationsForTest(
                string testProgramsDir,
                string testCommonProgramsDir,
                string testDesktopDir,
                string testCommonDesktopDir,
                string testSendToDir)
        {
            // Passing null for any argument restores the real folder for that location.
            _testOverridePrograms = testProgramsDir;
            _testOverrideCommonPrograms = testCommonProgramsDir;
            _testOverrideDesktop = testDesktopDir;
            _testOverrideCommonDesktop = testCommonDesktopDir;
            _testOverrideSendTo = testSendToDir;
        }

        /// <summary>
        /// Builds Shortcut values for every enabled shortcut in the given configurations, keeping
        /// only those under the selected root folders. Root names match case-insensitively: for
        /// example, includeDesktop alone keeps only shortcuts under the "Desktop" root.
        /// </summary>
        public static List<Shortcut> ExtractShortcuts(
                IEnumerable<Configuration> configs,
                bool allUsers,
                bool includeDesktop,
                bool includeStartMenu,
                bool includeSendTo)
        {
            var includeRootFolderSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (includeDesktop)
            {
                includeRootFolderSet.Add("Desktop");
            }
            if (includeStartMenu)
            {
                includeRootFolderSet.Add("Programs Menu");
            }
            if (includeSendTo)
            {
                includeRootFolderSet.Add("SendTo");
            }

            var result = new List<Shortcut>();
            foreach (var conf in configs)
            {
                result.AddRange(_ExtractShortcuts(conf, allUsers, includeRootFolderSet));
            }
            return result;
        }

        /// <summary>
        /// Walks the shortcut tree of each applicable layer and maps each non-folder entry to a
        /// Shortcut.
        /// </summary>
        private static List<Shortcut> _ExtractShortcuts(
                Configuration conf,
                bool allUsers,
                HashSet<string> includeRootFolderSet)
        {
            var result = new List<Shortcut>();
            // Host facts must be loaded before TestCondition runs; otherwise layer conditions
            // would be tested against unpopulated stats.
            conf.EnvironmentStats.PopulateFromHost();
            foreach (var layer in conf.Layers.Where(layer => layer.TestCondition(conf.EnvironmentStats)))
            {
                var q = new List<PelvaZa.Config.Shortcut>();
                q.AddRange(layer.Shortcuts);
                // q acts as a FIFO queue: entries are taken from the front and folder children
                // appended at the back, so the tree is visited level by level.
                while (q.Any())
                {
                    var msiShort = q.First();
                    q.RemoveAt(0);
                    if (msiShort.Folder)
                    {
                        // A folder without a parent is a root, and its subtree is entered only if
                        // its name is in the include set. Non-root folders are always entered,
                        // because reaching them means their root was accepted.
                        if (msiShort.Parent != null || includeRootFolderSet.Contains(msiShort.Filename))
                        {
                            q.AddRange(msiShort.Children);
                        }
                    }
                    else
                    {
                        // Create returns null when the path's root maps to no folder (such as
                        // SendTo for all users) or is unknown; such shortcuts are skipped.
                        var shortcut = Shortcut.Create(msiShort, allUsers);
                        if (shortcut != null)
                        {
                            result.Add(shortcut);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates one Start-menu link in the per-user Programs folder that starts the container,
        /// and records its path on the container. The returned UndoAction removes the container's
        /// recorded links when disposed.
        /// </summary>
        public static UndoAction RegisterShortcut(
                ContainerMeta container,
                string iconLocation,
                IEnumerable<string> flags)
        {
            UndoAction result = new UndoAction(() => UnregisterShortcuts(container));
            try
            {
                var shortcutName = container.InstallName;
                var filePath = Path.Combine(GetProgramsDir(false), shortcutName + ".lnk");
                // An existing file that this container does not already own gets a numbered name:
                // if "Name.lnk" is taken, try "Name (2).lnk", then "Name (3).lnk". A file already
                // in RegisteredShortcuts is reused and overwritten.
                int i = 2;
                while (LongFile.FileExists(filePath) && !container.RegisteredShortcuts.Contains(filePath))
                {
                    filePath = Path.Combine(GetProgramsDir(false), string.Format("{0} ({1}).lnk", shortcutName, i));
                    i++;
                }

                var rest = Braretro.Common.Shared.Util.ArgvToCommandLine(flags);
                AddShortcutCommand(false, string.Format("start --TURBOLAUNCHER=install {0} {1}", container.Id, rest), iconLocation, filePath);
                container.RegisteredShortcuts.Add(filePath);
                return result;
            }
            catch
            {
                // On failure the undo runs at once, removing links recorded so far, and the
                // exception is rethrown, so the caller never receives the UndoAction.
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates per-user links described by the container's image configurations. When none are
        /// found and Start-menu links were requested, it falls back to a single default link from
        /// RegisterShortcut.
        /// </summary>
        public static UndoAction RegisterShortcuts(
                ContainerMeta container,
                IEnumerable<DownloadedImages> containerImages,
                string defaultIconLocation,
                IEnumerable<string> flags,
                bool includeDesktop,
                bool includeStartMenu,
                bool includeSendTo)
        {
            // allUsers is false here, so configuration paths map only to per-user Desktop,
            // Programs and SendTo folders.
            var shortcuts = ExtractShortcuts(
                    containerImages.Select(i => ConfigurationLoader.GetNoThrow(i.Path)),
                    false,
                    includeDesktop,
                    includeStartMenu,
                    includeSendTo);

            // If nothing was found and includeStartMenu is false, execution continues: the loop
            // below runs over an empty list and only the icon folder is created.
            if (!shortcuts.Any() && includeStartMenu)
            {
                return RegisterShortcut(container, defaultIconLocation, flags);
            }

            UndoAction result = new UndoAction(() => UnregisterShortcuts(container));
            try
            {
                // Resource icons are saved as 1.ico, 2.ico and so on in a per-container folder.
                // UnregisterShortcuts(container) deletes this folder once no recorded links
                // remain.
                string myIconDir = Path.Combine(Paths.Current.ShortcutsDir(false), container.Id);
                LongFile.CreateDirectory(myIconDir);
                int count = 1;
                foreach (var shortcut in shortcuts)
                {
                    shortcut.SaveIcon(Path.Combine(myIconDir, count.ToString() + ".ico"));
                    IEnumerable<string> cmdargs;
                    // With parameters, "--" separates launcher flags from the target's own
                    // arguments. For example, flags [-x], target a.exe and parameters [/q] give
                    // "-x --startup-file=a.exe -- /q".
                    if (shortcut.TargetParameters != null && shortcut.TargetParameters.Any())
                    {
                        cmdargs = flags.Concat(new string[] { string.Format("--startup-file={0}", shortcut.TargetPath), "--" }).Concat(shortcut.TargetParameters);
                    }
                    else
                    {
                        cmdargs = flags.Concat(new string[] { string.Format("--startup-file={0}", shortcut.TargetPath) });
                    }
                    var rest = Braretro.Common.Shared.Util.ArgvToCommandLine(cmdargs);
                    // There is no collision renaming on this path, unlike RegisterShortcut; a link
                    // already at shortcut.FilePath is overwritten.
                    AddShortcutCommand(
                            false,
                            string.Format(
                                    "start {0} --TURBOLAUNCHER=install {1}",
                                    container.Id,
                                    rest),
                            shortcut.IconPath,
                            shortcut.FilePath,
                            shortcut.WindowStyle,
                            shortcut.Description);
                    // Recording the path lets the UndoAction or a later
                    // UnregisterShortcuts(container) delete this link.
                    container.RegisteredShortcuts.Add(shortcut.FilePath);
                    ++count;
                }
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Registers ready-built Shortcut values under a registration id: it resolves name clashes,
        /// writes the manifest, then creates the command files and links. An empty input writes
        /// nothing and returns an UndoAction with no action.
        /// </summary>
        public static UndoAction RegisterShortcuts(
                IEnumerable<Shortcut> shortcuts,
                RunTarget runTarget,
                string registrationId,
                bool allUsers,
                DeviceKeyId deviceKeyId,
                IEnumerable<string> flags,
                bool offlineMode,
                string defaultIconPath = null)
        {
            if (!shortcuts.Any()) return new UndoAction(null);

            // The undo removes every link listed in this registration's manifest, including links
            // kept from an earlier registration.
            UndoAction result = new UndoAction(() => UnregisterShortcuts(registrationId, allUsers));
            try
            {
                // Paths in the earlier manifest already belong to this registration, so they keep
                // their names and are reused; only other paths are renamed when the file exists.
                var previousFilePaths = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                var previousShortcuts = GetShortcutsFromManifest(registrationId, allUsers);
                if (previousShortcuts != null)
                {
                    foreach (var p in previousShortcuts)
                    {
                        previousFilePaths.Add(p.FilePath);
                    }
                }

                foreach (var shortcut in shortcuts)
                {
                    if (!previousFilePaths.Contains(shortcut.FilePath))
                    {
                        var dir = Path.GetDirectoryName(shortcut.FilePath);
                        var basename = Path.GetFileNameWithoutExtension(shortcut.FilePath);
                        var ext = Path.GetExtension(shortcut.FilePath);
                        int counter = 2;
                        // Numbering starts at 2: if "Game.lnk" exists, try "Game (2).lnk", then
                        // "Game (3).lnk", until a free name is found. FilePath is changed in
                        // place, so the manifest written below stores the final names.
                        while (LongFile.FileExists(shortcut.FilePath))
                        {
                            string name = string.Format("{0} ({1}){2}", basename, counter, ext);
                            shortcut.FilePath = Path.Combine(dir, name);
                            ++counter;
                        }
                    }
                }

                // Save a list of current shortcuts to file, for UpdateShortcuts to use later
                string shortcutDir = Path.Combine(Paths.Current.ShortcutsDir(allUsers), registrationId);
                LongFile.CreateDirectory(shortcutDir);
                var manifestPath = Path.Combine(shortcutDir, "shortcuts.json");
                // Only DataMember fields are written; the resource icon is not. IconPath is
                // therefore stored as it was before _UpdateShortcuts saves any icons.
                var content = JsonConvert.SerializeObject(shortcuts);
                File.WriteAllText(manifestPath, content);

                _UpdateShortcuts(
                        shortcuts,
                        runTarget,
                        registrationId,
                        allUsers,
                        deviceKeyId,
                        flags,
                        offlineMode,
                        defaultIconPath);

                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Rewrites a registration's command files from its manifest and recreates any missing
        /// links. A missing manifest gives an empty sequence, so only DEFAULT.txt is written and
        /// the method returns true; false comes only from a manifest that deserializes to null.
        /// </summary>
        public static bool UpdateShortcuts(
                string registrationId,
                RunTarget runTarget,
                bool allUsers,
                DeviceKeyId deviceKeyId,
                IEnumerable<string> flags,
                bool offlineMode)
        {
            var shortcuts = GetShortcutsFromManifest(registrationId, allUsers);
            if (shortcuts == null) return false;
            _UpdateShortcuts(shortcuts, runTarget, registrationId, allUsers, deviceKeyId, flags, offlineMode);
            return true;
        }

        /// <summary>
        /// Reads the manifest written by RegisterShortcuts. A missing file gives an empty sequence,
        /// not null.
        /// </summary>
        public static IEnumerable<Shortcut> GetShortcutsFromManifest(string registrationId, bool allUsers)
        {
            var manifestPath = Path.Combine(Path.Combine(Paths.Current.ShortcutsDir(allUsers), registrationId), "shortcuts.json");
            if (!LongFile.FileExists(manifestPath)) return Enumerable.Empty<Shortcut>();
            return JsonConvert.DeserializeObject<IEnumerable<Shortcut>>(File.ReadAllText(manifestPath));
        }

        /// <summary>
        /// Writes DEFAULT.txt with the base flags, then, for each shortcut in order, writes 1.txt,
        /// 2.txt and so on with its full run command. A link is created only when its file is
        /// missing; existing links already execute the same numbered file, so rewriting that file
        /// changes what they run.
        /// </summary>
        private static void _UpdateShortcuts(
                IEnumerable<Shortcut> shortcuts,
                RunTarget runTarget,
                string registrationId,
                bool allUsers,
                DeviceKeyId deviceKeyId,
                IEnumerable<string> flags,
                bool offlineMode,
                string defaultIconPath = null)
        {
            string iconDir = Path.Combine(Paths.Current.ShortcutsDir(allUsers), registrationId);

            SaveCommandTextFile(runTarget, registrationId, "DEFAULT", allUsers, deviceKeyId, flags);
            int index = 1;
            foreach (var shortcut in shortcuts)
            {
                // With no resource icon and no icon path, the default is used; if that is null
                // too, no icon is set on the link. A resource icon not yet saved is written as
                // "<index>.ico" beside the command files.
                if (!shortcut.HasIcon())
                {
                    shortcut.IconPath = defaultIconPath;
                }
                else if (string.IsNullOrEmpty(shortcut.IconPath))
                {
                    shortcut.SaveIcon(Path.Combine(iconDir, index.ToString() + ".ico"));
                }
                // Flags are appended in this order: base flags, then --startup-file, then "--" and
                // the target parameters.
                IEnumerable<string> allFlags = flags;
                if (!string.IsNullOrEmpty(shortcut.TargetPath))
                {
                    allFlags = allFlags.Concat(new string[] { string.Format("--startup-file={0}", shortcut.TargetPath) });
                }
                if (shortcut.TargetParameters != null && shortcut.TargetParameters.Any())
                {
                    allFlags = allFlags.Concat(new string[] { "--" }).Concat(shortcut.TargetParameters);
                }
                string shortcutTxtPath = SaveCommandTextFile(runTarget, registrationId,
                        index.ToString(), allUsers, deviceKeyId, allFlags);
                if (!LongFile.FileExists(shortcut.FilePath))
                {
                    AddShortcutCommandFile(offlineMode, shortcutTxtPath, shortcut.IconPath, shortcut.FilePath, shortcut.WindowStyle, shortcut.Description);
                }
                ++index;
            }
        }

        /// <summary>
        /// Builds "run --name=&lt;id&gt; [--device-key-id=...] &lt;run-target args&gt;
        /// &lt;flags&gt;" in that order and quotes it into one command line. It writes that line to
        /// the path from CmdLineFilePath, creating the folder first, and returns the path for a
        /// link to reference.
        /// </summary>
        public static string SaveCommandTextFile(
                RunTarget target,
                string registrationId,
                string shortcutName,
                bool allUsers,
                DeviceKeyId deviceKeyId,
                IEnumerable<string> flags)
        {
            var args = new List<string>() { "run" };
            args.Add("--name=" + registrationId);
            if (deviceKeyId != null)
                args.Add("--device-key-id=" + deviceKeyId.ToString());
            target.AddRunTargetArgs(args);
            foreach (var flag in flags)
            {
                args.Add(flag);
            }
            string shortcutTextPath = CmdLineFilePath(registrationId, shortcutName, allUsers);
            LongFile.CreateDirectory(LongFile.GetDirectoryName(shortcutTextPath), recursive: true);
            File.WriteAllText(shortcutTextPath, Braretro.Common.Shared.Util.ArgvToCommandLine(args));
            return shortcutTextPath;
        }

        /// <summary>
        /// Reads a command file back, drops arguments starting with "-", and parses the second
        /// remaining one as the image list. For example, "run --name=x A" leaves [run, A], so A is
        /// parsed; with fewer than two, an empty string is parsed.
        /// </summary>
        public static List<Image> GetShortcutImages(string shortCutTxt)
        {
            return ImageList.ParseImages(Braretro.Common.Utility.Util.CommandLineToArgs(File.ReadAllText(shortCutTxt))
              .Where(c => c.First() != '-')
              .ElementAtOrDefault(1) ?? "", allowBase: true).Value;
        }

        /// <summary>
        /// Returns the first argument in the command file that starts with "sha256:", or null if
        /// there is none.
        /// </summary>
        public static string GetShortcutConfigHash(string shortcut)
        {
            return Braretro.Common.Utility.Util.CommandLineToArgs(File.ReadAllText(shortcut))
             .Where(c => c.StartsWith("sha256:")).FirstOrDefault();
        }

        // Returns the directory that contains old-style shortcuts  that
        // we need to look for and clean up.
        public static string GetOldStartMenuDir(bool allusers)
        {
            return GetProgramsDir(allusers) + @"\Braretro.net\";
        }

        /// <summary>
        /// A null or empty shortcutName gives the flat "&lt;dir&gt;\&lt;id&gt;.txt" form, which
        /// UnregisterShortcuts deletes when no registration folder exists. Otherwise the path is
        /// "&lt;dir&gt;\&lt;id&gt;\&lt;name&gt;.txt", with a name such as DEFAULT or 1.
        /// </summary>
        public static string CmdLineFilePath(string registrationId, string shortcutName, bool allUsers)
        {
            var dir = Paths.Current.ShortcutsDir(allUsers);
            if (string.IsNullOrEmpty(shortcutName))
            {
                return Path.Combine(dir, registrationId + ".txt");
            }
            return Path.Combine(dir, registrationId, shortcutName + ".txt");
        }

        /// <summary>
        /// Uses DEFAULT.txt inside the registration folder when that folder exists; otherwise the
        /// flat "&lt;id&gt;.txt".
        /// </summary>
        public static string DefaultCmdLineFilePath(string registrationId, bool allUsers)
        {
            var dir = Paths.Current.ShortcutsDir(allUsers);
            string shortcutDirPath = Path.Combine(dir, registrationId);
            if (LongFile.DirectoryExists(shortcutDirPath))
            {
                return Path.Combine(shortcutDirPath, "DEFAULT.txt");
            }
            return Path.Combine(dir, registrationId + ".txt");
        }

        public static void AddShortcutCommandFile(bool offlineMode, string commandFile, string iconLocation,
            string shortcutFile, int windowStyle = 1, string description = "")
        {
            // The command file path is wrapped in quotes, so a path with spaces stays a single
            // argument to execute.
            var fullCmd = "execute \"" + commandFile + "\" --TURBODOMAIN=" + Settings.Current.ServiceTopology.Domain
                + " --TURBOLAUNCHER=install --";
            AddShortcutCommand(offlineMode, fullCmd, iconLocation, shortcutFile, windowStyle, description);
        }

        public static void AddShortcutCommand(bool offlineMode, string cmdLine, string iconLocation,
            string shortcutFile, int windowStyle = 1, string description = "")
        {
            // The parent folder must exist before the shell can save the link there.
            LongFile.CreateDirectory(Path.GetDirectoryName(shortcutFile));
            // CreateShortcut on the WSH shell returns a link object for the path; nothing is
            // written to disk until Save is called.
            var shell = new IWshRuntimeLibrary.WshShell();
            var shortcut = shell.CreateShortcut(shortcutFile) as IWshRuntimeLibrary.IWshShortcut;
            // In offline mode the target is run with the command as given; otherwise the play
            // target receives "braretro " followed by the command.
            shortcut.Arguments = offlineMode ? cmdLine : "braretro " + cmdLine;
            // Offline mode points the link at the path from GetBraretroWPathForPersist; online
            // mode uses GetBraretroPlayPathForPersist.
            shortcut.TargetPath = offlineMode ? Util.GetBraretroWPathForPersist() : Util.GetBraretroPlayPathForPersist();
            shortcut.WindowStyle = windowStyle;
            if (!string.IsNullOrEmpty(description))
            {
                shortcut.Description = description;
            }
            if (!string.IsNullOrEmpty(iconLocation))
            {
                shortcut.IconLocation = iconLocation;
            }
            // The working directory is stored as an environment-variable string, which the shell
            // expands when the link starts.
            shortcut.WorkingDirectory = "%HOMEDRIVE%%HOMEPATH%";
            shortcut.Save();
            // Tells the shell that something changed, so Explorer shows the new link.
            NotifyExplorer();
        }

        /// <summary>
        /// Handles two layouts. With a registration folder, every link in its manifest is deleted,
        /// emptied parent folders are pruned, and the folder is removed together with its command
        /// files and icons. Without one, the flat links and the "&lt;id&gt;.txt" file are deleted.
        /// </summary>
        public static void UnregisterShortcuts(string shortcutName, bool allUsers)
        {
            var shortcutDir = Path.Combine(Paths.Current.ShortcutsDir(allUsers), shortcutName);
            if (LongFile.DirectoryExists(shortcutDir))
            {
                var manifestPath = Path.Combine(shortcutDir, "shortcuts.json");
                if (LongFile.FileExists(manifestPath))
                {
                    var shortcuts = JsonConvert.DeserializeObject<IEnumerable<Shortcut>>(File.ReadAllText(manifestPath));
                    foreach (var shortcut in shortcuts)
                    {
                        // Deleting a link can leave its Start-menu subfolder empty, so parent
                        // folders are pruned upward, stopping before any shell root.
                        LongFile.DeleteFile(shortcut.FilePath);
                        _DeleteEmptyDirIf(Path.GetDirectoryName(shortcut.FilePath));
                    }
                }
                LongFile.DeleteDirectory(shortcutDir, recursive: true, ignoreNotExists: true);
            }
            else
            {
                // Remove older-style shortcuts (a platform without a Programs folder, as under Mono, has none)
                if (Braretro.Common.Utility.Util.IsWindows) LongFile.DeleteFile(Path.Combine(GetProgramsDir(allUsers), shortcutName) + ".lnk");
                var oldStartMenuDir = Braretro.Common.Utility.Util.IsWindows ? GetOldStartMenuDir(allUsers) : null;
                if (LongFile.DirectoryExists(oldStartMenuDir))
                {
                    LongFile.DeleteFile(Path.Combine(oldStartMenuDir, shortcutName) + ".lnk");
                }
                LongFile.DeleteFile(CmdLineFilePath(shortcutName, null, allUsers));
            }
            // Tries to remove the shortcuts base folder as well; this succeeds only when it is
            // empty.
            _CleanUpShortcutDirs(allUsers);
        }

        private static void _DeleteEmptyDirIf(string path)
        {
            // Recursion stops at the first folder that is not empty, at a missing folder, or at a
            // shell root, which is never removed.
            if (string.IsNullOrEmpty(path) || !LongFile.DirectoryExists(path) || _IsShellRoot(path))
            {
                return;
            }
            var contents = LongFile.GetFilesAndDirectories(path, "*");
            if (!contents.Any())
            {
                LongFile.DeleteDirectory(path, recursive: false, ignoreNotExists: false);
                _DeleteEmptyDirIf(Path.GetDirectoryName(path));
            }
        }

        /// <summary>
        /// Compares the path with the per-user and common Programs and Desktop folders and the
        /// per-user SendTo, ignoring case and trailing backslashes. Each Get*Dir call also creates
        /// its folder if missing.
        /// </summary>
        private static bool _IsShellRoot(string path)
        {
            var trimmed = path.TrimEnd('\\');
            var roots = new[] { GetProgramsDir(false), GetProgramsDir(true), GetDesktopDir(false), GetDesktopDir(true), GetSendToDir(false) };
            return roots.Any(r => !string.IsNullOrEmpty(r) && string.Equals(r.TrimEnd('\\'), trimmed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Deletes each recorded link. A path leaves RegisteredShortcuts when its file is already
        /// gone or DeleteFile reports success, so a link that failed to delete stays recorded.
        /// </summary>
        public static void UnregisterShortcuts(ContainerMeta container)
        {
            if (container.RegisteredShortcuts == null || container.RegisteredShortcuts.Count == 0)
            {
                return;
            }
            var flagsForRemoval = new HashSet<string>();
            foreach (var s in container.RegisteredShortcuts)
            {
                if (!LongFile.FileExists(s) || LongFile.DeleteFile(s))
                {
                    flagsForRemoval.Add(s);
                }
            }
            container.RegisteredShortcuts.ExceptWith(flagsForRemoval);

            // The icon folder is removed only when no recorded links remain, since any remaining
            // link may still use its .ico files.
            if (!container.RegisteredShortcuts.Any())
            {
                string myIconDir = Path.Combine(Paths.Current.ShortcutsDir(false), container.Id);
                if (LongFile.DirectoryExists(myIconDir))
                {
                    LongFile.DeleteDirectory(myIconDir, recursive: true, ignoreNotExists: true);
                }
            }
            _CleanUpShortcutDirs(allUsers: false);
        }

        /// <summary>
        /// The non-recursive delete removes the shortcuts base folder only when it is empty. Any
        /// exception it throws is logged as a warning and does not stop unregistration.
        /// </summary>
        private static void _CleanUpShortcutDirs(bool allUsers)
        {
            string shortscutDir = Paths.Current.ShortcutsDir(allUsers);
            try
            {
                LongFile.DeleteDirectory(shortscutDir, recursive: false, ignoreNotExists: false);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failure when cleaning shortcut dir {0}: {1}", shortscutDir, e);
            }
            NotifyExplorer();
        }


        /// <summary>
        /// Sends a shell change notification with both item pointers null, so Explorer refreshes
        /// its views after links are created or deleted.
        /// </summary>
        private static void NotifyExplorer()
        {
            Shell32API.SHChangeNotify(0x7FFFFFFF, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
