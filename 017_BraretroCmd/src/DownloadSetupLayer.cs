/*
 * Keeps a cached copy of the setup executable in a download directory and refreshes it with a
 * conditional HTTP request. The ETag of the last good download is stored next to the file and sent
 * as If-None-Match, so an unchanged file is not fetched again. A new body is first written to a
 * temp file, checked for size against Content-Length, and only then moved over the cached copy. A
 * network error, a not-modified reply or a failed size check returns the cached file; an exception
 * is thrown only when no cached file exists.
 */
using System;
using System.IO;
using System.Net;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd
{
    public static class DownloadSetupLayer
    {
        private const string VersionFileName = "last-etag.txt";
        private const string SetupFileLayer = "braretro-setup.exe";

        // Returns fileName to downloaded setup file. Always succeeds or throws.
        public static string GetLatest(Uri downloadUrl, string downloadDir)
        {
            Directory.CreateDirectory(downloadDir);
            var lastVersion = LastVersion(downloadDir);
            var req = (HttpWebRequest) WebRequest.Create(downloadUrl);
            // The stored ETag is sent only when the setup file is present; otherwise a
            // not-modified reply would leave nothing cached, and LastVersionOrFallback would
            // throw.
            if (File.Exists(SetupFile(downloadDir)))
            {
                req.Headers["If-None-Match"] = lastVersion;
            }
            try
            {
                using (var resp = req.GetResponse())
                {
                    using (var rs = resp.GetResponseStream())
                    {
                        var expectedSize = resp.ContentLength;
                        // A negative ContentLength means the header is absent; the size check is
                        // then skipped and any body is accepted.
                        if (expectedSize < 0)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Info,
                                "The response has no content length. Simple download corruptions won't be detected. Check the server setup to send the content-length. Or rethink the validation logic");
                        }
                        var tempFile = Path.GetTempFileName();
                        // GetTempFileName has already created an empty file, so FileMode.Open is
                        // enough.
                        using (var fs = new FileStream(tempFile, FileMode.Open))
                        {
                            rs.CopyTo(fs);
                        }

                        _MoveFileIfUncorrupted(downloadDir, expectedSize, tempFile, resp);
                        return LastVersionOrFallback(downloadDir);
                    }
                }
            }
            catch (WebException e)
            {
                var httpResp = e.Response as HttpWebResponse;
                if (httpResp == null)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to fetch last version. {0}", e);
                    return LastVersionOrFallback(downloadDir);
                }

                // A 304 Not Modified reply arrives as a WebException and means the cached file is
                // current.
                if (httpResp.StatusCode == HttpStatusCode.NotModified)
                {
                    return LastVersionOrFallback(downloadDir);
                }
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to fetch last version. {0}", e);
                return LastVersionOrFallback(downloadDir);
            }
        }

        static void _MoveFileIfUncorrupted(string downloadDir, long expectedSize, string tempFile, WebResponse resp)
        {
            // With a Content-Length of 1048576 and a temp file of 1048576 bytes, the cached setup
            // is replaced; a temp file of 1000000 bytes keeps the old copy and its stored ETag.
            if (expectedSize < 0 || LongFile.GetFileSize(tempFile) == expectedSize)
            {
                if (File.Exists(SetupFile(downloadDir)))
                    File.Delete(SetupFile(downloadDir));

                File.Move(tempFile, SetupFile(downloadDir));
                // The ETag is written only after the new file is in place; when the reply has no
                // ETag, the previous tag file is left as it is.
                var lastEtag = resp.Headers["ETag"];
                if (lastEtag == null)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info,
                        "No ETag: That means we download every time." +
                        "Check the web server, something has changed in it's behavior. ");
                    return;
                }
                File.WriteAllText(VersionFile(downloadDir), lastEtag);
                return;
            }

            LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Expected a file of length {0}. However the file downloaded was only {1}." +
                                                                 "Falling back to local cached file", expectedSize, LongFile.GetFileSize(tempFile));
        }

        public static string LastVersionOrFallback(string downloadDir)
        {
            if (File.Exists(SetupFile(downloadDir)))
                return SetupFile(downloadDir);

            throw new Exception("Couldn't download setup file");
        }

        private static string SetupFile(string downloadDir)
        {
            return Path.Combine(downloadDir, SetupFileLayer);
        }

        private static string LastVersion(string downloadDir)
        {
            if (File.Exists(VersionFile(downloadDir)))
                return File.ReadAllText(VersionFile(downloadDir));
            return "";
        }

        private static string VersionFile(string downloadDir)
        {
            return Path.Combine(downloadDir, VersionFileName);
        }
    }

}
