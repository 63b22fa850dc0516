using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

using Braretro.Common.Shared;
using Braretro.Common.Logging;
using Braretro.Sync.Files;
using Braretro.Sync.Partition;
using Braretro.Sync.Status;

namespace Braretro.Sync.Protocol
{
    /// <summary>
    /// Consumer thread that streams missing blocks to the server in chunked POST batches of up to
    /// _maxBlockBatchCount blocks.
    /// </summary>
    public class BlockSender : IDisposable
    {
        public BlockingCollection<BlockBatchEntry> ToSend
        {
            get => _toSend;
        }

        public BlockSender(Uri destination, Credential creds, SyncUploadStatus syncUploadStatus, int blockSendingMaxBlockBatchCount, int toSendMaxCollectionSize)
        {
            _toSend = new BlockingCollection<BlockBatchEntry>(toSendMaxCollectionSize);
            _destination = destination;
            _creds = creds;
            _syncUploadStatus = syncUploadStatus;
            _maxBlockBatchCount = blockSendingMaxBlockBatchCount;
            
            _thread = new Thread(new ThreadStart(Start));
            _thread.Start();
        }

        /// <summary>
        /// The batch being sent. BatchBlocks keeps the written blocks so a failed request can be
        /// replayed.
        /// </summary>
        private class BlockBatchRequestState
        {
            public BlockBatchRequestState(int batchCount)
            {
                BatchBlocks = new List<BlockBatchEntry>(batchCount);
            }

            public int BatchCount
            {
                get => BatchBlocks.Count;
            }
            
            public HttpWebRequest Request;
            public Stream Stream;
            public List<BlockBatchEntry> BatchBlocks;
        }

