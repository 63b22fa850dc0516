/*
 * Records, for each pattern index, the stream offsets where it was found, keeping at most
 * MaxHitsPerPattern per pattern; later offsets are dropped, so each list holds the first ones
 * added.
 */
using System;
using System.Collections.Generic;

namespace Braretro.Common.Utility.Delta
{
    public class PatternMatcherHitCollection
    {
        public const int MaxHitsPerPattern = 100;

        private Dictionary<int, List<long>> _dictHits;

        public PatternMatcherHitCollection()
        {
            _dictHits = new Dictionary<int, List<Int64>>();
        }

        public void Add(int iPattern, long lOffset)
        {
            if (!_dictHits.ContainsKey(iPattern))
            {
                _dictHits[iPattern] = new List<long>();
            }

            if (_dictHits[iPattern].Count < MaxHitsPerPattern)
            {
                _dictHits[iPattern].Add(lOffset);
            }
        }

        /// <summary>
        /// Returns null for a pattern with no hits, and otherwise the stored list itself.
        /// </summary>
        public List<Int64> GetHitsForPattern(int iPattern)
        {
            if (_dictHits.ContainsKey(iPattern))
            {
                return _dictHits[iPattern];
            }
            return null;
        }
    }
}
