/*
 * Holds PathOptimizerEntry items in insertion order, duplicates allowed, and enumerates them
 * through the underlying list.
 */
namespace Braretro.XStream.Model.Prediction
{
    using System.Collections;
    using System.Collections.Generic;

    public class PathOptimizerEntrySet : IEnumerable<PathOptimizerEntry>
    {
        private List<PathOptimizerEntry> _lStates;

        public int Count => _lStates.Count;

        public PathOptimizerEntrySet()
        {
            _lStates = new List<PathOptimizerEntry>();
        }

        public void Add(PathOptimizerEntry state)
        {
            _lStates.Add(state);
        }

        /// <summary>
        /// Adding while an enumeration is in progress makes the list enumerator throw
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<PathOptimizerEntry> GetEnumerator() => _lStates.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