        private void Start()
        {
            try
            {
                BlockBatchRequestState blockBatchRequestState = new BlockBatchRequestState(_maxBlockBatchCount);
                foreach (BlockBatchEntry blockData in _toSend.GetConsumingEnumerable(_syncUploadStatus.CancellationTokenSource.Token))
                {
                    TrySendBlock(blockBatchRequestState, blockData);
                }
                
                // A partly filled batch is still open; it has to be padded and its response read.
                if (blockBatchRequestState.Request != null)
                {
                    TryFinalizeRequest(blockBatchRequestState);
                }
            }
            catch (OperationCanceledException oce)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "[BlockSender] cancelled: {0}", oce.Message);
            }
            catch (Exception ex)
            {
                string msg;
                if (ex is WebException)
                {
                    msg = string.Format("Error with block HTTP POST request: {0}", ex.Message);
                }
                else
                {
                    msg = ex.Message;
                }
                _syncUploadStatus.Error = new Exception(msg, ex);
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, string.Format("{0}\n{1}", msg, ex.StackTrace));
            }
        }

        void InitBlockBatchRequest(BlockBatchRequestState blockBatchRequestState, int batchSize)
        {
            // _destination must already carry a query string, because "&bh=in-body" is appended as
            // text.
            HttpWebRequest postRequest = Http.Create(new Uri(_destination?.ToString() + "&bh=in-body"), "POST", _creds);
            postRequest.SendChunked = true;
            blockBatchRequestState.Request = postRequest;
            blockBatchRequestState.Stream = postRequest.GetRequestStream();

            // Write the block batch request header containing the number of blocks the server should expect to
            // FOLLOW this header. The client can send up to this number of blocks per request.
            BlockBatch.WriteHeader(blockBatchRequestState.Stream, batchSize);
        }
        
        /// <summary>
        /// One retry only. A failure with blocks pending reopens a request sized to exactly those
        /// blocks and resends them. A failure inside that retry propagates and fails the upload.
        /// </summary>
        private void _TryWithRetry(Action action, BlockBatchRequestState bbr)
        {            
            try
            {
                action();
            }
            catch (OperationCanceledException oce)
            {
                throw oce;
            }
            catch (Exception ex)
            {
                // With no pending blocks there is nothing to replay, so the error propagates to
                // Start.
                if (bbr.BatchCount > 0)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "[BlockSender] threw exception, retrying current blocks: {0} ex: {1}", bbr.BatchCount, ex.Message);

                    InitBlockBatchRequest(bbr, bbr.BatchCount);
                    foreach (var be in bbr.BatchBlocks)
                    {
                        be.WriteStream(bbr.Stream);
                    }
                    GetResponseAndResetRequest(bbr);
                }
                else
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "[BlockSender] found no blocks to retry from an exception");
                    throw ex;
                }
                
            }
        }

        /// <summary>
        /// When the post request is initialized, it is immediately set as Chunked encoding. This means
        /// that when the request stream has been initialized, encoded block "data chunks" will be sent
        /// as they are written to the stream. When the block batch has finished, the request can be closed
        /// without requiring that the entire data is known before hand.
        /// </summary>
        /// <param name="bbr">The request stream and block batch for the current request</param>
        /// <param name="blockData">The block to write</param>
        private void TrySendBlock(BlockBatchRequestState bbr, BlockBatchEntry blockData)
        {
            _TryWithRetry(
                () =>
                {
                    // Added before the request is opened so a failure while opening can still
                    // replay this block.
                    bbr.BatchBlocks.Add(blockData);
                    
                    if (bbr.Request == null)
                    {
                        InitBlockBatchRequest(bbr, _maxBlockBatchCount);
                    }

                    // Send a block
                    blockData.WriteStream(bbr.Stream);

                    // if we've sent the number of blocks specified in the block batch request header then
                    // finish off the request and batch.
                    if (bbr.BatchCount >= _maxBlockBatchCount)
                    {
                        // Retrieve the response when the number of blocks that have been sent equals the
                        // number expected by the HTTP server
                        GetResponseAndResetRequest(bbr);
                    }
                }, bbr
            );
        }

        private void TryFinalizeRequest(BlockBatchRequestState bbr)
        {
            _TryWithRetry(
                () =>
                {
                    // Notify the server that there are no more blocks to send, i.e. the stream is terminated
                    BlockBatch.WriteZeroLengthBlocks(bbr.Stream, _maxBlockBatchCount - bbr.BatchCount);
                    // Close our half of the communcation and close the data stream
                    GetResponseAndResetRequest(bbr);
                }, bbr
            );
        }

        /// <summary>
        /// This gets the response back from the server (required to actually send the data) and also closes
        /// the underlying request. This call to the server is a block-batch. The block batch serves as
        /// a secondary layer of flow control for the number of blocks to send to the server (the other being
        /// the number of blocks kept in the "to send" dictionary) and must only be called when the underlying
        /// request has already sent the number of blocks it was set out to send via its block batch request
        /// header.
        /// </summary>
        /// <param name="blockBatchRequestState"></param>
        private void GetResponseAndResetRequest(BlockBatchRequestState blockBatchRequestState)
        {
            // Closing the request stream sends the last chunk, which the server waits for before
            // it answers. The counters and the reset happen only when a response arrives; if
            // GetResponse throws, the blocks stay queued for replay.
            blockBatchRequestState.Stream.Dispose();
            using (blockBatchRequestState.Request.GetResponse())
            {
                _syncUploadStatus.MaxBlocksSentInPostRequest = Math.Max(_syncUploadStatus.MaxBlocksSentInPostRequest, blockBatchRequestState.BatchCount);
                _syncUploadStatus.NumBlocksPosted += blockBatchRequestState.BatchCount;
                _syncUploadStatus.NumPostRequests++;
                
                blockBatchRequestState.Request = null;
                blockBatchRequestState.BatchBlocks.Clear();
            }
        }

        /// <summary>
        /// Completing adding lets the worker send and finalize the last partial batch before Join.
        /// </summary>
        public void Dispose()
        {
            _toSend.CompleteAdding();
            _thread.Join();
            _toSend.Dispose();
        }

        Thread _thread;
        BlockingCollection<BlockBatchEntry> _toSend;
        Uri _destination;
        Credential _creds;
        SyncUploadStatus _syncUploadStatus;
        
        int _maxBlockBatchCount;
    }
}
