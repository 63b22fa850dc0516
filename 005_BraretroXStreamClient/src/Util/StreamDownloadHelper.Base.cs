using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Client.Session;
using Braretro.XStream.Client.Stream;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;

namespace Braretro.XStream.Client.Util
{
    /// <summary>
    /// Provides basic methods used when downloading streams.
    /// </summary>
    public abstract class StreamDownloadHelper
    {
        #region Private Class: ThreadSessionInfo

        /// <summary>
        /// Per-thread record kept under its owning process, keyed by pseudo thread id so execution
        /// statistics can find the thread session that receives page accesses.
        /// </summary>
        private class ThreadSessionInfo
        {
            public readonly uint Discriminant;
            public readonly uint PseudoTid;
            public readonly ThreadSession Session;

            public ThreadSessionInfo(uint pseudoTid, uint discriminant, ThreadSession session)
            {
                PseudoTid = pseudoTid;
                Discriminant = discriminant;
                Session = session;
            }
        }
        #endregion

        ///
        /// <summary>
        /// Private class to hold process session info in a map.
        /// </summary>
        ///
        private class ProcessSessionInfo
        {
            /// <summary>
            /// Keyed by pseudo thread id; ThreadStarted adds with Dictionary.Add, so a repeated id
            /// for the same process throws ArgumentException.
            /// </summary>
            public readonly Dictionary<uint, ThreadSessionInfo> ThreadSessions = new Dictionary<uint, ThreadSessionInfo>();
            public readonly uint PseudoPid;
            public readonly string Name;
            public readonly ProcessSession Session;

            public ProcessSessionInfo(uint pseudoPid, string sName, ProcessSession oSession)
            {
                PseudoPid = pseudoPid;
                Name = sName;
                Session = oSession;
            }
        }

        ///
        /// <summary>
        /// Delegate signature for callbacks notifying an observer that data is being cached to a local file.
        /// </summary>
        ///
        /// <param name="oSender">Object that raised this event notification.</param>
        /// <param name="sCacheFilePath">File path in which the data was cached.</param>
        ///
        public delegate void BlockCacheCompleteHandler(StreamDownloadHelper oSender, string sCacheFilePath);

        ///
        /// <summary>
        /// Delegate signature for callbacks notifying an observer that an exception was raised during stream download.
        /// </summary>
        ///
        /// <param name="oSender">Object that raised this event notification.</param>
        /// <param name="e">The exception that was raised.</param>
        ///
        /// <returns>
        /// <para>Value <c>true</c> if the exception was handled in the called method.  Value <c>false</c> if the exception should be raised natively.</para>
        /// </returns>
        ///
        public delegate bool DownloadExceptionHandler(StreamDownloadHelper oSender, Exception e);

        ///
        /// <summary>
        /// Delegate signature for callbacks notifying an observer that the prefetch stage has completed.
        /// </summary>
        ///
        /// <param name="oSender">Object that raised this event notification.</param>
        ///
        public delegate void PrefetchCompleteHandler(StreamDownloadHelper oSender);

        ///
        /// <summary>
        /// Interface for stages of stream download.
        /// </summary>
        ///
        /// <remarks>
        /// Method calls into this class are illegal when called out-of-order.  For example the Start() method cannot be
        /// called before the Initialize() method.  Attempting to do so will throw an exception.
        /// </remarks>
        ///
        public enum Stage
        {
            ///
            /// <summary>
            /// Specifies that the stream downloader has not yet been started.  This is the initial state.
            /// </summary>
            ///
            NotStarted = 0,
            ///
            /// <summary>
            /// Indicates that the stream downloader is loading its prediction model.
            /// </summary>
            ///
            LoadingModel = 1,
            ///
            /// <summary>
            /// Specifies that the stream downloader is initializing.
            /// </summary>
            ///
            Initializing = 2,
            ///
            /// <summary>
            /// Specifies that the stream downloader is initialized.
            /// </summary>
            ///
            Initialized = 3,
            ///
            /// <summary>
            /// Specifies that the stream downloader is prefetching its initial page data.
            /// </summary>
            ///
            Prefetching = 4,
            ///
            /// <summary>
            /// Specifies that the stream downloader is waiting for a session start notification
            /// </summary>
            ///
            WaitingForSessionStart = 5,
            ///
            /// <summary>
            /// Specifies that the stream downloader is downloading the stream sequences.
            /// </summary>
            ///
            DownloadingSequences = 6,

