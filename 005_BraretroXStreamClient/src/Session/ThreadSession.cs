using Braretro.XStream.Model;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Prediction;
using Braretro.XStream.Model.Transcript;
using System;
using System.Threading;

namespace Braretro.XStream.Client.Session
{
    /// <summary>
    /// Thread session statistics.
    /// </summary>
    public class ThreadSession
    {
        public const int ForcePathOptimizationSuffixInterval = 64;

        private ProcessSession _process;                // the parent process session
        private long _lThreadDiscriminant;              // the thread discriminant
        private Path _p;                                // PATH
        private Transcript _t;                          // TRANSCRIPT
        private PathOptimizer _opt;                     // PATH OPTIMIZER
        private PredictionSchedule _predict;            // PREDICTION SCHEDULE
        private State _sLastPredictionScheduleRootState;// LAST PREDICTION SCHEDULE ROOT STATE
        private BufferingSchedule _buffer;              // BUFFERING SCHEDULE
        private bool _fTerminated;                      // TERMINATED FLAG
        private long _lTicks;                           // NUMBER OF TICKS SPENT IN XSTREAM CLIENT
        private DateTime _dtLastPageAccess;             // WALLCLOCK TIME OF LAST PAGE ACCESS BY THIS THREAD

        /// <summary>
        /// Returns the parent process session.
        /// </summary>
        public ProcessSession ProcessSession
        {
            get
            {
                return _process;
            }
        }

        /// <summary>
        /// Returns the thread discriminant.
        /// </summary>
        public long ThreadDiscriminant
        {
            get
            {
                return _lThreadDiscriminant;
            }
        }

        /// <summary>
        /// Returns the transcript.
        /// </summary>
        public Transcript Transcript
        {
            get
            {
                return _t;
            }
        }

        /// <summary>
        /// Returns the last page accessed, or -1 for undefined.
        /// </summary>
        public long LastPageAccessed
        {
            get
            {
                // This reads the newest page access event in the transcript, skipping any later
                // events of other kinds.
                PageAccessTranscriptEvent pae = _t.LastPageAccessEvent;
                if (pae == null)
                    return -1;
                return pae.Page;
            }
        }

        /// <summary>
        /// Returns the current prediction schedule.
        /// </summary>
        public PredictionSchedule PredictionSchedule
        {
            get
            {
                return _predict;
            }
        }

        /// <summary>
        /// Returns the current buffering schedule.
        /// </summary>
        public BufferingSchedule BufferingSchedule
        {
            get
            {
                return _buffer;
            }
        }

