/*
 * Picks the items whose strings are closest to a pattern by edit distance, keeps every item tied
 * at the best score, and returns none when that score is too far from the pattern.
 */
using System;
using System.Collections.Generic;
using Braretro.Common.Utility.Algo;

namespace Braretro.Cmd
{
    /// <summary>
    /// A matcher that uses <see cref="LevenshteinDistance"/> to match an object using multiple attributes.
    /// </summary>
    public class LevenshteinDistanceMatcher<T>
    {
        private Func<T, string[]> _toStrings;

        public LevenshteinDistanceMatcher(Func<T, string[]> toStrings)
        {
            _toStrings = toStrings;
        }

        public List<T> GetBestMatches(IEnumerable<T> source, string pattern)
        {
            var bestMatches = new List<T>();
            int bestScore = int.MaxValue;
            var levenshtein = new LevenshteinDistance(1, 1, 1);
            foreach (var item in source)
            {
                int score = _GetScore(levenshtein, item, pattern);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestMatches.Clear();
                }
                if (score == bestScore)
                {
                    bestMatches.Add(item);
                }
            }
            // The allowed distance is 66% of the pattern length rounded down, at least 1: a
            // 5-character pattern allows 3, so a best score of 4 gives an empty list. An empty
            // source keeps int.MaxValue and also gives an empty list.
            var threshold = (int)Math.Floor(pattern.Length * 0.66);
            if (threshold == 0)
            {
                threshold = 1;
            }
            if (bestScore > threshold)
            {
                bestMatches.Clear();
            }
            return bestMatches;
        }

        /// <summary>
        /// An item's score is its smallest distance over all its strings; an item with no strings
        /// scores int.MaxValue.
        /// </summary>
        private int _GetScore(LevenshteinDistance levenshtein, T item, string pattern)
        {
            int bestScore = int.MaxValue;
            foreach (var name in _toStrings(item))
            {
                var newScore = levenshtein.getDistance(name, pattern);
                if (newScore < bestScore)
                {
                    bestScore = newScore;
                }
            }
            return bestScore;
        }
    }
}