            /// <summary>
            /// Specifies that the stream downloader has completed its work.
            /// </summary>
            Done = 7,
        }

        ///
        /// <summary>
        /// Delegate signature for callbacks notifying an observer that the stream download has completed.
        /// </summary>
        ///
        /// <param name="oSender">Object that raised this event notification.</param>
        ///
        public delegate void StreamDownloadCompleteHandler(StreamDownloadHelper oSender);

        ///
        /// <summary>
        /// Event to receive up call notifications when an exception is thrown while prefetching or downloading a stream.
        /// </summary>
        ///
        /// <remarks>
        /// <para>Method results:</para>
        /// <para>If the up call method returns false, the exception is immediately rethrown from the calling method.</para>
        /// <para>If the up call method returns true, the exception was handled and the prefetch or download method return false.</para>
        /// </remarks>
        ///
        public event DownloadExceptionHandler DownloadException;

        ///
        /// <summary>
        /// Event to receive up call notifications when the prefetch stage of stream download completes.
        /// </summary>
        ///
        public event PrefetchCompleteHandler PrefetchComplete;

        ///
        /// <summary>
        /// Event to receive up call notifications when the stream download completes.
        /// </summary>
        ///
        public event StreamDownloadCompleteHandler StreamDownloadComplete;

        ///
        /// <summary>
        /// Event to receive up call notifications when block data is downloaded and cached to a file.
        /// </summary>
        ///
        public event BlockCacheCompleteHandler BlockCacheComplete;

        ///
        /// <summary>
        /// Get the application session associated with the assembly or set of assemblies
        /// being streamed.
        /// </summary>
        ///
        public ApplicationSession ApplicationSession
        {
            get { return _appsession; }
        }

        ///
        /// <summary>
        /// Get the current stage of stream download process.
        /// </summary>
        ///
        /// <returns>
        /// <para>Enum specifying the current stage of stream download.</para>
        /// </returns>
        ///
        public Stage CurrentStage
        {
            get { return _eCurrentStage; }
        }

        ///
        /// <summary>
        /// Get the decoder callback used by this stream downloader.
        /// </summary>
        ///
        public DecodedCallback Callback
        {
            get { return _oCallback; }
        }

        ///
        /// <summary>
        /// Get the XLayer associated with this stream applicationProtocol.
        /// </summary>
        ///
        public StreamedSvmRef SvmRef
        {
            get { return _oXLayer; }
        }

        ///
        /// <summary>
        /// Construct a stream download helper.
        /// </summary>
        ///
        /// <param name="xlayerRef">The XLayer associated with this stream download.</param>
        /// <param name="fLocalCache">Specify true if native code and XML data should be cached locally, false otherwise.</param>
        ///
        public StreamDownloadHelper(StreamedSvmRef xlayerRef, bool fLocalCache)
        {
            // Checked up front because SvmRef is read for every execution statistic and for every
            // cache file path.
            if (xlayerRef is null)
            {
                throw new ArgumentNullException("xlayerRef");
            }

            _oXLayer = xlayerRef;
            _fLocalCache = fLocalCache;
        }

        ///
        /// <summary>
        /// Initialize the stream downloader.
        /// </summary>
        ///
        public void Initialize()
        {
            // The model must load first: initialization sizes the XLayer and builds the
            // application session from it.
            if (!_PerformModelLoadStage())
            {
                throw new Exception("Unable to load the model.");
            }

            if (!_PerformInitializationStage())
            {
                throw new Exception("Unable to initialize the stream downloader.");
            }
        }

