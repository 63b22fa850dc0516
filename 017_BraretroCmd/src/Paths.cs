/*
 * Derives the folder and file locations the client uses from one root directory. The static
 * constructor builds Current from the root environment variable or the per-profile default, and
 * computes the ProgramFiles install path. CurrentAllUsers is built from shared storage on first
 * read. The settings-aware constructor lets stored settings move the storage, sandbox and image
 * folders. The FromSandbox helpers work from an existing sandbox path alone, and methods with an
 * allUsers flag switch to the machine-wide shared storage.
 */
using System;
using System.IO;
using System.Reflection;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd
{
    /// <summary>
    /// Catch all utility for initializing and working with the full set of paths as used by the Desktop and CLI clients.
    /// </summary>
    public class Paths
    {
        /// <summary>
        /// Folder name appended under each base location, giving for example
        /// &lt;base&gt;\Braretro\Containers in GetContainersRoot.
        /// </summary>
        public const String ClientInstallHiveName = "Braretro";

        /// <summary>
        /// Per-user install location: the local application data folder plus the hive name.
        /// </summary>
        public static readonly String ClientInstallPathAppData = System.IO.Path.Combine(
            System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ClientInstallHiveName);

        /// <summary>
        /// Assigned only in the static constructor, after the process bitness check.
        /// </summary>
        public static readonly String ClientInstallPathProgramFiles;

        /// <summary>
        /// Instance used by static helpers through Current. It is volatile so that a replacement
        /// made by the setter or by SetCurrentPathsRootToAllUsers is seen by other threads.
        /// </summary>
        private static volatile Paths _current;

        /// <summary>
        /// Cached all-users instance, null until CurrentAllUsers is first read.
        /// </summary>
        private static volatile Paths _currentAllUsers;

        /// <summary>
        /// When non-null, it replaces the CommonApplicationData-based shared storage for every
        /// all-users path read after it is set.
        /// </summary>
        private static volatile String _allUsersSharedStorageOverride;

        /// <summary>
        /// Runs SetPathsRoot(null) first, so Current honours the root environment variable. No
        /// shared-storage override can exist yet at that point, so settings load against the
        /// default all-users location.
        /// </summary>
        static Paths()
        {
            _current = SetPathsRoot(null);

            String programFilesPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (IntPtr.Size == 8)
            {
                // 64-bit process, return Program Files (x86) location; a system without that
                // variable (not Windows) keeps the ProgramFiles folder.
                programFilesPath = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? programFilesPath;
            }
            ClientInstallPathProgramFiles = System.IO.Path.Combine(programFilesPath, ClientInstallHiveName);
        } 

        /// <summary>
        /// Sits directly under RootDir, not under the storage or repository folders that settings
        /// can move.
        /// </summary>
        public string DeviceLoginCacheFile { get { return Path.Combine(RootDir, "device-login-cache.json"); } }
        public String AssemblyCacheDir { get; private set; }

        public String ImagesDir { get; private set; }

        public Settings Settings { get; private set; }

        /// <summary>
        /// The root where the paths should be fixed
        /// </summary>
        public string RootDir { get; private set; }

        public string RepoRootDir { get; private set; }

        public string LocalRepoRootDir { get; private set; }

        public string AllUsersRepoRootDir { get; private set; }

        public string SandboxRootDir { get; private set; }

        /// <summary>
        /// Machine-wide root: the override when one was set, otherwise
        /// &lt;CommonApplicationData&gt;\Braretro\Containers. It is recomputed on every read.
        /// </summary>
        protected static String AllUsersSharedStorage
        {
            get
            {
                if (_allUsersSharedStorageOverride != null)
                {
                    return _allUsersSharedStorageOverride;
                }

                return GetContainersRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
        }
        /// <summary>
        /// Follows AllUsersSharedStorage, so a later override changes it on the next read.
        /// </summary>
        public static String AllUsersSharedImageRepoPath
        {
            get { return Path.Combine(AllUsersSharedStorage, "repo"); }
        }
        public static Paths Current
        {
            get { return _current; }
            set { _current = value; }
        }
        /// <summary>
        /// Built from AllUsersSharedStorage on the first read and then kept. An override set after
        /// that first read does not change this instance.
        /// </summary>
        public static Paths CurrentAllUsers
        {
            get {
                if (_currentAllUsers == null)
                {
                    _currentAllUsers = SetPathsRoot(AllUsersSharedStorage);
                }
                return _currentAllUsers; 
            }
        }
        /// <summary>
        /// Uses the settings-free constructor with the per-profile default root. It skips the root
        /// and repository environment variables and any stored settings.
        /// </summary>
        public static Paths CreateDefault()
        {
            return new Paths(GetContainersRoot(GetUserProfilePath()));
        }

        /// <summary>
        /// With allUsers the file lives in shared storage, otherwise under RootDir, which settings
        /// never move.
        /// </summary>
        public String DeviceKeysFile(bool allUsers = false)
        {
            var filename = "device-keys.json";
            if (allUsers) { return Path.Combine(AllUsersSharedStorage, filename); }
            return Path.Combine(RootDir, filename);
        }

        /// <summary>
        /// Resolves through GetContainerSandboxPath, so an empty id throws before anything is
        /// combined.
        /// </summary>
        public String GetContainerMetaPath(String containerId)
        {
            return Path.Combine(GetContainerSandboxPath(containerId), "meta.json");
        }

        public String GetContainerConfigPath(String containerId)
        {
            return Path.Combine(GetContainerSandboxPath(containerId), "config.xappl");
        }

        /// <summary>
        /// The FromSandbox helpers take a sandbox folder instead of a container id, so they need no
        /// Paths instance. Each one throws ArgumentException on a null or empty path.
        /// </summary>
        public static String GetMetaPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "meta.json");
        }

        /// <summary>
        /// Produces &lt;SandboxRootDir&gt;\&lt;id&gt;\local. GetLocalMetaPath and GetLocalModsPath
        /// append meta or modified to it.
        /// </summary>
        public String GetLocalSandboxPath(String containerId)
        {
            String sandboxPath = GetContainerSandboxPath(containerId);
            return GetLocalSandboxPathFromSandbox(sandboxPath);
        }

        public String GetLocalSandboxPathFromSandbox(String sandboxPath)
        {
            return Path.Combine(sandboxPath, "local");
        }

        public String GetLocalMetaPath(String containerId)
        {
            return Path.Combine(GetLocalSandboxPath(containerId), "meta");
        }

        public static String GetLocalMetaPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "local", "meta");
        }

        public String GetLocalModsPath(String containerId)
        {
            return Path.Combine(GetLocalSandboxPath(containerId), "modified");
        }

        public static String GetLocalModsPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "local", "modified");
        }

        /// <summary>
        /// Roaming folders sit beside local: &lt;sandbox&gt;\roaming\meta and
        /// &lt;sandbox&gt;\roaming\modified.
        /// </summary>
        public String GetRoamingMetaPath(String containerId)
        {
            return Path.Combine(GetContainerSandboxPath(containerId), "roaming", "meta");
        }

        public static String GetRoamingMetaPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "roaming", "meta");
        }

        public String GetRoamingModsPath(String containerId)
        {
            return Path.Combine(GetContainerSandboxPath(containerId), "roaming", "modified");
        }

        public static String GetRoamingModsPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "roaming", "modified");
        }

        public String GetLogsPath(String containerId)
        {
            return Path.Combine(GetContainerSandboxPath(containerId), "logs");
        }

        public static String GetLogsPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "logs");
        }

        /// <summary>
        /// Screenshots go under the logs folder: &lt;sandbox&gt;\logs\ScreenCapture.
        /// </summary>
        public static String GetScreenshotsPathFromSandbox(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(GetLogsPathFromSandbox(sandboxPath), "ScreenCapture");
        }

        /// <summary>
        /// Name of the diagnostic log file written for the given process.
        /// </summary>
        /// <param name="pid">The process ID of the process whose log is named</param>
        /// <returns>A name of a file to create</returns>
        public static String CombineLogDiagnosticFilename(UInt32 pid)
        {
            // Lower-case hex without padding: pid 255 gives xclog_0xff.txt and pid 4096 gives
            // xclog_0x1000.txt.
            return String.Format("xclog_0x{0:x}.txt", pid);
        }

        /// <summary>
        /// Used to create a diagnostic file that the VM stored contents into a separate file from
        /// the xclog_0x%x.txt* series files.
        /// </summary>
        /// <param name="pid">The process ID of the process whose buffer should be read</param>
        /// <returns>A name of a file to create</returns>
        public static String CombineLogStreamFilename(UInt32 pid)
        {
            // This format matches the xclog_0x{0:x}.txt* files
            return String.Format("xcstream_0x{0:x}.txt", pid);
        }

        /// <summary>
        /// Every container-id method goes through here, so a null or empty id throws
        /// ArgumentException instead of yielding the sandboxes folder itself.
        /// </summary>
        public String GetContainerSandboxPath(String containerId)
        {
            if (String.IsNullOrEmpty(containerId)) { throw new ArgumentException("containerId"); }
            return Path.Combine(SandboxRootDir, containerId);
        }

        /// <summary>
        /// Takes the last path component, the inverse of GetContainerSandboxPath:
        /// &lt;SandboxRootDir&gt;\abc yields abc.
        /// </summary>
        public static String GetContainerIdFromSandboxPath(String sandboxPath)
        {
            return LongFile.GetFileName(sandboxPath);
        }

        /// <summary>
        /// Resolved next to the executing assembly rather than under any root.
        /// </summary>
        public static String GetBraretroPlayAppPath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BraretroPlay.exe");
        }

        /// <summary>
        /// A system account reads the machine-wide CommonApplicationData folder. Any other account
        /// uses its own local application data.
        /// </summary>
        public static String GetUserProfilePath()
        {
            return Util.IsSystemAccount() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static String GetContainersRoot(String profilePath)
        {
            return Path.Combine(profilePath, ClientInstallHiveName, "Containers");
        }

        /// <summary>
        /// Same placement as DeviceKeysFile: shared storage for allUsers, otherwise RootDir.
        /// </summary>
        public String UserFile(bool allUsers = false)
        {
            var filename = "user.json";
            if (allUsers) { return Path.Combine(AllUsersSharedStorage, filename); }
            return Path.Combine(RootDir, filename);
        }

        public String ImageHeaderStorageDir()
        {
            return Path.Combine(RepoRootDir, "headers");
        }

        /// <summary>
        /// Unlike the RootDir files, the installation, shortcuts and fonts locations use
        /// RepoRootDir, which the repository environment variable or the StoragePath setting can
        /// move.
        /// </summary>
        public String InstallationStorageDir(bool allUsers = false)
        {
            var root = allUsers ? AllUsersSharedStorage : RepoRootDir;
            return Path.Combine(root, "installation");
        }

        /// <summary>
        /// SettingsFileByRoot is static so that SetPathsRoot can locate the settings before any
        /// instance exists.
        /// </summary>
        public String SettingsFile(bool allusers = false)
        {
            if (allusers)
            {
                return SettingsFileByRoot(AllUsersSharedStorage);
            }

            return SettingsFileByRoot(RootDir);
        }

        public static String SettingsFileByRoot(String rootDir)
        {
            return Path.Combine(rootDir, "settings.json");
        }

        public String ShortcutsDir(bool allUsers = false)
        {
            var root = allUsers ? AllUsersSharedStorage : RepoRootDir;
            return Path.Combine(root, "shortcuts");
        }

        /// <summary>
        /// Adds a subscriptions subfolder: &lt;root&gt;\subscriptions\subscriptions.json.
        /// </summary>
        public String SubscriptionsFile(bool allUsers = false)
        {
            var filename = "subscriptions.json";
            if (allUsers) { return Path.Combine(AllUsersSharedStorage, "subscriptions", filename); }
            return Path.Combine(RootDir, "subscriptions", filename);
        }

        /// <summary>The manifest of fonts that installed containers registered.</summary>
        public String FontsFile(bool allUsers = false)
        {
            var root = allUsers ? AllUsersSharedStorage : RepoRootDir;
            return Path.Combine(root, "installation", "fonts.json");
        }

        /// <summary>The local image repository folder, which holds the images and the caches beside them.</summary>
        public String RepoDir { get { return LocalRepoRootDir; } }

        /// <summary>Executables pre-cached out of images, under the repository folder.</summary>
        public String ExecutablesCacheDir { get { return Path.Combine(RepoDir, "assemblies"); } }

        /// <summary>
        /// Same rule again: shared storage for allUsers, otherwise RootDir.
        /// </summary>
        public String TrustedSourcesFile(bool allUsers = false)
        {
            var filename = "trusted-sources.json";
            if (allUsers) { return Path.Combine(AllUsersSharedStorage, filename); }
            return Path.Combine(RootDir, filename);
        }
        
        /// <summary>
        /// Chooses the root in this order: the argument, then the root environment variable if it
        /// is an absolute path, then the per-profile default. It then loads settings and passes the
        /// repository override to the settings-aware constructor.
        /// </summary>
        public static Paths SetPathsRoot(String root)
        {
            using (Tracer.Current.StartTraceScope("Paths._InitializeDefault", "Initializing paths"))
            {
                if (String.IsNullOrEmpty(root))
                {
                    // Allow setting the root as a environment variable
                    root = EnvVars.GetEnvVar(EnvVars.TURBOROOT);
                    // A relative value is dropped with a warning and falls through to the default
                    // root below.
                    if (!String.IsNullOrEmpty(root) && !Path.IsPathRooted(root))
                    {
                        root = String.Empty;
                        LogManager.Current.Trace(
                            LogManager.TraceLevel.Warning,
                            "Invalid " + String.Join("/", EnvVars.TURBOROOT) + " path");
                    }
                }

                if (String.IsNullOrEmpty(root))
                {
                    // Default to using the ProgramData for the current user and appending
                    // /Containers to the path
                    root = GetContainersRoot(GetUserProfilePath());
                }

                LogManager.Current.Trace(LogManager.TraceLevel.Trace,
                    "The root for running containers is: {0}", root);

                String repoRootOverride = EnvVars.GetEnvVar(EnvVars.TURBOREPO);
                // The first file is the settings under the chosen root and the second is the
                // all-users settings file. Settings.Load decides how the two combine.
                var settings = Settings.Load(SettingsFileByRoot(root), SettingsFileByRoot(AllUsersSharedStorage));
                
                return new Paths(root, settings, repoRootOverride);
            }
        }

        public static void SetCurrentPathsRootToAllUsers()
        {
            // Builds or reuses the cached all-users instance and makes it Current.
            _current = Paths.CurrentAllUsers;
        }

        /// <summary>
        /// Affects only later reads of the shared path. A CurrentAllUsers instance that was already
        /// built keeps its directories.
        /// </summary>
        public static void SetAllUsersSharedStorageOverride(String path)
        {
            _allUsersSharedStorageOverride = path;
        }

        /// <summary>
        /// Places everything under rootDir (repo, images, assemblies and sandboxes) with default
        /// Settings and no overrides.
        /// </summary>
        public Paths(String rootDir)
        {
            Settings = new Settings();
            RootDir = rootDir;
            RepoRootDir = RootDir;
            LocalRepoRootDir = Path.Combine(RepoRootDir, "repo");
            ImagesDir = Path.Combine(LocalRepoRootDir, "images");
            AssemblyCacheDir = Path.Combine(LocalRepoRootDir, "assemblies");
            SandboxRootDir = Path.Combine(rootDir, "sandboxes");
        }
        
        /// <summary>
        /// Precedence works as follows. StoragePath replaces rootDir as the base, and SandboxPath
        /// replaces that base for sandboxes only. repoRootOverride replaces the base for
        /// RepoRootDir, and ImagePath replaces the repo folder outright. RootDir always stays
        /// rootDir. For example, StoragePath D:\data alone gives D:\data\sandboxes and
        /// D:\data\repo\images.
        /// </summary>
        public Paths(String rootDir, Settings settings, String repoRootOverride = null)
        {
            Settings = settings;
            RootDir = rootDir;

            var basePath = rootDir;
            if (!String.IsNullOrEmpty(settings.StoragePath))
            {
                basePath = settings.StoragePath;
            }

            string storagePath;
            if (!String.IsNullOrEmpty(settings.SandboxPath))
            {
                storagePath = settings.SandboxPath;
            }
            else
            {
                storagePath = basePath;
            }
            SandboxRootDir = Path.Combine(storagePath, "sandboxes");

            var repoPath = basePath;
            // The override moves RepoRootDir and the default repo folder, but not the sandboxes.
            if (!String.IsNullOrEmpty(repoRootOverride))
            {
                repoPath = repoRootOverride;
            }
            
            RepoRootDir = repoPath;
            
            // ImagePath is used as the repo folder itself, so images land in <ImagePath>\images
            // rather than <ImagePath>\repo\images.
            if (!String.IsNullOrEmpty(settings.ImagePath))
            {
                LocalRepoRootDir = settings.ImagePath;
            }
            else
            {
                LocalRepoRootDir = Path.Combine(repoPath, "repo");
            }
            ImagesDir = Path.Combine(LocalRepoRootDir, "images");
            AssemblyCacheDir = Path.Combine(LocalRepoRootDir, "assemblies");
        }

        public static string UrlCombine(string a, string b)
        {
            // http://stackoverflow.com/questions/372865/path-combine-for-urls
            // http://stackoverflow.com/questions/5575423/is-a-slash-safe-for-folders-and-files-in-amazon-s3
            a = a.TrimEnd('/');
            b = b.TrimStart('/');

            // If either part is blank after trimming, the other trimmed part is returned alone, so
            // no stray leading or trailing slash is added.
            if (String.IsNullOrWhiteSpace(a)) { return b; }
            if (String.IsNullOrWhiteSpace(b)) { return a; }

            return a + '/' + b;
        }
    }
}