        /// <summary>
        /// Returns true if the thread is currently buffering.
        /// </summary>
        public bool Buffering
        {
            get
            {
                if (_p.Length == 0)
                    return false;
                State s = _p.Tail.Target;
                // A tail state with no outgoing transitions, or a BufferState, is treated as
                // buffering.
                if (s.Degree == 0 || s is BufferState)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Returns true if the thread has terminated.
        /// </summary>
        public bool Terminated
        {
            get
            {
                return _fTerminated;
            }
        }

        /// <summary>
        /// Returns the wallclock time of the last page access by this thread.
        /// </summary>
        public DateTime LastPageAccess
        {
            get
            {
                return _dtLastPageAccess;
            }
        }

        /// <summary>
        /// Creates a new thread session.
        /// </summary>
        /// <param name="process">The parent process session.</param>
        /// <param name="lThreadDiscriminant">The thread discriminant.</param>
        public ThreadSession(ProcessSession process, long lThreadDiscriminant)
        {
            _process = process;
            _lThreadDiscriminant = lThreadDiscriminant;
            _lTicks = 0;
            _fTerminated = false;
            _buffer = null;
            _sLastPredictionScheduleRootState = null;
            _dtLastPageAccess = DateTime.MinValue;
            _t = new Transcript(_process.ApplicationSession.Model.TotalPages);
            ThreadStartTranscriptEvent evt = new ThreadStartTranscriptEvent(DateTime.UtcNow.Ticks);
            evt.ThreadDiscriminant = lThreadDiscriminant;
            // The start event must be first in the transcript, because ToString reads it from
            // index 0.
            _t.AddTranscriptEvent(evt);
            _opt = new PathOptimizer(process.ApplicationSession.Model, _t, process.ProcessName, lThreadDiscriminant);
            _p = new Path();
            // The path must start at the thread start state before the first schedule is computed,
            // since scheduling roots at the path tail.
            PathOptimizer.MoveToThreadStartState(_p, _process.ApplicationSession.Model, _process.ProcessName, _lThreadDiscriminant, true);
            _predict = _GetPredictionAndBufferingSchedule();
        }

        /// <summary>
        /// Called when a page is accessed in this thread.
        /// </summary>
        /// <param name="iPage">The page ordinal.</param>
        public void OnPageAccess(int iPage)
        {
            // The scope's ticks are added to _lTicks on dispose, including early returns, so every
            // call's time spent here is later subtracted from page access timestamps.
            using (TimerScope timer = new TimerScope(this))
            {
                // If the application is complete, then nothing else to do
                if (_process.ApplicationSession.ApplicationStreamManager.TransferCompleted)
                    return;

                // First wait for any previously requested pages to be transferred to the client
                _BlockUntilPreviousPageReceived();

                // Get exclusive access to the thread session
                lock (this)
                {
                    // Let's discard duplicate page access notifications
                    if (_t.GetPageAccessEvent(iPage) != null)
                        return;

                    // Track the last page access by this thread
                    _dtLastPageAccess = DateTime.UtcNow;

                    // Add the page access to the transcript
                    _t.AddTranscriptEvent(new PageAccessTranscriptEvent(DateTime.UtcNow.Ticks - _lTicks, iPage));

                    /////////////////////////////////////
                    // BRARETRO PATH INTERPRETATION ENGINE

                    // Dereference any exact match transition for the current path suffix.
                    // Specifically we are looking for a transition whose exact, terminating page sequence is the
                    // current path suffix.
                    Transition t = _FindExactExtensionForPathSuffix(_p.Tail.Target, _p.Suffix);
                    if (t != null)
                    {
                        // Follow the transition.  The intent is that previously received page ranges will successively
                        // follow along this static transition with each page access notification until a wire transfer
                        // is completely consumed by the path interpretation engine, at which point no exact extension
                        // for a wire transfer page sequence will be able to be found in this same way.  However, in the
                        // temporary windows between transfers of transitions, exact extensions may still be found.
                        _p.AddTransition(t);
                        _DebugWrite(String.Format("Followed {0}: {1} -> {2}", t.ToString(), t.Source.Id, t.Target.Id));
                    }

                    // Regardless of the above result, add the page access to the path suffix. 
                    _p.Suffix.Append(iPage);

                    // If the above path suffix prediction logic found an eligible extension,
                    // then everything is already scheduled and the work is done for this iteration.
                    if (_EligibleExtensionScheduled(_p.Tail.Target, _p.Suffix))
                        return;

                    // Otherwise, if no eligible extension was found, re-schedule the current prediction
                    // schedule and check for an eligible extension again.  This presumes that any schedule
                    // will be sufficiently deep so as to contain at least one exact extension match at
                    // all times for every access traversing the entire hot path of the application.
                    _predict = _GetPredictionAndBufferingSchedule();

                    // If the above path suffix prediction logic found an eligible extension after
                    // re-scheduling, then again, everything is already scheduled and work is done.
                    if (_EligibleExtensionScheduled(_p.Tail.Target, _p.Suffix))
                        return;

                    // If the transfer of the last page accessed has completed, and we're also not
                    // on the suffix interval boundary for path optimization, then no more action can
                    // be taken at this point and we simply let the pipeline continue.
                    if (_process.ApplicationSession.ApplicationStreamManager.IsPageReceived(iPage) && _GetTailLength() % ForcePathOptimizationSuffixInterval != 0)
                        return;

                    // Otherwise, execute the path optimizer.
                    _p = _opt.ConstructOptimalPath();
                    _DebugWrite("Reoptimized path " + _p.ToString(_process.ApplicationSession.Model));

                    // See above.
                    _predict = _GetPredictionAndBufferingSchedule();
                    if (!_EligibleExtensionScheduled(_p.Tail.Target, _p.Suffix))
                    {
                        // At this point we can try a PANIC or OBJECT access
                        _PanicOrObjectAccess();
                        _predict = _GetPredictionAndBufferingSchedule();
                    }

                    // The XStream Client pipeline can continue.

                    // END PATH INTERPRETATION ENGINE
                    /////////////////////////////////////
                }
            }
        }

        /// <summary>
        /// Increments the ticks spent.
        /// </summary>
        /// <param name="lTicks">The ticks to increment.</param>
        public void IncrementTicks(long lTicks)
        {
            _lTicks += lTicks;
        }

        /// <summary>
        /// Returns a page and sequence if thread is accessing PANIC state/object sequence.  If not, returns false.
        /// </summary>
        /// <param name="seqPanic">Receives a copy of the tail page sequence.</param>
        /// <param name="iPageUpperBound">Receives the tail page upper bound.</param>
        /// <returns>True if the path tail is the PANIC or OBJECT state.</returns>
        public bool GetPanicOrObjectState(out PageSequence seqPanic, out int iPageUpperBound)
        {
            seqPanic = null;
            iPageUpperBound = -1;
            lock (this)
            {
                if (_p.Length == 0)
                    return false;
                if (_p.Tail.Target != _process.ApplicationSession.Model.PanicState && _p.Tail.Target != _process.ApplicationSession.Model.ObjectState)
                    return false;
                seqPanic = new PageSequence();
                // A copy is returned so callers cannot change the tail's sequence outside the
                // lock.
                seqPanic.Append(_p.Tail.PageSequence);
                iPageUpperBound = _p.Tail.PageUpperBound;
                return true;
            }
        }

        /// <summary>
        /// Blocks thread until previous xstream client requested page is received from origin.
        /// </summary>
        private void _BlockUntilPreviousPageReceived()
        {
            int iPage;

            // Get exclusive access to the thread session
            lock (this)
            {
                // Get the last page accessed, if any
                PageAccessTranscriptEvent pae = _t.LastPageAccessEvent;

                // If none, then no need to block
                if (pae == null)
                    return;

                iPage = pae.Page;
            }

            // fAppendedBlockEvent indicates we have appended a blocked execution transcript event
            bool fAppendedBlockEvent = false;

            // Loop while the page hasn't been received from origin
            while (!_process.ApplicationSession.ApplicationStreamManager.IsPageReceived(iPage))
            {
                // We have actually blocked but haven't yet appended a transcript event, so
                // do so now for the first time we have awaken
                if (!fAppendedBlockEvent)
                {
                    // Get exclusive access to the thread session
                    lock (this)
                    {
                        _t.AddTranscriptEvent(new BlockedExecutionTranscriptEvent(DateTime.UtcNow.Ticks, iPage));

                        fAppendedBlockEvent = true;
                    }
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Returns the size of the current tail of the path in pages, including any pending 
        /// path suffix.
        /// </summary>
        /// <returns>The size of the current tail of the path in pages.</returns>
        private int _GetTailLength()
        {
            if (_p.Length == 0)
                return _p.Suffix.Length;

            int cPages;
            cPages = 0;

            // Pages already folded into a PANIC or OBJECT tail count toward the tail length. For a
            // normal state, only the pending suffix counts.
            if (_p.Tail.Target == _process.ApplicationSession.Model.PanicState || _p.Tail.Target == _process.ApplicationSession.Model.ObjectState)
                cPages += _p.Tail.PageSequence.Length;

            cPages += _p.Suffix.Length;

            return cPages;
        }

        /// <summary>
        /// Accesses the PANIC state or OBJECT state sequence for the path suffix as appropriate.
        /// </summary>
        private void _PanicOrObjectAccess()
        {
            Transition tPredict;

            // Check if this is an object access
            ObjectIndexEntry oie = _process.ApplicationSession.Model.ObjectIndex.QueryPage(_p.Suffix.FirstPage);
            // The object path applies only to a single-page suffix whose first page is in the
            // object index. Longer suffixes fall through to PANIC even when the first page is
            // indexed.
            if (oie != null && _p.Suffix.Length == 1)
            {
                // Establish it
                tPredict = new Transition(_p.Tail == null ? _process.ApplicationSession.Model.OriginState : _p.Tail.Target, _process.ApplicationSession.Model.ObjectState);
                tPredict.ObjectIndexEntry = oie;
                tPredict.PageSequence.Append(_p.Suffix);
                _p.AddTransition(tPredict);
                _p.Suffix.Clear();
                return;
            }

            // Consecutive panics extend the existing PANIC tail transition rather than adding a
            // new one, so the PANIC sequence grows until the path moves elsewhere.
            if (_p.Length > 0 && _p.Tail.Target == _process.ApplicationSession.Model.PanicState)
                tPredict = _p.Tail;
            else
                tPredict = new Transition(_p.Tail == null ? _process.ApplicationSession.Model.OriginState : _p.Tail.Target, _process.ApplicationSession.Model.PanicState);
            tPredict.PageSequence.Append(_p.Suffix);
            // A new transition is added only when one was created above. Re-adding the existing
            // tail would duplicate it in the path.
            if (tPredict != _p.Tail)
                _p.AddTransition(tPredict);
            _p.Suffix.Clear();
        }

        /// <summary>
        /// Returns true if the io thread predicted an eligible wire transfer containing the current path suffix.
        /// </summary>
        /// <param name="s">The path tail transition target.</param>
        /// <param name="seq">The current path suffix.</param>
        /// <returns>True if the io thread predicted an eligible wire transfer containing the current path suffix.</returns>
        private bool _EligibleExtensionScheduled(State s, PageSequence seq)
        {
            // Check if any prediction has been scheduled
            Transition tPredicted = _predict.NextTransition;
            if (tPredicted == null)
                return false;

            // Check for empty suffix case
            if (seq.Length == 0)
                return true;

            // Each page in suffix must be contained by predicted transfer
            for (int i = 0; i < seq.Length; i++)
                if (!tPredicted.PageSequence.ContainsPage(seq[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Checks whether an extension (either a partial or pure suffix match) exists.
        /// </summary>
        /// <param name="s">The state whose transitions are checked.</param>
        /// <param name="seq">The current path suffix.</param>
        /// <returns>True if the suffix is a prefix of some transition's page sequence.</returns>
        private bool _FeasibleExtensionExists(State s, PageSequence seq)
        {
            if (seq.Length == 0)
                return true;
            foreach (Transition t in s.Transitions)
                if (seq.IsPrefix(t.PageSequence))
                    return true;
            return false;
        }

        /// <summary>
        /// Checks whether an exact extension (i.e. a right-aligned suffix match) exists.
        /// </summary>
        /// <param name="s">The state whose transitions are checked.</param>
        /// <param name="seq">The current path suffix.</param>
        /// <returns>The matching transition, or null if none.</returns>
        private Transition _FindExactExtensionForPathSuffix(State s, PageSequence seq)
        {
            foreach (Transition t in s.Transitions)
                if (seq.Equals(t.PageSequence))
                    return t;
            return null;
        }

        /// <summary>
        /// Returns the prediction schedule for the io thread performing wire transfers, as well as the buffering schedule,
        /// given the current path.
        /// </summary>
        /// <returns>The prediction schedule.</returns>
        private PredictionSchedule _GetPredictionAndBufferingSchedule()
        {
            Model.Model m = _process.ApplicationSession.Model;

            // Get the model state for the tail of the path
            State sRoot = (_p.Tail != null ? _p.LastModelState : m.OriginState);

            return _GetPredictionSchedule(sRoot);
        }

        /// <summary>
        /// Gets the prediction schedule from a root state.
        /// </summary>
        /// <param name="s">The root state.</param>
        /// <returns>The root state prediction schedule.</returns>
        private PredictionSchedule _GetPredictionSchedule(State s)
        {
            // If this prediction schedule would yield no new information, don't bother re-scheduling
            if ((_sLastPredictionScheduleRootState != null) && (_sLastPredictionScheduleRootState == s) && (_sLastPredictionScheduleRootState.Degree <= 1))
                return _predict;

            // The root is recorded before the schedule is built, so the next call can compare
            // against it.
            _sLastPredictionScheduleRootState = s;

            return new DFSPredictionSchedule(_process.ApplicationSession.Model, s, _p, _t);
        }

        public override string ToString()
        {
            ThreadStartTranscriptEvent evt = _t[0] as ThreadStartTranscriptEvent;
            // The discriminant is formatted as eight or more hex digits with a "d" prefix.
            return "d" + evt.ThreadDiscriminant.ToString("x8");
        }

        private static void _DebugWrite(ThreadSession thread, String s)
        {
        }

        private void _DebugWrite(String s)
        {
            _DebugWrite(this, s);
        }
    }

    public class TimerScope : IDisposable
    {
        private ThreadSession _thread;
        private long _lTicks;
        private long _lTicksStart;

        public long Ticks
        {
            get
            {
                return _lTicks;
            }
        }

        public TimerScope(ThreadSession thread)
        {
            _thread = thread;
            _lTicksStart = DateTime.UtcNow.Ticks;
        }

        public void Dispose()
        {
            // Elapsed time is measured once, on dispose, and pushed to the thread.
            _lTicks = DateTime.UtcNow.Ticks - _lTicksStart;
            _thread.IncrementTicks(_lTicks);
        }
    }
}
