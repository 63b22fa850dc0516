/*
 * Mounts cloud storages as local paths by starting one turbodrive-x64 process per storage on top
 * of WinFsp, and tears those mounts down again. Mount calls MountStorage for each storage token.
 * MountStorage writes a credentials file, makes sure the target drive letter exists as a DOS
 * device, picks a unique mount path and starts the process. Mount then packs the created volumes,
 * process ids and credentials file paths into a binary blob. Unmount reads that blob back in the
 * same order, stops each process with Ctrl+C, deletes the credentials files and removes the
 * volumes Mount created. LocalOneDriveBraretroDrive reuses the DosDeviceNativeApi calls to map T:
 * straight to a local folder.
 */
using Newtonsoft.Json.Linq;
using System;
using Braretro.Common.Utility;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Braretro.Common.Logging;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.BraretroDrive
{
    /// <summary>
    /// Result of a mount. EngineInfo is the opaque blob that the matching Unmount expects back
    /// unchanged, and MountPaths lists only the paths that were actually mounted.
    /// </summary>
    public struct MountResult
    {
        public readonly byte[] EngineInfo;
        public readonly IEnumerable<string> MountPaths;

        public MountResult(byte[] engineInfo, IEnumerable<string> mountPaths)
        {
            EngineInfo = engineInfo;
            MountPaths = mountPaths;
        }
    }

    internal static class CloudBraretroDrive
    {
        /// <summary>
        /// Ctrl+C event code for GenerateConsoleCtrlEvent; ATTACH_PARENT_PROCESS makes
        /// AttachConsole rejoin the console of this process's parent.
        /// </summary>
        private const int CTRL_C_EVENT = 0;
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        /// <summary>
        /// Asks a console process to exit as if Ctrl+C were pressed, which lets it shut down
        /// cleanly, unlike a plain Kill. A process can belong to only one console, so this process
        /// leaves its own console, attaches to the target's, sends the event and waits, then
        /// rejoins its parent's console.
        /// </summary>
        private static void StopWithCtrlC(Process process)
        {
            FreeConsole();
            if (!AttachConsole((uint)process.Id))
            {
                // The target's console cannot be joined, so this process takes its parent's
                // console back and falls back to a hard kill.
                AttachConsole(ATTACH_PARENT_PROCESS);
                process.Kill();
                return;
            }

            // A null handler with add=true makes this process ignore Ctrl+C, so the event sent
            // next does not also terminate the caller.
            SetConsoleCtrlHandler(IntPtr.Zero, true);
            try
            {
                // Process group 0 sends the event to every process attached to the current
                // console, which at this point is the target's console.
                GenerateConsoleCtrlEvent((uint)CTRL_C_EVENT, 0);
                process.WaitForExit();
            }
            finally
            {
                // Restores the console state even if sending or waiting throws, and turns Ctrl+C
                // handling back on for this process last.
                FreeConsole();
                AttachConsole(ATTACH_PARENT_PROCESS);
                SetConsoleCtrlHandler(IntPtr.Zero, false);
            }
        }
        /// <summary>
        /// Process name without extension. It builds the executable path, and Unmount uses it to
        /// check that a stored pid still belongs to a drive process before signalling it.
        /// </summary>
        private const string CSharpBraretroDriveProcessName = "turbodrive-x64";
        private static readonly string defaultBraretroDriveProcessName;

        static CloudBraretroDrive()
        {
            defaultBraretroDriveProcessName = CSharpBraretroDriveProcessName;
        }

        // Fail-fast to avoid swallowing scenarios where winfsp service/driver are
        // disabled
        public static bool IsAvailable()
        {
            // Returns false on a 32-bit OS before WMI is queried.
            if (!Environment.Is64BitOperatingSystem) return false;

            // Looks up the WinFsp driver through WMI. A missing entry, or a StartMode of disabled
            // in any letter case, makes the method return false.
            var query = new SelectQuery("Win32_SystemDriver") { Condition = "Name = 'WinFsp'" };
            var searcher = new ManagementObjectSearcher(query);

            var winfspService = searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
            return winfspService != null &&
                !string.Equals((string)winfspService["StartMode"], "disabled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the shared parent of every per-storage data directory, creating it if needed;
        /// CreateDirectory does nothing when the directory already exists.
        /// </summary>
        private static string GetDataDirectoryPath()
        {
            var dataDir = System.IO.Path.Combine(TempDir.TempDirLocation, "braretro-drive");
            System.IO.Directory.CreateDirectory(dataDir);
            return dataDir;
        }

        /// <summary>
        /// Mounts every storage in the list and returns the blob Unmount needs. A storage that
        /// throws is logged and skipped, so the result can hold fewer mounts than tokens, or none.
        /// </summary>
        public static MountResult Mount(string userName, string braretroTicket, List<JToken> storageAccessTokensJson)
        {
            using (var engineData = new MemoryStream())
            using (var writer = new BinaryWriter(engineData, Encoding.UTF8))
            {
                var dataDir = GetDataDirectoryPath();
                var storageTokenFiles = new List<string>(storageAccessTokensJson.Count);
                var objfsPids = new List<int>(storageAccessTokensJson.Count);
                // Mount paths are compared without regard to case, so storages named Reports and
                // reports get distinct paths.
                var usedMountPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var addedVolumeMounts = new HashSet<VolumeMountInfo>();
                var createdMounts = new List<string>();
                // Data directories in use after this run; every other subdirectory of dataDir is
                // deleted below.
                var usedDataDirs = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

                foreach (var storageAccessTokenJson in storageAccessTokensJson)
                {
                    try
                    {
                        // storageTokenFiles and objfsPids are appended together, and only after
                        // MountStorage returns. They therefore keep the same length and order,
                        // which the blob layout below relies on.
                        var storageMount = MountStorage(dataDir, userName, braretroTicket, storageAccessTokenJson, usedMountPaths, addedVolumeMounts);
                        createdMounts.Add(storageMount.MountPath);
                        usedDataDirs.Add(storageMount.DataDirectoryPath);
                        storageTokenFiles.Add(storageMount.StorageTokenHolderFilePath);
                        objfsPids.Add(storageMount.ObjfsProcessId);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Current.Trace(
                          LogManager.TraceLevel.Error,
                          "Exception occured while mounting the {0} storage (Id: {1}). Ex: {2}",
                          storageAccessTokenJson.Value<string>("service"),
                          storageAccessTokenJson.Value<string>("id"),
                          ex);
                    }
                }

                // Clean up unused dirs
                foreach (var existingDir in Directory.EnumerateDirectories(dataDir))
                {
                    // EnumerateDirectories returns dataDir joined with each name, the same form
                    // MountStorage builds. A directory of a storage that is no longer listed, or
                    // that failed during this run, is therefore removed.
                    if (!usedDataDirs.Contains(existingDir))
                    {
                        try
                        {
                            // A delete that fails is only logged, and cleanup continues with the
                            // next directory.
                            Directory.Delete(existingDir, recursive: true);
                        }
                        catch (Exception exception)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Error while removing unused mount path: '{0}', error: {1}", existingDir, exception);
                        }
                    }
                }

                // Blob layout: the volume count, then the letter and temp directory of each
                // volume, then the mount count, that many pids and that many credentials file
                // paths. One created volume and two storages give 1, T:, dir, 2, pid1, pid2,
                // file1, file2, with each string carrying BinaryWriter's length prefix. Unmount
                // must read in exactly this order.
                writer.Write(addedVolumeMounts.Count);
                foreach (var addedVolumeMount in addedVolumeMounts)
                {
                    writer.Write(addedVolumeMount.VolumeLetter);
                    writer.Write(addedVolumeMount.VolumeTempMountDir);
                }

                // One count covers both the pid list and the file list, because the two lists
                // always grow together in the loop above.
                writer.Write(storageTokenFiles.Count);
                foreach (var objfsPid in objfsPids)
                {
                    writer.Write(objfsPid);
                }

                foreach (var storageTokenFile in storageTokenFiles)
                {
                    writer.Write(storageTokenFile);
                }

                // Flush pushes any buffered bytes into the MemoryStream before ToArray copies them
                // out.
                writer.Flush();

                return new MountResult(engineData.ToArray(), createdMounts);
            }
        }

        /// <summary>
        /// A drive letter that MountStorage defined, plus the empty temp directory it points to.
        /// Struct equality compares both fields, so the HashSets keep each pair only once.
        /// </summary>
        private struct VolumeMountInfo
        {
            public readonly string VolumeLetter;
            public readonly string VolumeTempMountDir;

            public VolumeMountInfo(string letter, string tempMountDir)
            {
                VolumeTempMountDir = tempMountDir;
                VolumeLetter = letter;
            }
        }

        /// <summary>
        /// What MountStorage hands back to Mount, both for building the blob and for the data
        /// directory cleanup.
        /// </summary>
        private struct StorageMountInfo
        {
            public int ObjfsProcessId;
            public string StorageTokenHolderFilePath;
            public string MountPath;
            public string DataDirectoryPath;
        }

        /// <summary>
        /// Maps a service key to a display name, ignoring case. An unknown key is returned
        /// unchanged (myservice stays myservice), and null or empty becomes Braretro Drive.
        /// MountStorage calls this when a storage has no mountName.
        /// </summary>
        public static string ServiceNameToDisplayName(string serviceName)
        {
            var displayName = serviceName;
            if ("onedrive".Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            {
                displayName = "OneDrive";
            }
            else if ("dropbox".Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            {
                displayName = "Dropbox";
            }
            else if ("googledrive".Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            {
                displayName = "Google Drive";
            }
            else if ("filr".Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            {
                displayName = "Filr";
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = "Braretro Drive";
            }

            return displayName;
        }

        /// <summary>
        /// Starts one drive process for a single storage and returns its details. It throws if the
        /// mount name's root is not a drive letter or if the process cannot start. It adds to
        /// usedMountPaths and addedVolumeMounts, which Mount shares across all storages, so later
        /// storages see the choices made for earlier ones.
        /// </summary>
        private static StorageMountInfo MountStorage(string dataDir, string userName, string braretroTicket, JToken tokenJson,
          ISet<string> usedMountPaths, ISet<VolumeMountInfo> addedVolumeMounts)
        {
            // A missing JSON field comes back as null; id and service become part of the file and
            // directory names below.
            string id = tokenJson.Value<string>("id");
            string service = tokenJson.Value<string>("service");
            string mountName = tokenJson.Value<string>("mountName");
            string oneDriveId = tokenJson.Value<string>("oneDriveId");

            // WinFsp doesn't pass command-line arguments to the file system process,
            // so we need the token holder as an intermediary
            string storageTokenHolderFilePath = Path.Combine(Path.GetTempPath(),
              string.Format(".{0}.{1}.token", id, service));
            // Builds one key="value" line per setting, with no newline after the last one. For id
            // 42 and service s1, the file is .42.s1.token in the temp folder.
            var holderBuilder = new StringBuilder();
            var apiUri = Braretro.Cmd.Settings.Current.ServiceTopology.GetApiWebServiceWithFallback(isFallBack: true);
            holderBuilder.AppendFormat("braretro_api_server=\"{0}\"", apiUri.AbsoluteUri)
              .AppendLine();
            holderBuilder.AppendFormat("braretro_user=\"{0}\"", userName)
              .AppendLine();
            holderBuilder.AppendFormat("braretro_ticket=\"{0}\"", braretroTicket)
              .AppendLine();
            holderBuilder.AppendFormat("storage_id=\"{0}\"", id);
            // WriteAllText replaces any earlier holder file for the same id and service.
            File.WriteAllText(storageTokenHolderFilePath, holderBuilder.ToString());

            // Deal with the storages without mountName (probably saved from an earlier
            // Braretro Drive version)
            if (string.IsNullOrEmpty(mountName))
            {
                mountName = ServiceNameToDisplayName(service);
            }

            // Example: mountName reports gives T:\reports and volumeLetter T:. A UNC name has no
            // drive letter, so it is rejected below.
            string mountPath = SanitizeMountPath(mountName);
            string volumeLetter = GetDriveLetter(mountPath);
            if (volumeLetter == null)
            {
                throw new System.ArgumentException(string.Format("mountName {0} given had an illegal root. Path root be a drive letter (ex. T: or C:) or unrooted (eg. myfolder/files).", mountName));
            }

            // If the letter is not yet a DOS device, it is defined over a fresh empty directory
            // and recorded so that Unmount can remove it. A letter that already exists is left
            // alone and not recorded.
            if (!DosDeviceNativeApi.VolumeExists(volumeLetter))
            {
                // A temporary directory needs to be created such that it will recieve the
                // mount identifier when mounted. If it's any other directory, that folder will
                // be the mount target and will also be *removed* upon unmount (even if we try
                // to re-create it afterwards)
                var emptyTempDir = new TempDir();
                DosDeviceNativeApi.CreateVolume(volumeLetter, emptyTempDir.Path);
                addedVolumeMounts.Add(new VolumeMountInfo(volumeLetter, emptyTempDir.Path));
            }

            int repeats = 1;
            // Resolves clashes with earlier storages in the same Mount call. If T:\reports is
            // taken, T:\reports-1 is tried, then T:\reports-2, each time suffixing the sanitized
            // base name rather than the previous attempt.
            while (usedMountPaths.Contains(mountPath))
            {
                mountPath = Path.Combine(SanitizeMountPath(mountName) + "-" + repeats);
                ++repeats;
            }
            usedMountPaths.Add(mountPath);

            string[] mountPathDirs = mountPath.Split(Path.DirectorySeparatorChar);
            // Creates the parent folder of the mount point when it is missing, for example T:\a
            // for T:\a\b.
            if (mountPathDirs.Length > 1 && !Directory.Exists(Path.GetDirectoryName(mountPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mountPath));
            }

            // Each storage's data directory is named by its id, which is how the cleanup in Mount
            // recognizes it.
            var storageDataDir = Path.Combine(dataDir, id);
            Directory.CreateDirectory(storageDataDir);

            var turbodriveExecutableName = defaultBraretroDriveProcessName;
            // Every path is wrapped in quotes, so names with spaces stay single arguments.
            string braretroDriveArgs = string.Format("-datadir=\"{0}\" -auth=\"braretro\" -storage=\"{1}\" -v -credentials=\"{2}\" mount -o uid=-1,gid=-1 \"{3}\"",
              storageDataDir, service, storageTokenHolderFilePath, mountPath);
            if ("onedrive".Equals(service, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(oneDriveId))
            {
                // Quotes and backslashes are removed so that the id cannot close the quoted URI
                // early or escape its closing quote.
                var safeOneDriveId = oneDriveId.Replace("\"", "").Replace("\\", "");
                braretroDriveArgs += " -storage-uri \"https://graph.microsoft.com/v1.0/drives/" + safeOneDriveId + "\" ";
            }

            // The executable is looked up in this program's base directory.
            var turbodriveExecutablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, turbodriveExecutableName + ".exe");
            var startInfo = new ProcessStartInfo(turbodriveExecutablePath)
            {
                Arguments = braretroDriveArgs,
                UseShellExecute = false,
            };

            // The process is left running and only its id is kept; Unmount later finds it by that
            // id.
            var process = Process.Start(startInfo);
            if (process == null)
            {
                throw new Exception("Problem starting the process: " + turbodriveExecutablePath);
            }

            return new StorageMountInfo
            {
                ObjfsProcessId = process.Id,
                StorageTokenHolderFilePath = storageTokenHolderFilePath,
                MountPath = mountPath,
                DataDirectoryPath = storageDataDir
            };
        }

        /// <summary>
        /// Undoes Mount using its blob. It reads the fields in the order Mount wrote them, stops
        /// each drive process, deletes the credentials files and finally removes the volumes Mount
        /// created. Each failure to stop a process or delete a file is logged, and the rest carries
        /// on.
        /// </summary>
        public static void Unmount(byte[] data, LineOutput lineOutput)
        {
            using (var engineData = new MemoryStream(data))
            using (var reader = new BinaryReader(engineData, Encoding.UTF8))
            {
                int removeVolumeCount = reader.ReadInt32();
                var volumeTempMountDirs = new HashSet<VolumeMountInfo>();
                for (int i = 0; i < removeVolumeCount; i++)
                {
                    string volumeLetter = reader.ReadString();
                    string volumeTempMountDir = reader.ReadString();
                    volumeTempMountDirs.Add(new VolumeMountInfo(volumeLetter, volumeTempMountDir));
                }

                int mountProcessIdCount = reader.ReadInt32();
                // The start and stop events bracket the wait for the drive processes, and they are
                // sent only when there is at least one process.
                if (mountProcessIdCount > 0)
                {
                    lineOutput.OutputLine(new RpcOutput
                    {
                        Event = "braretro-drive-uploading-start",
                        Message = Resources.BraretroDrive_WaitForUpload
                    });
                }

                for (int i = 0; i < mountProcessIdCount; i++)
                {
                    int objfsProcessID = reader.ReadInt32();
                    try
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Attempting to get the objfs process: {0}", objfsProcessID);
                        // GetProcessById throws when no process has that id any more; the catch
                        // below logs it.
                        using (Process process = Process.GetProcessById(objfsProcessID))
                        {
                            // The name check means a pid reused by an unrelated program after the
                            // drive process ended is never sent Ctrl+C.
                            if (string.Equals(process.ProcessName, CSharpBraretroDriveProcessName))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Issuing ctrl+c");
                                StopWithCtrlC(process);
                                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Waiting for tdrive ctrl+c");
                                // StopWithCtrlC already waits when Ctrl+C is delivered; after its
                                // kill fallback, this wait covers the kill finishing.
                                process.WaitForExit();
                            }
                        }
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Complete ending tdrive");
                    }
                    catch (Exception ex)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception occured while stopping the objfs process: '{0}'. Ex: {1}", objfsProcessID, ex);
                    }
                }

                if (mountProcessIdCount > 0)
                {
                    lineOutput.OutputLine(new RpcOutput
                    {
                        Event = "braretro-drive-uploading-stop"
                    });
                }

                // The credentials file count equals the pid count in the layout Mount writes, so
                // the same counter is reused. These reads must come after all the pid reads.
                for (int i = 0; i < mountProcessIdCount; i++)
                {
                    string storageTokenHolderFilePath = reader.ReadString();
                    if (File.Exists(storageTokenHolderFilePath))
                    {
                        try
                        {
                            File.Delete(storageTokenHolderFilePath);
                        }
                        catch (Exception ex)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception occured while removing the storage token: '{0}'. Ex: {1}", storageTokenHolderFilePath, ex);
                        }
                    }
                }

                // Volumes are removed last, after the drive processes that mounted paths under
                // them have been stopped.
                foreach (var volume in volumeTempMountDirs)
                {
                    DosDeviceNativeApi.RemoveVolume(volume.VolumeLetter, volume.VolumeTempMountDir);
                    var tempDir = new TempDir(volume.VolumeTempMountDir);
                    tempDir.DeleteFileWithProcessExitBackup();
                }
            }
        }

        /// <summary>
        /// Converts a given mount name to an absolute path without a trailing slash. Unrooted names
        /// are placed under T:, eg. reports becomes T:\reports.
        /// </summary>
        private static string SanitizeMountPath(string mountName)
        {
            // A rooted name such as D:\data is kept, apart from the normalization done by
            // GetFullPath.
            string path = mountName;
            if (!Path.IsPathRooted(mountName))
            {
                path = Path.Combine("T:", mountName);
            }

            var fullPath = Path.GetFullPath(path);

            // Trimming turns a bare root T:\ into T:, and keeps paths that differ only by a final
            // separator from counting as different in usedMountPaths.
            return fullPath.TrimEnd('\\');
        }

        /// <summary>
        /// Gets the drive letter out of a given file path or null if no drive letter
        /// exists
        /// </summary>
        private static string GetDriveLetter(string path)
        {
            // The root of T:\reports is T:\ and is cut down to T:. A root that is just T: is
            // returned as it is. Any other root, such as a UNC share or a lone backslash, gives
            // null.
            string driveRootRegex = @"^[a-zA-Z]:\\$";
            string driveRegex = @"^[a-zA-Z]:$";
            string driveRoot = Path.GetPathRoot(path);
            if (Regex.IsMatch(driveRoot, driveRootRegex))
            {
                return driveRoot.Substring(0, 2);
            }
            else if (Regex.IsMatch(driveRoot, driveRegex))
            {
                return driveRoot;
            }

            return null;
        }


    }

    /// <summary>
    /// Thin wrapper over the Win32 calls that query, define and remove drive letters as DOS device
    /// names mapped to folders.
    /// </summary>
    internal static class DosDeviceNativeApi
    {
        internal const uint DDD_RAW_TARGET_PATH = 0x00000001;
        internal const uint DDD_REMOVE_DEFINITION = 0x00000002;
        internal const uint DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        internal const uint DDD_NO_BROADCAST_SYSTEM = 0x00000008;
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DefineDosDevice(
            uint dwFlags,
            string lpDeviceName,
            string lpTargetPath);

        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern uint QueryDosDevice(
            string lpDeviceName,
            StringBuilder lpTargetPath,
            uint ucchMax);

        /// <summary>
        /// Maps volumeLetter to mountPath unless the letter is already defined, and returns the
        /// folder the letter points to afterwards. If a mapping already exists, it is kept and its
        /// target is returned instead.
        /// </summary>
        public static string CreateVolume(string volumeLetter, string mountPath)
        {
            var buffer = new StringBuilder(400);
            // QueryDosDevice returns 0 when the name is not defined, and also when the
            // 400-character buffer is too small; the last error tells the two cases apart.
            if (QueryDosDevice(volumeLetter, buffer, (uint)buffer.Capacity) == 0)
            {
                if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    throw new ArgumentException("Buffer for the path was too small");
                }

                // Flags 0 defines a plain letter-to-folder mapping; Win32Exception picks up the
                // last error left by this call.
                if (!DefineDosDevice(0, volumeLetter, mountPath))
                {
                    throw new Win32Exception();
                }

                return mountPath;
            }
            else
            {
                // An existing target comes back with a \??\ prefix, such as \??\D:\data, and is
                // returned as D:\data.
                return buffer.Replace("\\??\\", "").ToString();
            }
        }

        /// <summary>
        /// Exact match on remove deletes only the mapping from volumeLetter to mountPath, so a
        /// letter that points to some other folder is left alone.
        /// </summary>
        public static void RemoveVolume(string volumeLetter, string mountPath)
        {
            // For clean mode, the hub and the objfs run as two different users, causing
            // DefineDosDevice to fail with Access Denied when unmounting (peristent DosDevices are
            // stored in the HKEY_USERS hive, implying CURRENT_USER=hub user and not objfs),
            // so a failure here is only logged
            if (!DefineDosDevice(DDD_EXACT_MATCH_ON_REMOVE | DDD_REMOVE_DEFINITION, volumeLetter, mountPath))
            {
                Braretro.Common.Logging.LogManager.Current.Trace(LogManager.TraceLevel.Error, "Problem while unmounting the TruboDrive: {0}", Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// A nonzero result means the letter already has a DOS device definition, whatever its
        /// target.
        /// </summary>
        public static bool VolumeExists(string volumeLetter)
        {
            var buffer = new StringBuilder(400);
            return QueryDosDevice(volumeLetter, buffer, (uint)buffer.Capacity) != 0;
        }
    }

    /// <summary>
    /// Maps T: straight to the folder named in the ONEDRIVE environment variable, with no drive
    /// process. Its blob is just the UTF-8 target path.
    /// </summary>
    static class LocalOneDriveBraretroDrive
    {
        public static string LocalTDrivePath = "T:";

        public static MountResult Mount()
        {
            string oneDrivePath = Environment.GetEnvironmentVariable("ONEDRIVE");
            // With no such variable or folder, an empty blob and no paths are returned, and
            // Unmount treats that as nothing to undo.
            if (oneDrivePath == null || !Directory.Exists(oneDrivePath))
                return new MountResult(new byte[0], new string[0]);

            // If T: is already defined, this returns that existing target rather than
            // oneDrivePath, and that target is what gets stored.
            var resolvedPath = DosDeviceNativeApi.CreateVolume(LocalTDrivePath, oneDrivePath);
            var data = Encoding.UTF8.GetBytes(resolvedPath);
            return new MountResult(data, new[] { LocalTDrivePath });
        }

        public static void Unmount(byte[] data)
        {
            if (data.Length > 0)
            {
                // Removal uses the target path stored at mount time, so it matches the mapping
                // exactly.
                DosDeviceNativeApi.RemoveVolume(
                    LocalTDrivePath,
                    Encoding.UTF8.GetString(data));
            }
        }
    }
}
