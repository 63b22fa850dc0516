/*
 * Runs a consumer thread that drains the hashing queue and builds one content envelope per file.
 * While doing so, it asks the server which blocks it lacks. Each block gets a per-block hash and
 * also feeds a running whole-file digest. Distinct hashes are batched and sent by PUT, and only
 * the blocks reported missing are forwarded to the send queue. Errors go to the shared upload
 * status, which cancels the other stages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

using Braretro.Common.Utility;
using Braretro.Common.Shared;
using Braretro.Common.Logging;
using Braretro.Sync.Security;
using Braretro.Sync.Status;
using Braretro.Sync.Files;
using Braretro.Sync.Partition;

namespace Braretro.Sync.Protocol
{
    public class BlockHasher : IDisposable
    {
        public BlockingCollection<BlockHasherData> ToHash
        {
            get => _toHash;
        }

        public BlockHasher(BlockingCollection<BlockBatchEntry> toSend, Credential creds, Uri baseUrl, List<ContentEnvelope> contentForPutRequest, SyncUploadStatus syncUploadStatus, int deDuplicationMaxHashListSize, int toDeDuplicateMaxCollectionSize)
        {
            // The bounded capacity makes producers block on Add when the queue is full, which
            // slows the partitioner to the pace of hashing.
            _toHash = new BlockingCollection<BlockHasherData>(toDeDuplicateMaxCollectionSize);
            _toSend = toSend;
            _blockData = new Dictionary<Hash, BlockBatchEntry>();
            _creds = creds;
            _contentForPutRequest = contentForPutRequest;
            _syncUploadStatus = syncUploadStatus;

            _maxHashListSize = deDuplicationMaxHashListSize;

            UriBuilder ub = new UriBuilder(baseUrl);
            // For example, a base path of "/api/" becomes "/api/_b". Assigning Query replaces any
            // query string that baseUrl already had.
            ub.Path = ub.Path.TrimEnd('/') + "/_b";
            ub.Query = "q=missing";
            _destination = ub.Uri;

            _thread = new Thread(new ThreadStart(Start));
            _thread.Start();
        }

        void Start()
        {
            try
            {
                List<Hash> hashList = new List<Hash>();
                List<int> blockLengths = new List<int>();

                // One incremental hash spans all blocks of a file, and GetHashAndReset in
                // CreateContentEnvelope restarts it. Blocks must therefore arrive in file order,
                // with the FileData entry after the last block of that file.
                using (IncrementalHash incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    foreach (BlockHasherData entry in _toHash.GetConsumingEnumerable(_syncUploadStatus.CancellationTokenSource.Token))
                    {
                        if (entry.GetType() == typeof(FileData))
                        {
                            FileData fileData = (FileData)entry;
                            // The envelope goes into the caller's list. Because Dispose joins this
                            // thread, the list is complete once Dispose returns.
                            _contentForPutRequest.Add(CreateContentEnvelope(fileData.FilePath, fileData.RelativeFilePathWithEntryType, incrementalHash, hashList, blockLengths));
                            hashList = new List<Hash>();
                            blockLengths = new List<int>();
                        }
                        else if (entry.GetType() == typeof(DirectoryData))
                        {
                            DirectoryData directoryData = (DirectoryData)entry;
                            // Directory entries leave the hash lists, the running digest and the
                            // pending batch untouched.
                            _contentForPutRequest.Add(new ContentEnvelope(directoryData.RelativeDirectoryPathWithEntryType, ContentDescription.Empty, ContentEnvelopeFlags.None));
                        }
                        else
                        {
                            BlockPartitionData partitionData = (BlockPartitionData)entry;
                            incrementalHash.AppendData(partitionData.BlockData, 0, partitionData.BlockData.Length);
                            Hash h = new Hash(new Sha128(partitionData.BlockData, 0, partitionData.BlockData.Length).Bytes);
                            hashList.Add(h);
                            blockLengths.Add(partitionData.BlockData.Length);
                            // Keying by hash collapses duplicate blocks within a batch into one
                            // entry, while hashList still records every occurrence in order.
                            _blockData[h] = new BlockBatchEntry(h, partitionData.BlockData);

                            // A flush happens once the number of distinct pending hashes reaches
                            // the limit. If TryPutHashes fails without throwing, the entries stay,
                            // and the next block triggers another attempt.
                            if (_blockData.Count >= _maxHashListSize)
                            {
                                TryPutHashes();
                            }
                        }
                    }

                    // After the queue completes, sending is retried until every pending hash has
                    // gone out. TryPutHashes throws after more than ten consecutive failures, and
                    // that ends this loop.
                    while (_blockData.Count > 0)
                    {
                        TryPutHashes();
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "[BlockHasher] cancelled: {0}", oce.Message);
            }
            catch (Exception ex)
            {
                string msg;
                if (ex is WebException)
                {
                    msg = string.Format("Error with partitioned block hashing or de-duplication HTTP PUT request: {0}", ex.Message);
                }
                else
                {
                    msg = ex.Message;
                }
                // Assigning Error also cancels the shared token, which stops the partitioner and
                // the sender.
                _syncUploadStatus.Error = new Exception(msg, ex);
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, string.Format("{0}\n{1}", msg, ex.StackTrace));
            }
        }

        /// <summary>
        /// _fails counts consecutive failures across calls and is reset by any success. The
        /// eleventh consecutive failure is rethrown, while cancellation passes through without
        /// being counted.
        /// </summary>
        void TryPutHashes()
        {
            try
            {
                PutHashes();
                _fails = 0;
            }
            catch (OperationCanceledException oce)
            {
                throw oce;
            }
            catch (Exception ex)
            {
                _fails++;
                if (_fails > 10)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "[BlockHasher] TryPutHashes threw, giving up:\n{1}", _fails, ex);
                    throw ex;
                }
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "[BlockHasher] TryPutHashes threw, trying again ({0}):\n{1}", _fails, ex);
            }
        }

        /// <summary>
        /// The body holds a begin marker, every pending hash, and an end marker. The response lists
        /// the hashes the server lacks.
        /// </summary>
        void PutHashes()
        {
            HttpWebRequest req = Http.Create(_destination, "PUT", _creds);
            req.ContentType = "application/octet-stream";
            using (Stream rs = req.GetRequestStream())
            {
                BeginStream.Current.WriteStream(rs);
                new HashList("", _blockData.Keys.ToArray()).WriteStream(rs);
                EndOfStream.Current.WriteStream(rs);
            }

            HashList notFound;
            using (WebResponse resp = req.GetResponse())
            {
                _syncUploadStatus.MaxHashesSentInConsumerPutRequest = Math.Max(_syncUploadStatus.MaxHashesSentInConsumerPutRequest, _blockData.Count);
                _syncUploadStatus.NumPutRequests++;
                using (Stream rs = resp.GetResponseStream())
                {
                    notFound = Binary.ReadHashListFromStream(rs);
                }
            }

            // Each returned hash must be a key in _blockData, or the indexer throws. Adding to
            // _toSend blocks while the sender's queue is full.
            foreach (Hash h in notFound._blocks)
            {
                _toSend.Add(_blockData[h], _syncUploadStatus.CancellationTokenSource.Token);
            }

            // The batch is cleared only after every missing block has been queued. If an earlier
            // step throws, the whole batch is sent again on retry.
            _blockData.Clear();
        }

        private ContentEnvelope CreateContentEnvelope(string filePath, string sourceRelativePath, IncrementalHash incrementalHash, List<Hash> hashList, List<int> blockLengths)
        {
            // The modification time and size are read from disk when the FileData entry is
            // processed, not when the file was partitioned.
            ContentDescription cd = new ContentDescription(
                new ContentMeta(new DateTimeOffset(File.GetLastWriteTimeUtc(filePath)).ToUnixTimeMilliseconds(), ContentMeta.Flags.None),
                LongFile.GetFileSize(filePath),
                new Sha128(incrementalHash.GetHashAndReset(), false),
                hashList.ToArray(),
                blockLengths.ToArray(),
                null);

            return new ContentEnvelope(sourceRelativePath, cd, ContentEnvelopeFlags.None);
        }

        public void Dispose()
        {
            // CompleteAdding lets the consuming loop end after draining the queue. Join then waits
            // for the final flush before the collection is disposed.
            _toHash.CompleteAdding();
            _thread.Join();
            _toHash.Dispose();
        }

        Thread _thread;
        BlockingCollection<BlockHasherData> _toHash;
        BlockingCollection<BlockBatchEntry> _toSend;
        Dictionary<Hash, BlockBatchEntry> _blockData;
        List<ContentEnvelope> _contentForPutRequest;
        Credential _creds;
        SyncUploadStatus _syncUploadStatus;
        Uri _destination;
        int _fails;
        /// <summary>
        /// The constructor always overwrites this initial value.
        /// </summary>
        int _maxHashListSize = 1024;
    }
}
