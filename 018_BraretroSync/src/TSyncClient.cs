using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using Braretro.Sync.Partition;
using Braretro.Sync.Protocol;
using Braretro.Sync.Security;
using Braretro.Sync.Status;

namespace Braretro.Sync
{
    /// <summary>
    /// Entry point of block sync over HTTP. Upload: the file is cut into blocks, their hashes are
    /// PUT to the server's block store ("/_b?q=missing"), the blocks it lacks are POSTed there,
    /// then the file's envelope (BeginStream, ContentEnvelope, EndOfStream) is PUT to the
    /// destination. Download: a ranged GET that resumes where the connection dropped.
    /// </summary>
    public static class TSyncClient
    {
        public const int WindowSize = 64 * 1024;
        public const int MaxBlockBatchCount = 64;
        public const int MaxHashListSize = 1024;
        public const int MaxQueueSize = 128;

        /// <summary>
        /// Uploads a file to destination (a URL with a query, such as "…/x.svm?t=f"). The block
        /// store is "/_b" at the destination's host. All requests carry negotiationDelegateCred.
        /// Errors are on the returned status, not thrown.
        /// </summary>
        public static SyncUploadStatus UploadSync(string source, Uri destination, BlockPartitioner partitioner, Action<SyncStatus> progress = null, Credential negotiationDelegateCred = null)
        {
            SyncUploadStatus status = new SyncUploadStatus { FileUpload = true };
            status.StartStopwatch();
            List<ContentEnvelope> envelopes = new List<ContentEnvelope>();
            Uri blockStore = new Uri(destination.GetLeftPart(UriPartial.Authority));
            Uri blockPost = new UriBuilder(blockStore) { Path = "/_b", Query = "q=blocks" }.Uri;

            using (BlockSender sender = new BlockSender(blockPost, negotiationDelegateCred, status, MaxBlockBatchCount, MaxQueueSize))
            using (BlockHasher hasher = new BlockHasher(sender.ToSend, negotiationDelegateCred, blockStore, envelopes, status, MaxHashListSize, MaxQueueSize))
            {
                partitioner.Partition(source, Path.GetFileName(source), WindowSize, hasher.ToHash, status, progress);
            }

            if (status.IsSuccessful)
            {
                try
                {
                    HttpWebRequest req = Http.Create(destination, "PUT", negotiationDelegateCred);
                    req.ContentType = "application/octet-stream";
                    using (Stream rs = req.GetRequestStream())
                    {
                        BeginStream.Current.WriteStream(rs);
                        foreach (ContentEnvelope envelope in envelopes)
                        {
                            envelope.WriteStream(rs);
                        }
                        EndOfStream.Current.WriteStream(rs);
                    }
                    using (req.GetResponse())
                    {
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "[TSyncClient] content PUT failed: {0}", ex.Message);
                    status.Error = ex;
                }
            }

            status.StopStopwatch();
            return status;
        }

        /// <summary>
        /// Downloads uri (relative ones against baseUrl) into a new file at localPath and returns
        /// the file's SHA-256 (an image's hash is the SHA-256 of its file).
        /// </summary>
        public static byte[] Download(string baseUrl, Uri uri, string localPath, Credential creds, Action<SyncStatus> callback)
        {
            using (Stream fs = LongFile.Create(localPath))
            {
                Http.DownloadToStream(creds, _Resolve(baseUrl, uri), fs, Path.GetFileName(localPath), callback);
            }
            return GetFileHash(localPath);
        }

        /// <summary>
        /// As Download, but keeps what localPath already holds (from a download that was cut) and
        /// fetches only the rest.
        /// </summary>
        public static byte[] DownloadSync(string baseUrl, Uri uri, string localPath, Credential creds, Action<SyncStatus> callback)
        {
            using (Stream fs = LongFile.Open(localPath, FileMode.OpenOrCreate))
            {
                long have = fs.Seek(0, SeekOrigin.End);
                try
                {
                    Http.DownloadToStream(creds, _Resolve(baseUrl, uri), fs, Path.GetFileName(localPath), have, callback, null);
                }
                catch (WebException ex) when (have > 0 && (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // Nothing is left past what the file holds.
                }
            }
            return GetFileHash(localPath);
        }

        /// <summary>
        /// The file's SHA-256.
        /// </summary>
        private static byte[] GetFileHash(string path)
        {
            using (Stream fs = LongFile.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(fs);
            }
        }

        private static Uri _Resolve(string baseUrl, Uri uri)
        {
            return uri.IsAbsoluteUri ? uri : new Uri(new Uri(baseUrl), uri);
        }
    }
}
