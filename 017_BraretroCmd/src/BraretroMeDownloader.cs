/*
 * Turns a command argument that may be a local path or an http(s) address into a local file path.
 * Plain paths come back untouched. An address is downloaded into a new temporary directory whose
 * disposal is registered with ProgramExitTriggers, which Executor fires after the command
 * finishes, so the file outlives this call. Addresses on the hub's own host go through HubApi with
 * the stored credentials; any other host is fetched with a bare web request.
 */
using Braretro.Cmd.Hub;
using Braretro.Common.Shared;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System;
using Braretro.Common.Utility;

namespace Braretro.Cmd
{
    public class BraretroMeDownloader
    {
        private readonly HubApi _hubApi;

        private readonly Credential _creds;
        private readonly Paths _paths;

        public BraretroMeDownloader(HubApi hubApi, Credential creds, Paths paths)
        {
            _hubApi = hubApi;
            _creds = creds;
            _paths = paths;
        }

        /// <summary>
        /// Accepts local file or a URL
        /// </summary>
        /// <param name="path">file path or URL</param>
        /// <returns>file path</returns>
        public string UseOrDownloadFile(string path)
        {
            bool isUrl = Regex.IsMatch(path, @"^https?://", RegexOptions.IgnoreCase);

            if (!isUrl) return path;

            var tempDir = new TempDir();
            ProgramExitTriggers.Event += tempDir.Dispose;

            var url = new Uri(path);
            var fileName = url.AbsolutePath.Split('/').LastOrDefault();

            // An address ending in a slash has no file name, so "braretro.me" is used instead.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "braretro.me";
            }

            var localFilePath = Path.Combine(tempDir.Path, fileName);

            // Authority holds the host and any non-default port, so the same host on another port
            // takes the plain download.
            if (url.Authority == _hubApi.Uri.Authority)
            {
                _hubApi.DownloadPlainTextToFile(url, localFilePath, _creds);
            }
            else
            {
                _DowloadBraretroMeTo(url, localFilePath);
            }
            return localFilePath;
        }

        private static void _DowloadBraretroMeTo(Uri url, string file)
        {
            // No credentials go with this request; CreateNew works because the temporary directory
            // was just made.
            using (var myWebResponse = ((HttpWebRequest)WebRequest.Create(url)).GetResponse())
            using (var responseStream = myWebResponse.GetResponseStream())
            using (var fileStream = LongFile.Open(file, FileMode.CreateNew))
            {
                responseStream.CopyTo(fileStream);
            }
        }
    }

}
