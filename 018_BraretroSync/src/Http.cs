using System;
using System.Net;
using System.IO;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Sync.Status;
using Braretro.Common.Logging;
using Util = Braretro.Common.Utility.Util;

namespace Braretro.Sync
{
    /// <summary>
    /// Builds authenticated HTTP requests and downloads content, resuming from the last byte
    /// received when a connection drops.
    /// </summary>
    public static class Http
    {
        public static HttpWebRequest Create(Uri server, string verb, Credential creds)
        {
            HttpWebRequest req = (HttpWebRequest) HttpWebRequest.Create(server);

            req.Method = verb;

            // pass in authentication headers
            if (creds != null)
            {
                // The same username and ticket are sent under both the X-Braretro and X-Spoon header
                // names.
                req.Headers.Add("X-Braretro-User", creds.Username);
                req.Headers.Add("X-Braretro-Ticket", creds.Ticket);
                req.Headers.Add("X-Spoon-User", creds.Username);
                req.Headers.Add("X-Spoon-Ticket", creds.Ticket);
            }

            return req;
        }

        public static HttpWebRequest CreateGET(Uri server, Credential creds, long? range = null)
        {
            HttpWebRequest req = Create(server, WebRequestMethods.Http.Get, creds);

            // A null range sends a plain GET; a value asks the server for bytes from that offset
            // to the end.
            if (range != null)
            {
                req.AddRange((long)range);
            }

            return req;
        }

        public static bool IsValidHttp(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Failures with no new bytes are tried again up to this many times in a row.
        /// </summary>
        public const int MaxRetriesWithoutProgress = 3;

        public static void DownloadToStream(Credential creds, Uri uri, Stream stream, string item, Action<SyncStatus> callback)
        {
            DownloadToStream(creds, uri, stream, item, 0, callback, null);
        }

        /// <summary>
        /// Retries until the copy completes, resuming at the bytes already written; a failure with
        /// no new bytes is tried again up to MaxRetriesWithoutProgress times in a row, then thrown.
        /// Starts at fromWhere (bytes the target already holds). With a workingDir, a download
        /// larger than that drive's free space fails with a TSyncException.
        /// </summary>
        public static void DownloadToStream(Credential creds, Uri uri, Stream stream, string item, long fromWhere, Action<SyncStatus> callback, string workingDir)
        {
            // Offset for the next ranged request; it only moves forward to the bytes already
            // written to the target stream.
            long currentProgressBytes = fromWhere;
            int retries = 0;
            int retriesWithoutProgress = 0;
            // Counts bytes written to the target across every attempt, so after a drop it equals
            // the resume offset.
            Util.CopyStatus status = new Util.CopyStatus((bytes) =>
            {
                // mark this as complete in progress
                currentProgressBytes += bytes;
            });

            const int chunkSize = 256 * 1024;

            while (true)
            {
                try
                {
                    using (WebResponse response = Http.CreateGET(uri, creds, fromWhere).GetResponse())
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            Stream toDownload = responseStream;
                            long remainingLength = -1;
                            string header = response.Headers.Get("Content-Length");
                            if (header != null && workingDir != null
                                && long.Parse(header) > new DriveInfo(Path.GetPathRoot(Path.GetFullPath(workingDir))).AvailableFreeSpace)
                            {
                                throw new TSyncException(Properties.Resources.DownloadError_NotEnoughDiskSpace);
                            }
                            if (header != null)
                            {
                                // Content-Length covers only the requested range, so the offset is
                                // added to get the full size; resuming at 1000 with 4000 remaining
                                // gives a total of 5000.
                                remainingLength = long.Parse(header);
                                remainingLength += fromWhere;
                                // Progress is reported only when a callback exists and the server
                                // sent a length.
                                if (callback != null)
                                {
                                    toDownload = new StreamProgressTracker(responseStream, fromWhere, remainingLength, callback, item);
                                }
                            }
                            Util.CopyStreamStatus(toDownload, stream, status, chunkSize: chunkSize);
                            // A connection cut may end the body early without an error; the rest
                            // is fetched like after any other drop.
                            if (remainingLength >= 0 && currentProgressBytes < remainingLength)
                            {
                                throw new IOException("The connection closed before the whole body arrived.");
                            }
                        }
                    }

                    // if we get here we are successful and outta here
                    break;
                }
                catch (Exception ex) when (!(ex is TSyncException))
                {

                    // move the tailpoint up to the prefix of the stream we got
                    if (currentProgressBytes > fromWhere)
                    {
                        // since we have made progress
                        // update the progress
                        retries++;
                        retriesWithoutProgress = 0;
                        fromWhere = currentProgressBytes;
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Retrying download: {0} Retries: {1}", ex.Message, retries);
                    }
                    else
                    {
                        // nothing to download in stream
						LogManager.Current.Trace(LogManager.TraceLevel.Info, "Download failed, no progress made: {0} Retries: {1}", ex.Message, retries);
                        if (++retriesWithoutProgress > MaxRetriesWithoutProgress)
                        {
                            throw;
                        }
                    }
                }
            }
        }
    }
}
