using System;
using System.Threading;

namespace Braretro.Common.Utility
{
    /// <summary>
    /// The state of a long task that a progress dialog shows: a number of phases, each with an
    /// object count (or none, for a marquee phase), and the current action. Work calls
    /// CheckAbort (also done by StartPhase and StartObject) to stop once the user has cancelled.
    /// </summary>
    public class Progress
    {
        private readonly object _lock = new object();
        private int _phases = 1;
        private int _phaseIndex = -1;
        private long _done;
        private long _total;
        private string _phaseName;
        private string _currentAction;

        public Progress() : this(false)
        {
        }

        /// <summary>
        /// A marquee progress shows its current action without counts until a counted phase
        /// starts.
        /// </summary>
        public Progress(bool marquee)
        {
            IsMarquee = marquee;
            CancelSource = new CancellationTokenSource();
        }

        public CancellationTokenSource CancelSource { get; private set; }

        public bool Cancelled
        {
            get { return CancelSource.IsCancellationRequested; }
        }

        /// <summary>
        /// Set by the work when it failed, so the dialog can tell failure from success.
        /// </summary>
        public bool Exception { get; set; }

        public bool IsMarquee { get; private set; }

        public bool Ended { get; private set; }

        public int Phases
        {
            get { return _phases; }
        }

        public string CurrentAction
        {
            get { lock (_lock) { return _currentAction; } }
            set { lock (_lock) { _currentAction = value; } }
        }

        public static void EnsureNonNull(ref Progress progress)
        {
            if (progress == null)
            {
                progress = new Progress();
            }
        }

        public void SetPhaseCount(int phases)
        {
            _phases = phases;
        }

        public void StartPhase(string name, long objectCount = 0)
        {
            lock (_lock)
            {
                _phaseIndex++;
                _phaseName = name;
                _total = objectCount;
                _done = 0;
                IsMarquee = false;
            }
            CheckAbort();
        }

        public void StartMarqueePhase(string name)
        {
            StartPhase(name);
            IsMarquee = true;
        }

        /// <summary>
        /// Counts one more object of the phase and shows its name.
        /// </summary>
        public void StartObject(string name)
        {
            lock (_lock)
            {
                _done++;
                _currentAction = name;
            }
            CheckAbort();
        }

        /// <summary>
        /// Sets how much of the phase is done, e.g. the bytes copied so far.
        /// </summary>
        public void StartObject(long done)
        {
            lock (_lock)
            {
                _done = done;
            }
            CheckAbort();
        }

        /// <summary>
        /// Counts a further part of the phase, e.g. the bytes of one more chunk, and shows its name.
        /// </summary>
        public void StartObject(long count, string name)
        {
            lock (_lock)
            {
                _done += count;
                _currentAction = name;
            }
            CheckAbort();
        }

        public void PhaseDone()
        {
            lock (_lock)
            {
                _done = _total;
            }
        }

        public void End()
        {
            Ended = true;
        }

        public void CheckAbort()
        {
            if (Cancelled)
            {
                throw new UserCancelledException();
            }
        }

        public void GetProgress(out int phaseIndex, out long done, out long total, out string phaseName, out string currentAction)
        {
            lock (_lock)
            {
                phaseIndex = _phaseIndex;
                done = _done;
                total = _total;
                phaseName = _phaseName;
                currentAction = _currentAction;
            }
        }

        /// <summary>
        /// The share of all the work done, from 0 to 1: the phases before this one, plus this
        /// phase's done share. Two phases, in the second with 1 of 4 done, give 0.625.
        /// </summary>
        public static float CalcOverallPercentage(int phases, int phaseIndex, long done, long total)
        {
            if (phases <= 0 || phaseIndex < 0)
            {
                return 0f;
            }
            float phase = total > 0 ? Math.Min(1f, (float)done / total) : 0f;
            return Math.Min(1f, (phaseIndex + phase) / phases);
        }
    }
}
