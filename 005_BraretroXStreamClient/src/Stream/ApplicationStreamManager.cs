using System;
using System.Collections.Generic;
using Braretro.XStream.Client.Session;
using Braretro.XStream.Model.Assets;

namespace Braretro.XStream.Client.Stream
{
    /// <summary>
    /// Decides which transfer block to send next for one application session. Each transition gets
    /// at most one block, and pages count as received once and are never forgotten.
    /// </summary>
    public class ApplicationStreamManager
    {
        public const int DefaultPanicPageLength = 64;
        public const int DefaultObjectPageLength = 256;
        public const int RestWaitIntervalMs = 8 * 1000;

        private ApplicationSession _app;
        private bool _fTransferCompleted;
        private Dictionary<long, TransferBlock> _dictTransitions;
        private Dictionary<long, long> _dictReceivedPages;
        private List<TransferBlock> _lRestXfers;
        private TransferBlock _xferPrefetch;
        private Dictionary<ThreadSession, DateTime> _dictThreadSchedule;
        private Dictionary <string,Dictionary<long,PseudoThread>> _dictPseudoThreads;
        private List<PseudoThread> _lPseudoThreads;

        public bool TransferCompleted
        {
            get { return _fTransferCompleted; }
        }

        public ApplicationStreamManager (ApplicationSession app)
        {
            _app = app;
            _fTransferCompleted = false;
            // A single shared block stands for every prefetch transition, so those transitions are
            // never scheduled again on their own.
            _xferPrefetch = new TransferBlock(this, Model.Assets.AssetTypes.Prefetch, null, -1, 0, -1);
            _lRestXfers = new List<TransferBlock>();
            _dictThreadSchedule = new Dictionary<ThreadSession, DateTime>();
            _dictTransitions = new Dictionary<long, TransferBlock>();
            _dictReceivedPages = new Dictionary<long, long>();

            // Prefetch must be applied before any scheduling, or its transitions would be sent a
            // second time as ordinary blocks.
            if (_app.Model.Prefetch)
            {
                _ApplyPrefetchData();
            }
            // Expects each origin transition to target a process start state and each of those to
            // target thread start states; any other target gives a null and throws.
            _ConstructPsuedoThreads();
        }

        // Construct the initial dictionary that corresponds to the blocks that should be loaded
        // via the initial prefetch.  Also fill in the dictionary of received pages
        private void _ApplyPrefetchData ()
        {
            foreach (var t in _app.Model.Assets.PrefetchTransitions)
            {
                _dictTransitions[t.Id] = _xferPrefetch;

                // Pretend that we received all of these pages for the prefetch list so that finalization blocks
                // get returned properly.
                for (int i = 0; i < t.PageSequence.Length; i++)
                {
                    OnPageReceived(t.PageSequence[i]);
                }
            }
        }

        private void _ConstructPsuedoThreads ()
        {
            _dictPseudoThreads = new Dictionary<string, Dictionary<long, PseudoThread>>();
            _lPseudoThreads = new List<PseudoThread>();

            // Earlier code compiled out a process/thread layout so use this data structure to construct
            // pseduo threads 
            foreach (var te in _app.Model.OriginState.Transitions)
            {
                var pss = te.Target as Braretro.XStream.Model.Automata.ProcessStartState;
                if (!_dictPseudoThreads.ContainsKey(pss.ProcessName))
                {
                    _dictPseudoThreads[pss.ProcessName] = new Dictionary<long, PseudoThread>();
                }
                foreach (var tThreadStart in pss.Transitions)
                {
                    var threadStart = tThreadStart.Target as Braretro.XStream.Model.Automata.ThreadStartState;
                    var pt = new PseudoThread(_app.Model, threadStart);
                    _lPseudoThreads.Add(pt);
                    // A repeated discriminant within one process overwrites the dictionary entry,
                    // but both pseudo threads stay in the list.
                    _dictPseudoThreads[pss.ProcessName][threadStart.ThreadDiscriminant] = pt;
                }
            }

        }