        ///
        /// <summary>
        /// Start the sequence download thread.
        /// </summary>
        ///
        /// <exception cref="Exception">Thrown when an error condition occurs.</exception>
        ///
        /// <exception cref="InvalidOperationException">
        /// <para>Thrown if sequence download has not been initialized.</para>
        /// <para>- or -</para>
        /// <para>Thrown if sequence download has already been started.</para>
        /// </exception>
        ///
        public void Start()
        {
            // Only Initialized is accepted, so a second Start fails too, since _Cleanup always
            // moves the stage to Done.
            if (CurrentStage != Stage.Initialized)
            {
                throw new InvalidOperationException("The stream download has not been initialized.");
            }

            try
            {
                if (!_PerformPrefetchStage())
                {
                    return;
                }
                _PerformSequenceDownloadStage();
            }
            catch (Exception e)
            {
                // The handler's result decides whether to rethrow; with no handler registered the
                // exception propagates.
                bool fRethrow = (DownloadException == null) || !OnDownloadException(e);
                // Set before rethrowing so a shutdown check made by any other stage also sees the
                // failed download.
                Shutdown();
                if (fRethrow)
                {
                    throw;
                }
            }
            finally
            {
                // Runs on every exit path, including a false prefetch, so the buffering UI is
                // never left showing and decoders are always disposed.
                HideBufferingUI();
                _Cleanup();
            }
        }

        ///
        /// <summary>
        /// Request that the stream download shutdown normally.
        /// </summary>
        ///
        public void Shutdown()
        {
            // Only raises a flag; the download loop and the stage checks poll it, so a block
            // already downloading finishes first.
            Interlocked.Exchange(ref _iShutdown, 1);
        }

        ///
        /// <summary>
        /// Notify this stream downloader that a block of data has been decoded.
        /// </summary>
        ///
        /// <param name="iSourcePageIndex">The source page for the block that was decoded.</param>
        /// <param name="iTargetPageIndex">The decoded target page.</param>
        ///
        public void BlockDecoded(int iSourcePageIndex, int iTargetPageIndex)
        {
            // A page counts toward the current block only if its source page lies inside the
            // block's range. A negative length means read to end, so then only the lower bound
            // applies. Example: offset 10, length 4 accepts source pages 10 to 13.
            if ((_xferblock != null) && (iSourcePageIndex >= _xferblock.Offset))
            {
                if ((_xferblock.Length < 0) || (iSourcePageIndex < _xferblock.Offset + _xferblock.Length))
                {
                    _xferblock.OnPageReceived(iTargetPageIndex);

                    // Each decoded page shortens the remaining buffer; once the count reaches zero
                    // the buffering UI is hidden. The count never goes below zero.
                    if (_lBufferQueueLength > 0)
                    {
                        _lBufferQueueLength--;
                        if (_lBufferQueueLength == 0)
                        {
                            HideBufferingUI();
                        }
                    }
                }
            }
        }

        ///
        /// <summary>
        /// Save the transcript for the stream download session.
        /// </summary>
        ///
        /// <param name="s">The stream to which the transcript will be saved.</param>
        ///
        /// <exception cref="InvalidOperationException">Thrown if the stream download has not yet been initialized.</exception>
        ///
        public void SaveTranscript(System.IO.Stream s)
        {
            if (_appsession is null)
            {
                throw new InvalidOperationException("The stream downloader has not yet been initialized.");
            }
            _appsession.SaveTranscript(s);
        }

        ///
        /// <summary>
        /// Handler to handle application end events.
        /// </summary>
        ///
        public void ApplicationEnded()
        {
            Shutdown();
        }

        ///
        /// <summary>
        /// Handler to handle process start events.
        /// </summary>
        ///
        /// <param name="sender">The sender of this event.</param>
        /// <param name="pid">The new process id (pid) this event.</param>
        /// <param name="pseudoPid">The pseudo process id of this event.</param>
        /// <param name="sProcessName">Name of the process being started.</param>
        /// <param name="sStartupFilePath">Path to the executable being started on this process.</param>
        ///
        public void ProcessStarted(VirtualAppSession sender, uint pid, uint pseudoPid, string sProcessName, string sStartupFilePath)
        {
            lock (_oLock)
            {
                // Names are upper-cased so the same process name always maps to the same process
                // session whatever its casing.
                string sNormalizedName = sProcessName.ToUpperInvariant();
                ProcessSession oSubsession = _appsession.CreateProcess(sNormalizedName);
                // Add throws on a pseudo pid that is already registered; ProcessEnded must remove
                // it before the id can be used again.
                _hshProcessInfo.Add(pseudoPid, new ProcessSessionInfo(pseudoPid, sNormalizedName, oSubsession));
            }
        }

