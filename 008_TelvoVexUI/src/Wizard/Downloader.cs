/*
 * Streams a URI's response into a file, creating the target directory first. Progress is reported
 * as one phase sized by the response's ContentLength, and each chunk read is reported as an
 * object.
 */
using System;
using System.IO;
using System.Net;
using Braretro.Common.Net;
using Braretro.Common.Utility;

namespace TelvoVex.UI.Wizard {
    public static class Downloader {
        public static void Download(Uri sDownloadUri, string sDownloadPath, Progress status, string sPhase, string sDisplayUrl = null) {
            Progress.EnsureNonNull(ref status);

            Exception ex = null;
            // On failure, GetResponse returns null and passes the exception back through ex, which
            // is rethrown here.
            WebResponse response = FastWebRequest.GetResponse(sDownloadUri.ToString(), ref ex);
            if (response == null) {
                throw ex;
            }

            using (response) {

                status.StartPhase(sPhase, response.ContentLength);

                // Write the file here
                Directory.CreateDirectory(Path.GetDirectoryName(sDownloadPath));
                // FileMode.Create truncates any existing file at this path.
                using (FileStream fs = new FileStream(sDownloadPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1024)) {
                    fs.Seek(0, SeekOrigin.Begin);
                    Stream s = response.GetResponseStream();
                    try {
                        byte[] rBuff;
                        int rBytes;
                        // Each pass reads up to 1024 bytes. The final read returns 0, so one empty
                        // write and a StartObject(0, ...) call happen before the loop ends.
                        do {
                            rBuff = new byte[1024];
                            rBytes = s.Read(rBuff, 0, 1024);
                            fs.Write(rBuff, 0, rBytes);
                            status.StartObject(rBytes, sDisplayUrl);
                        } while (rBytes >= 1);
                    } finally {
                        // The response stream is closed even if a write or progress call throws.
                        s.Close();
                    }
                }
            }
        }
    }
}