        /// <summary>
        /// Priority order: buffering transitions, then panic or object pages, then threads that are
        /// buffering, then all real threads, then inactive pseudo threads, then rest blocks.
        /// Returns null while idle or when done, and fComplete is true only when every rest block
        /// has been handed out.
        /// </summary>
        public TransferBlock GetNextTransferBlock(out bool fComplete, out long lBufferSize)
        {
            TransferBlock xfer = null;
            fComplete = false;
            lBufferSize = 0;
            var dtLastAccess = DateTime.MinValue;
            List<PseudoThread> colPseudoThreads;

            // Get all threads (physical and psuedo) 
            var colThreads = new List<ThreadSession>();
            foreach (var thread in _app.GetAllThreads())
            {
                colThreads.Add(thread);
                // Tracks the latest page access across all threads; this drives the rest-wait
                // pause further down.
                if (thread.LastPageAccess > dtLastAccess)
                {
                    dtLastAccess = thread.LastPageAccess;
                }
                if (!_dictThreadSchedule.ContainsKey(thread))
                {
                    // New threads start at MinValue, so they sort first and get served before
                    // threads that were scheduled recently.
                    _dictThreadSchedule[thread] = DateTime.MinValue;
                }
                if (_dictPseudoThreads.ContainsKey(thread.ProcessSession.ProcessName) && _dictPseudoThreads[thread.ProcessSession.ProcessName].ContainsKey(thread.ThreadDiscriminant))
                {
                    // A pseudo thread that now has a matching real thread stops predicting, which
                    // avoids scheduling the same pages twice.
                    _dictPseudoThreads[thread.ProcessSession.ProcessName][thread.ThreadDiscriminant].SetActive();
                }
            }
            colThreads.Sort((t1, t2) => _dictThreadSchedule[t1].CompareTo(_dictThreadSchedule[t2]));

            // Schedule psuedo-threads only after regular threads have been scheduled - and process them
            // in order of when they were last scheduled
            colPseudoThreads = new List<PseudoThread>();
            foreach (var pt in _lPseudoThreads)
            {
                if (!pt.Active)
                {
                    colPseudoThreads.Add(pt);
                }
            }
            // The least recently scheduled pseudo thread goes first, so prefetch rotates among
            // them.
            colPseudoThreads.Sort((t1, t2) => t1.LastScheduledTime.CompareTo(t2.LastScheduledTime));

            var lBufferTransitions = new List<Braretro.XStream.Model.Automata.Transition>();
            foreach (var thread in colThreads)
            {
                _GetBufferTransitionsForThread(thread, lBufferTransitions);
            }
            foreach (var t in lBufferTransitions)
            {
                xfer = _GetTransferBlock(t);

                if (xfer == null)
                {
                    // With no block yet, the whole transition length counts. With a block, only
                    // the part not yet received counts; for example, length 100 with 40 received
                    // adds 60.
                    lBufferSize += t.Length;
                }
                else
                {
                    lBufferSize += (xfer.Length - xfer.Received);
                }
            }

            if (lBufferSize > 0)
            {
                Console.WriteLine (string.Format ("XSTREAM: Detected buffering condition length {0} with edges {1}", lBufferSize, Model.Automata.Transition.GetString (lBufferTransitions)));
                // Try to send page sequences that are being recalled now
                for (int i = 0; i < lBufferTransitions.Count; i++)
                {
                    xfer = _CheckCreateTransferBlock(lBufferTransitions[i]);

                    if (xfer != null)
                    {
                        return xfer;
                    }
                }
            }
            foreach (var thread in colThreads)
            {
                PageSequence seqPanicOrObject;
                int iPageUpperBound;

                if (thread.GetPanicOrObjectState(out seqPanicOrObject, out iPageUpperBound))
                {
                    xfer = _CreatePanicOrObjectTransferBlock(seqPanicOrObject, iPageUpperBound);

                    if (xfer != null)
                    {
                        return xfer;
                    }
                }
            }
            // Check to see if threads (real ones) are buffering, and send the pages during buffering states
            // first
            foreach (var thread in colThreads)
            {
                if (thread.Buffering)
                {
                    xfer = _GetTransferBlock(thread);
                    if (xfer != null)
                    {
                        return xfer;
                    }
                }
            }
            // Now check for regular blocks from regular threads to send - if a thread is not returning a regular block,
            // it could be because its wait for the completion of a transition for another thread
            foreach (var thread in colThreads)
            {
                xfer = _GetTransferBlock(thread);
                if (xfer != null)
                {
                    return xfer;
                }
            }

            // Now check for blocks from psuedo threads (blocks they think will be good for prefetch that
            // do not correspond to a real thread.)
            foreach (var pt in colPseudoThreads)
            {
                if (!pt.Active)
                {
                    xfer = _GetTransferBlock(pt);
                    if (xfer != null)
                    {
                        return xfer;
                    }
                }
            }

            // Pause if we had activity recently - to make sure that the cache is as full as it can be given the current
            // state of the app
            if (DateTime.UtcNow - dtLastAccess < TimeSpan.FromMilliseconds (RestWaitIntervalMs))
            {
                return null;
            }

            // If we haven't seen any threads recently, and there was no page data left to transmit - then look
            // for blocks that we may not have transferred.

            // If a prefetch transition is blocking, its possible that all of the specific pages from the prefetch were
            // delivered, but this block could not be transferred because its blocked on the prefetch block needing
            // to be received.  During prefetch this can cause a deadlock, so check for and send those blocks here.

            xfer = _CheckCreateRestTransferBlock();

            // If this block does not have more rest pages left, be sure to fall through and return null so that
            // the "transfer complete" method can be set.
            if (xfer != null)
            {
                return xfer;
            }

            fComplete = true;
            return null;
        }