        ///
        /// <summary>
        /// Handler to handle thread start events.
        /// </summary>
        ///
        /// <param name="sender">The sender of this event.</param>
        /// <param name="pseudoPid">The pseudo process id of the process with which the thread event was associated.</param>
        /// <param name="pseudoTid">The id of the thread being started.</param>
        /// <param name="discriminant">Discriminant for the execution path.</param>
        ///
        public void ThreadStarted(VirtualAppSession sender, uint pseudoPid, uint pseudoTid, uint discriminant)
        {
            lock (_oLock)
            {
                // The indexer throws KeyNotFoundException if the process start was not seen first,
                // so thread events must follow their process event.
                ProcessSessionInfo oProcInfo = _hshProcessInfo[pseudoPid];
                ThreadSession oSubsession = oProcInfo.Session.CreateThread(discriminant);
                oProcInfo.ThreadSessions.Add(pseudoTid, new ThreadSessionInfo(pseudoTid, discriminant, oSubsession));
            }
        }

        ///
        /// <summary>
        /// Handler to handle process end events.
        /// </summary>
        ///
        /// <param name="sender">The sender of this event.</param>
        /// <param name="pseudoPid">The pseudo process id of the process ending.</param>
        ///
        public void ProcessEnded(VirtualAppSession sender, uint pseudoPid)
        {
            lock (_oLock)
            {
                _hshProcessInfo.Remove(pseudoPid);
            }
        }

        ///
        /// <summary>
        /// Provide this stream download helper with basic block execution statistics.
        /// </summary>
        ///
        /// <param name="sender">The sender of this stat.</param>
        /// <param name="stat">Execution statistics.</param>
        ///
        public void ExecutionStatistic(VirtualAppSession sender, SvmExecutionStatistic stat)
        {
            // Statistics for other layers are ignored, so page numbers are only applied to this
            // stream.
            if (SvmRef.Id != stat.SvmId)
            {
                return;
            }

            ThreadSession oThreadSession = null;
            lock (_oLock)
            {
                // Only the lookup is locked; the page accesses below run outside the lock so
                // decode callbacks can run without holding it.
                oThreadSession = _hshProcessInfo[stat.PseudoPid].ThreadSessions[stat.PseudoTid].Session;
            }

            // Pass page access to the thread session.  DecodedCallback will call BlockDecoded above, indicating that the
            // page access has been processed.
            int iStartPage = (int)(stat.Offset / ModelCompiler.PageSize);
            // The last byte decides the end page. Example: offset 4000 and 200 bytes cover bytes
            // 4000 to 4199, which is pages 0 to 1. With zero bytes the end page falls before the
            // start page and no page is touched.
            int iEndPage = (int)((stat.Offset + stat.Bytes - 1) / ModelCompiler.PageSize);

            for (int iPage = iStartPage; iPage <= iEndPage; iPage++)
            {
                oThreadSession.OnPageAccess(iPage);
            }
        }

