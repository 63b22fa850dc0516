using System;
using System.Collections.Generic;
using System.IO;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.CloudStorage
{
    /// <summary>
    /// Handles pulling files from a TDrive container and uploading files to the drive after
    /// they are saved.
    /// </summary>
    public class TDriveSync
    {
        /// <summary>
        /// Gets parameters from the URL, setting up for the downloading and uploading.
        /// </summary>
        /// <param name="driveUrl"></param>
        /// <param name="creds"></param>
        public TDriveSync(Uri driveUrl, Credential creds)
        {
            // A relative drive URL is resolved against the signed-in server's domain, so the same
            // link works for any cloud the credential points at.
            if (!driveUrl.IsAbsoluteUri)
            {
                _driveUrl = new Uri(creds.Server.Domain, driveUrl.OriginalString);
            }
            else
            {
                _driveUrl = driveUrl;
            }
            _creds = creds;
            // Both query values are optional; when "name" is absent _fileName stays null and the
            // download later fails its file-name check.
            Dictionary<string, string> parse = QueryParser.Parse(_driveUrl);
            if (parse.ContainsKey("name"))
            {
                _fileName = parse["name"];
            }
            if (parse.ContainsKey("download"))
            {
                _remotePath = parse["download"];
                // When the download path ends with the file name, the name and the separator
                // before it are cut off, leaving the remote folder. For example "docs/a.txt" with
                // name "a.txt" gives "docs" (10 - 5 - 1 = 4 characters); "a.txt" alone, a file at
                // the drive root, gives "".
                if (!string.IsNullOrEmpty(_remotePath) && _fileName != null && _remotePath.EndsWith(_fileName))
                {
                    _remotePath = _remotePath.Substring(0, Math.Max(0, _remotePath.Length - _fileName.Length - 1));
                }
            }
        }

        /// <summary>
        /// Downloads files from the drive into the container's downloads folder.
        /// </summary>
        /// <param name="meta"></param>
        /// <param name="output"></param>
        public void DownloadToContainer(ContainerMeta meta, LineOutput output)
        {
            try
            {
                // The first step swallows every failure, so the snapshot below still runs and
                // later uploads still have a baseline.
                var remote = Settings.Current.ServiceTopology.Domain;
                string workingDir = meta.WorkingDir;
                if (string.IsNullOrEmpty(workingDir))
                {
                    // Default folder to download to if not specified.
                    workingDir = "@DOWNLOADS@";
                }

                string roaming = Paths.Current.GetRoamingModsPath(meta.Id);
                // The sandbox working directory is set before anything can throw, so
                // UploadFromContainer has a folder to scan even when the download failed.
                _sandboxWorkingDir = Path.Combine(roaming, workingDir);
                // The filename that we want downloaded to the sandbox.
                string fileName = _fileName;
                // The file name must name a single file directly inside the sandbox working directory.
                if (string.IsNullOrEmpty(fileName) || fileName != Path.GetFileName(fileName) || fileName == "." || fileName == "..")
                {
                    throw new InvalidOperationException(string.Format("Invalid file name: {0}", fileName));
                }
                // The destination file in the sandbox that we want to download to.
                string destFile = Path.Combine(_sandboxWorkingDir, fileName);
                // We need a destination directory to store this file.
                LongFile.CreateDirectory(_sandboxWorkingDir, true);
                // Download the file to sandboxed directory.
                using (LongFileStream stream = LongFile.Create(destFile))
                {
                    output.OutputLine(string.Format(Resources.Start_Command_DownloadingFileFormat1, _driveUrl));
                    Sync.Http.DownloadToStream(_creds, _driveUrl, stream, fileName, 0, null, _sandboxWorkingDir);
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "[TDriveSync] Failed to download file: {0}", ex.Message);
            }

            // The snapshot runs after the download, so the downloaded file itself counts as
            // unchanged and is uploaded only if the user saves it again.
            try
            {
                // Snapshot the files and their modified times.
                List<LongFile.Details> files = LongFile.GetFilesAndDirectoriesEx(_sandboxWorkingDir, "*", SearchOption.TopDirectoryOnly, FileAttributes.Directory);
                foreach (LongFile.Details detail in files)
                {
                    // Keys match case-insensitively, like Windows paths, so a change in letter
                    // case alone does not make a file look new.
                    _sandboxExistingFiles[detail.Path] = detail.Modified;
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "[TDriveSync] Failed to snapshot files: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Uploads files to the drive.
        /// </summary>
        /// <param name="output"></param>
        public void UploadFromContainer(LineOutput output)
        {
            try
            {
                // Only the top level of the working directory is scanned, and directories are
                // skipped; files in subfolders are never uploaded.
                List<LongFile.Details> files = LongFile.GetFilesAndDirectoriesEx(_sandboxWorkingDir, "*", SearchOption.TopDirectoryOnly, FileAttributes.Directory);
                foreach (LongFile.Details detail in files)
                {
                    // Upload if file has been modified or added since download.
                    if (_sandboxExistingFiles.ContainsKey(detail.Path) && detail.Modified == _sandboxExistingFiles[detail.Path])
                    {
                        continue;
                    }

                    string itemName = LongFile.GetFileName(detail.Path);
                    // Any upload failure ends the loop, so the remaining files are not tried and
                    // the error is only logged.
                    FilesApiClient.Upload(_creds.Server.Domain, detail.Path, _remotePath, itemName, _creds, System.Threading.CancellationToken.None);
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "[TDriveSync] Uploaded file: {0}", itemName);
                    output.Output(new RpcOutput { Event = "tdrive-upload", Name = itemName });
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "[TDriveSync] Failed to upload file: {0}", ex.Message);
            }
        }

        private Uri _driveUrl;
        private Credential _creds;
        private string _remotePath;
        private string _fileName;
        private string _sandboxWorkingDir;
        private Dictionary<string, DateTime> _sandboxExistingFiles = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    }
}
