/*
 * Base for an ordered list of transitions to follow from a starting state. Derived classes fill
 * the list and may set the expected buffer state, which stays null here.
 */
namespace Braretro.XStream.Model.Prediction
{
    using System.Collections;
    using System.Collections.Generic;
    using Braretro.XStream.Model.Automata;
    using Braretro.XStream.Model.Transcript;

    public class PredictionSchedule : IEnumerable<Transition>
    {
        protected List<Transition> _lSchedule;
        protected State _s;
        protected State _sExpectedBufferState;

        /// <summary>
        /// Head of the schedule, or null when the schedule is empty.
        /// </summary>
        public Transition NextTransition
        {
            get
            {
                if (_lSchedule.Count == 0)
                {
                    return null;
                }
                else
                {
                    return _lSchedule[0];
                }
            }
        }

        public State MaximumLikelihoodBufferState
        {
            get { return _sExpectedBufferState; }
        }

        /// <summary>
        /// Only s is kept; the model and transcript arguments are not stored here.
        /// </summary>
        protected PredictionSchedule(Model m, State s, Transcript t)
        {
            _s = s;
            _lSchedule = new List<Transition>();
        }

        /// <summary>
        /// Both a BufferState and a dead end with no outgoing transitions count as buffer states.
        /// </summary>
        protected bool _IsBufferState(State s)
        {
            return s is BufferState || s.Degree == 0;
        }

        public IEnumerator<Transition> GetEnumerator() => _lSchedule.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