        ///
        /// <summary>
        /// Add a range header to a http request.
        /// </summary>
        ///
        /// <param name="oReq">The request to modify.</param>
        /// <param name="lOffset">Starting offset of the request.</param>
        /// <param name="lLength">
        /// <para>Length of the range requested.</para>
        /// <para>- or -</para>
        /// <para>Value -1 if read to end of stream is requested.</para>
        /// </param>
        ///
        /// <exception cref="ArgumentException">Thrown if lOffset is negative.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if values overflow when converted from long to int.</exception>
        ///
        public static void AddRequestRange(HttpWebRequest oReq, long lOffset, long lLength)
        {
            if (lOffset < 0)
            {
                throw new ArgumentException("The offset must be larget than zero.");
            }

            // Offset zero with no length is the whole resource, so no Range header is needed.
            if ((lOffset == 0) && (lLength < 0))
            {
                return;
            }

            // Need to construct a long range?  See if we can get to the internal method to do it.
            MethodInfo meth = null;
            string sRangeValue = string.Empty;
            long lEndRange = -1;

            if (lLength > 0)
            {
                // HTTP byte ranges include the end byte, hence the minus one. Example: offset 100
                // and length 50 give bytes=100-149.
                lEndRange = (lOffset + lLength) - 1;
                sRangeValue = string.Format("bytes={0}-{1}", lOffset, lEndRange);
            }
            else
            {
                sRangeValue = string.Format("bytes={0}-", lOffset);
            }

            // Perform the reflection call to set the long range.
            if (meth is null)
            {
                // The header is added through the non-public method because it takes the range as
                // text and so can carry offsets beyond int. AddRange here only takes int values.
                meth = typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string), typeof(string) }, null);
            }

            if (meth != null)
            {
                meth.Invoke(oReq.Headers, new object[] { HttpRequestHeader.Range.ToString(), sRangeValue });
            }
            else
            {
                // Fallback when reflection finds nothing: the int AddRange overloads are used only
                // if the end fits in an int. In the open-ended case lEndRange stays -1, so only
                // the offset is cast.
                if (lEndRange < int.MaxValue)
                {
                    // If we cannot access the method with the long range, set range the old-fashioned way.
                    if (lLength > 0)
                    {
                        oReq.AddRange((int)lOffset, (int)lEndRange);
                    }
                    else
                    {
                        oReq.AddRange((int)lOffset);
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException(lOffset > int.MaxValue ? "Offset" : "Length");
                }
            }
        }

        ///
        /// <summary>
        /// Delegate event OnDownloadException throws an event when an exception is raised during download.
        /// </summary>
        ///
        /// <param name="e">The thrown exception.</param>
        ///
        /// <returns>
        /// <para>The result of the DownloadException event handler.</para>
        /// <para>- or -</para>
        /// <para>True if no handler is registered.</para>
        /// </returns>
        ///
        protected bool OnDownloadException(Exception e)
        {
            // The delegate is read twice here, so a handler removed between the check and the call
            // on another thread would give a null call.
            if (DownloadException != null)
            {
                return DownloadException(this, e);
            }
            else
            {
                return true;
            }
        }

        ///
        /// <summary>
        /// Delegate event OnPrefetchComplete throws an event notifying it has completed.
        /// </summary>
        ///
        protected void OnPrefetchComplete()
        {
            if (PrefetchComplete != null)
            {
                PrefetchComplete(this);
            }
        }

        ///
        /// <summary>
        /// Delegate event OnStreamDownloadComplete throws an event notifying it has completed.
        /// </summary>
        ///
        protected void OnStreamDownloadComplete()
        {
            if (StreamDownloadComplete != null)
            {
                StreamDownloadComplete(this);
            }
        }

        ///
        /// <summary>
        /// Notify observers that data has been downloaded and cached to a temporary file.
        /// </summary>
        ///
        /// <param name="sCacheFilePath">File to which the data was cached.</param>
        ///
        protected void OnBlockCacheComplete(string sCacheFilePath)
        {
            if (BlockCacheComplete != null)
            {
                BlockCacheComplete(this, sCacheFilePath);
            }
        }

        ///
        /// <summary>
        /// Reset the stream download stage.
        /// </summary>
        ///
        /// <remarks>
        /// It is legal to call this method when the download is not in progress.
        /// </remarks>
        ///
        protected void ResetStage()
        {
            // Clearing the flag lets a helper that was shut down run through the stages again.
            Interlocked.Exchange(ref _iShutdown, 0);
            _eCurrentStage = Stage.NotStarted;
            TraceInfo("Stream downloader stage reset.");
        }

        private void _Cleanup()
        {
            // Decoders left unfinished, and so still in the map, are disposed here; finished
            // cached blocks were already removed and closed.
            foreach (SequencedFileDecoderStream oDecoder in _hshDecoders.Values)
            {
                oDecoder.Dispose();
            }
            _hshDecoders.Clear();

            if (_oCallback != null)
            {
                _oCallback = null;
            }

            _TransitionStage(Stage.Done);
        }

        private static string _BuildDownloadedBlockKey(TransferBlock oBlock)
        {
            return ModelCompiler.GetStreamFilename(oBlock.AssetType, oBlock.XStream);
        }

        /// <summary>
        /// There is one decoder per asset type and stream; the key comparison ignores case. fRemove
        /// hands the decoder to the caller so it can close it without it being disposed again in
        /// _Cleanup.
        /// </summary>
        private SequencedFileDecoderStream _GetDecoderForBlock(TransferBlock oBlock, bool fRemove)
        {
            string sKey = _BuildDownloadedBlockKey(oBlock);

            SequencedFileDecoderStream oDecoder;
            if (_hshDecoders.ContainsKey(sKey))
            {
                oDecoder = _hshDecoders[sKey];

                if (fRemove)
                {
                    _hshDecoders.Remove(sKey);
                }
            }
            else
            {
                LongFileStream oCacheFile = null;

                if (_ShouldCacheBlock(oBlock))
                {
                    // The cache file sits next to the layer file with a .temp suffix.
                    // FileMode.Create overwrites any file left over from an earlier run.
                    string sCacheFile = ModelCompiler.GetStreamFilename(oBlock.AssetType, oBlock.XStream) + ".temp";
                    sCacheFile = Path.Combine(LongFile.GetDirectoryName(SvmRef.Path), sCacheFile);
                    oCacheFile = LongFile.Open(sCacheFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                }
                // oCacheFile is null when the block is not cached, so the decoder only decodes.
                oDecoder = new SequencedFileDecoderStream(_oCallback, oCacheFile);
                _hshDecoders.Add(sKey, oDecoder);
            }

            return oDecoder;
        }

        private bool _ShouldCacheBlock(TransferBlock oBlock)
        {
            return (_fLocalCache && ((oBlock.AssetType == AssetTypes.DataChunk) || (oBlock.AssetType == AssetTypes.BlockMap)));
        }

        private void _CacheTransferBlock(TransferBlock oBlock)
        {
            if(!_ShouldCacheBlock(oBlock))
            {
                return;
            }

            // The decoder is removed before closing so a later block for the same stream opens a
            // fresh decoder and cache file.
            SequencedFileDecoderStream oDecoder = _GetDecoderForBlock(oBlock, true);
            string sCacheFilePath = oDecoder.CacheFilePath;
            oDecoder.Close();

            if (string.IsNullOrEmpty(sCacheFilePath))
            {
                return;
            }

            if (!oDecoder.Cachable)
            {
                // A decoder that is not cachable leaves a partial file, which is deleted and so
                // never reported as a finished cache.
                File.Delete(sCacheFilePath);
            }
            else
            {
                OnBlockCacheComplete(sCacheFilePath);
            }
        }

        private void _DoStreamDownload()
        {
            while (_iShutdown == 0)
            {
                long lReceiveQueueLength = 0;
                bool fCompleted;

                // fCompleted ends the loop. A null block without completion means nothing is ready
                // yet, so the loop polls.
                _xferblock = _appsession.ApplicationStreamManager.GetNextTransferBlock(out fCompleted, out lReceiveQueueLength);

                if (fCompleted)
                {
                    // There are no more blocks.
                    OnStreamDownloadComplete();
                    break;
                }

                if (_xferblock is null)
                {
                    // No data, loop to wait for data to arrive.
                    Thread.Sleep(TransferLoopIdleMs);
                    continue;
                }

                SequencedFileDecoderStream oDecoder = _GetDecoderForBlock(_xferblock, false);

                // The casts limit block offsets and lengths to the int range.
                if (oDecoder.IsRangeDecoded((int)_xferblock.Offset, (int)_xferblock.Length))
                {
                    // The entire range has already been decoded - it can be mapped to its decoded offset
                    // directly without downloading the stream data.
                    for (int iEndBlock = (int)(_xferblock.Offset + _xferblock.Length), iBlock = (int)_xferblock.Offset; iBlock < iEndBlock; iBlock++)
                    {
                        _xferblock.OnPageReceived(oDecoder.GetTargetBlock(iBlock));
                    }
                }
                else
                {
                    // The receive queue length is in 4 KB pages, hence the factor of 4096 in the
                    // trace.
                    _lBufferQueueLength = lReceiveQueueLength;
                    TraceInfo(string.Format("Transfer buffer size is {0} bytes.", _lBufferQueueLength * ModelCompiler.PageSize));

                    if (_lBufferQueueLength > 0)
                    {
                        ShowBufferingUI(_lBufferQueueLength);
                    }
                    else
                    {
                        HideBufferingUI();
                    }

                    // Format the URL that contains the specified block
                    Uri uriPath = BuildSequencePath(_xferblock.AssetType, _xferblock.XStream);

                    // Download the block
                    TraceInfo(string.Format("Starting download of block: {0}", _xferblock));
                    // Starts at 1, so one SequenceDownloadException is retried and the second is
                    // rethrown.
                    int iErrorCount = 1;

                    while (true)
                    {
                        try
                        {
                            bool fRangeAcquired = true;

                            // If Range() requires initialization, then we download it by itself first.
                            if (oDecoder.NeedInitialization((int)_xferblock.Offset, (int)_xferblock.Length))
                            {
                                long lOffset = 0;

                                // The decoder reports how much initialization data it still needs.
                                // Each chunk is read at the running offset until it reports zero,
                                // or until a download returns false.
                                while (oDecoder.InitializationSize > 0)
                                {
                                    long lInitSize = oDecoder.InitializationSize;

                                    if (!DownloadFile(uriPath, oDecoder, lOffset, lInitSize))
                                    {
                                        fRangeAcquired = false;
                                        break;
                                    }
                                    else
                                    {
                                        lOffset += lInitSize;
                                    }
                                }
                            }

                            if (fRangeAcquired)
                            {
                                SequencedFileDecoderStream.DecodingRange pr = oDecoder.GetDownloadRange((int)_xferblock.Offset, (int)_xferblock.Length);

                                // Download data to the decoder
                                if (DownloadFile(uriPath, oDecoder, pr.ByteOffset, pr.ByteLength))
                                {
                                    oDecoder.Flush();
                                    // Caching happens only after the decoder is flushed, so the
                                    // cache file holds all the decoded data before it is closed.
                                    _CacheTransferBlock(_xferblock);
                                }
                            }
                            // A false return from DownloadFile also reaches here, so the block is
                            // dropped without a retry; only exceptions retry.
                            break;
                        }
                        catch (SequenceDownloadException e)
                        {
                            TraceInfo(string.Format("Exception during download of block '{0}': {1}\n{2}", _xferblock, e.Message, e.StackTrace));
                            iErrorCount--;

                            if (iErrorCount < 0)
                            {
                                // Give up and throw back to the caller.
                                throw;
                            }
                            oDecoder.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }
            }
        }

        private void _TransitionStage(Stage eExpectedStage)
        {
            _eCurrentStage = eExpectedStage;
            TraceInfo(string.Format("Stream downloader transition to stage {0}.", _eCurrentStage));
        }

        private void _PerformSequenceDownloadStage()
        {
            _TransitionStage(Stage.DownloadingSequences);
            _DoStreamDownload();
        }

        private bool _PerformPrefetchStage()
        {
            lock (_oLock)
            {
                // The stage change is locked so it cannot interleave with initialization or model
                // load; the prefetch itself runs unlocked.
                _TransitionStage(Stage.Prefetching);
            }

            // Cleared so pages decoded during prefetch are not counted against a stale block.
            _xferblock = null;
            if (!PrefetchStream())
            {
                return false;
            }

            // A shutdown requested during prefetch skips the sequence stage and the
            // prefetch-complete event.
            if (_iShutdown != 0)
            {
                return false;
            }

            OnPrefetchComplete();
            return true;
        }

        private bool _PerformInitializationStage()
        {
            lock (_oLock)
            {
                _TransitionStage(Stage.Initializing);

                // Clear process info list
                _hshProcessInfo.Clear();

                // Set the length of the XLayer.
                _oXLayer.Init((long)_model.TotalPages * ModelCompiler.PageSize);

                // Create the decoder callback instance.
                _oCallback = new DecodedCallback(this);

                // Create the application session
                _appsession = new ApplicationSession(_model);
                _TransitionStage(Stage.Initialized);
            }

            if (_iShutdown != 0)
            {
                return false;
            }
            return true;
        }

        private bool _PerformModelLoadStage()
        {
            lock (_oLock)
            {
                _TransitionStage(Stage.LoadingModel);
                _model = LoadModel();
            }

            // A null model and a requested shutdown both stop Initialize, which then throws.
            if ((_iShutdown != 0) || (_model is null))
            {
                return false;
            }

            return true;
        }

        ///
        /// <summary>
        /// Build the URI of a stream sequence.
        /// </summary>
        ///
        /// <param name="eAssetType">The asset type of the sequence.</param>
        /// <param name="lStreamId">The id of the stream.</param>
        ///
        /// <returns>
        /// The URI (can be full or relative) of the sequence.
        /// </returns>
        ///
        public abstract Uri BuildSequencePath(AssetTypes eAssetType, long lStreamId);

        ///
        /// <summary>
        /// Tracing function called to trace the progress of prefetching or downloading a stream.
        /// </summary>
        ///
        /// <param name="sMsg">The trace information to trace to whatever is providing the tracing facility.</param>
        ///
        protected abstract void TraceInfo(string sMsg);

        ///
        /// <summary>
        /// Download a file.
        /// </summary>
        ///
        /// <param name="uriPath">The URI (can be full or relative) of the file to download.</param>
        /// <param name="stmTarget">The target stream into which the sequence will be written.</param>
        /// <param name="lOffset">Offset to get.</param>
        /// <param name="lLength">Number of bytes to get.</param>
        ///
        /// <returns>
        /// True if the data was downloaded and written successfully.  False if the download did not complete successfully, but
        /// may be able to be retried.
        /// </returns>
        ///
        /// <exception cref="SequenceDownloadException">
        /// Thrown when a failure occurs that is naturally non-recoverable, such as failure of the underlying media.
        /// </exception>
        ///
        protected abstract bool DownloadFile(Uri uriPath, System.IO.Stream stmTarget, long lOffset, long lLength);

        ///
        /// <summary>
        /// Prefetch the initial portion of the stream used to start execution in a timely fashion.
        /// </summary>
        ///
        /// <returns>
        /// False if an error occurred while prefetching (the exception is handled by the DownloadException event), true otherwise.
        /// </returns>
        ///
        protected abstract bool PrefetchStream();

        ///
        /// <summary>
        /// Display a UI indicating that the XStream is buffering.
        /// </summary>
        ///
        /// <param name="lPageBufferSize">Size of the buffer, in 4K pages.</param>
        ///
        protected abstract void ShowBufferingUI(long lPageBufferSize);

        ///
        /// <summary>
        /// Hide the XStream buffering UI.
        /// </summary>
        ///
        protected abstract void HideBufferingUI();

        ///
        /// <summary>
        /// Load the model to be used for prediction.
        /// </summary>
        ///
        /// <returns>The prediction model or null if no model can be loaded.</returns>
        ///
        protected abstract Model.Model LoadModel();

        private Model.Model _model;
        private Stage _eCurrentStage = Stage.NotStarted;
        private DecodedCallback _oCallback;
        private ApplicationSession _appsession;

        private TransferBlock _xferblock;
        private long _lBufferQueueLength = 0;
        private StreamedSvmRef _oXLayer;
        private int _iShutdown = 0;
        private bool _fLocalCache;

        private readonly object _oLock = new object();
        private readonly Dictionary<uint, ProcessSessionInfo> _hshProcessInfo = new Dictionary<uint, ProcessSessionInfo>();
        private readonly Dictionary<string, SequencedFileDecoderStream> _hshDecoders = new Dictionary<string, SequencedFileDecoderStream>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Frequency in milliseconds with which the transmission loop checks for blocks.
        /// </summary>
        public const int TransferLoopIdleMs = 5;
    }
}