        /// <summary>
        /// Collects the transitions a buffering thread still needs, skipping completed blocks,
        /// fully received ones and ones already in the list, so each appears once.
        /// </summary>
        private void _GetBufferTransitionsForThread (ThreadSession thread, List <Braretro.XStream.Model.Automata.Transition> lBufferTranstions)
        {
            var sch = thread.BufferingSchedule;
            TransferBlock xfer;

            if (sch == null)
            {
                return;
            }

            foreach (var t in sch)
            {
                xfer = _GetTransferBlock(t);

                if (xfer != null && xfer.Completed)
                {
                    continue;
                }

                if (_AllPagesReceived(t) || lBufferTranstions.Contains(t))
                {
                    continue;
                }

                lBufferTranstions.Add(t);
            }
        }

        private TransferBlock _GetTransferBlock(ThreadSession thread)
        {
            foreach (var e in thread.PredictionSchedule)
            {
                var xfer = _CheckCreateTransferBlock(e);

                if (xfer != null)
                {
                    // Stamps the thread so that, in the next call, it sorts after threads that
                    // have not been served.
                    _dictThreadSchedule[thread] = DateTime.UtcNow;
                    return xfer;
                }
            }
            return null;
        }

        private TransferBlock _GetTransferBlock(PseudoThread pthread)
        {
            foreach (var e in pthread.PredictionSchedule)
            {
                var xfer = _CheckCreateTransferBlock(e);

                if (xfer != null)
                {
                    pthread.LastScheduledTime = DateTime.UtcNow;
                    return xfer;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the transition already has a block. When every page has already
        /// arrived, it records a cached marker so the transition is not checked again.
        /// </summary>
        private TransferBlock _CheckCreateTransferBlock (Braretro.XStream.Model.Automata.Transition e)
        {
            if (_dictTransitions.ContainsKey(e.Id))
                return null;

            if (_AllPagesReceived(e))
            {
                _dictTransitions[e.Id] = new TransferBlock(this, Model.Assets.AssetTypes.CachedTransition, e, -1, -1, -1);
                return null;
            }

            var entry = _app.Model.Assets.GetAssetForTransition(e);
            var xfer = new TransferBlock(this, Model.Assets.AssetTypes.Transition, e, entry.SequenceId, 0, _app.Model.Assets.GetSequenceLength (entry.SequenceId));
            _dictTransitions[e.Id] = xfer;

            return xfer;
        }

        private bool _AllPagesReceived(Braretro.XStream.Model.Automata.Transition e)
        {
            lock (_dictReceivedPages)
            {
                for (int i = 0; i < e.PageSequence.Length; i++)
                {
                    if (!_dictReceivedPages.ContainsKey(e.PageSequence[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private TransferBlock _CheckCreateRestTransferBlock()
        {
            // Ceiling division. For example, 1000 rest pages at 256 per stream need 4 blocks. Once
            // that many are issued, the transfer is marked complete.
            long cLastBlockNeeded = (_app.Model.Assets.RestSequence.Length + _app.Model.Assets.RestPagesPerStream - 1) / _app.Model.Assets.RestPagesPerStream;

            if (_lRestXfers.Count == cLastBlockNeeded)
            {
                _fTransferCompleted = true;
                return null;
            }

            var xferRest = new TransferBlock(this, Model.Assets.AssetTypes.Rest, null, _lRestXfers.Count, 0, -1);
            _lRestXfers.Add(xferRest);
            return xferRest;
        }

        /// <summary>
        /// Builds a block starting at the first page of the sequence that has not arrived, or
        /// returns null when all have arrived.
        /// </summary>
        private TransferBlock _CreatePanicOrObjectTransferBlock(PageSequence seqPanic, int iPageUpperBound)
        {
            for (int i = 0; i < seqPanic.Length; i++)
            {
                lock (_dictReceivedPages)
                {
                    if (_dictReceivedPages.ContainsKey(seqPanic[i]))
                    {
                        continue;
                    }
                }

                // Clamp the block to the thread's page upper bound, or to the end of the application
                // when no bound is given.

                if (iPageUpperBound < 0)
                {
                    iPageUpperBound = _app.Model.TotalPages;
                }
                // The length is the smallest of 256, the pages left in the app, and the count up
                // to the bound inclusive. For example, page 100 with bound 150 gives 51.
                return new TransferBlock (this, Model.Assets.AssetTypes.Object, null, -1, seqPanic[i], Math.Min(Math.Min (DefaultObjectPageLength, _app.Model.TotalPages - seqPanic[i]), iPageUpperBound - seqPanic[i] + 1));
            }

            return null;
        }

        private TransferBlock _GetTransferBlock(Braretro.XStream.Model.Automata.Transition e)
        {
            if (_dictTransitions.ContainsKey(e.Id))
            {
                return _dictTransitions[e.Id];
            }
            return null;
        }

        public bool IsPageReceived(long l)
        {
            lock (_dictReceivedPages)
            {
                return _dictReceivedPages.ContainsKey(l);
            }
        }

        /// <summary>
        /// Keeps only the first arrival time; later duplicates are ignored.
        /// </summary>
        public void OnPageReceived(long lPage)
        {
            lock (_dictReceivedPages)
            {
                if (!_dictReceivedPages.ContainsKey(lPage))
                {
                    _dictReceivedPages[lPage] = DateTime.UtcNow.Ticks;
                }
            }
        }
    }
}
