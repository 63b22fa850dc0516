/*
 * Couples one thread start state with a depth-first prediction schedule built from the model for
 * that thread. It also holds an activity flag that starts false and that only SetActive changes,
 * and only to true.
 */
using System;
using Braretro.XStream.Model;
using Braretro.XStream.Model.Automata;
using Braretro.XStream.Model.Prediction;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Stream
{
    public class PseudoThread
    {
        private DFSPredictionSchedule _predict;
        private bool _fActive;
        public readonly ThreadStartState Thread;

        /// <summary>
        /// This is intentionally set to minvalue so that the order will get promoted on the next prediction.
        /// </summary>
        public DateTime LastScheduledTime = DateTime.MinValue;

        /// <summary>
        /// Typed as PredictionSchedule, so callers don't depend on the depth-first variant.
        /// </summary>
        public PredictionSchedule PredictionSchedule
        {
            get { return _predict; }
        }

        public bool Active
        {
            get { return _fActive; }
        }

        public PseudoThread(Model.Model m, ThreadStartState thread)
        {
            Thread = thread;
            _fActive = false;

            // A new schedule is built for each instance, so no two pseudo-threads share one.
            _predict = new DFSPredictionSchedule(m, thread);
        }

        public void SetActive()
        {
            _fActive = true;
        }
    }
}
