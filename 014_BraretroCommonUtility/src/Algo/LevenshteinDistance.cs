using System;

namespace Braretro.Common.Utility.Algo
{
    /// <summary>
    /// Edit distance between two strings, with a cost for each insertion, deletion and
    /// substitution.
    /// </summary>
    public class LevenshteinDistance
    {
        private readonly int _insertCost;
        private readonly int _deleteCost;
        private readonly int _substituteCost;

        public LevenshteinDistance(int insertCost, int deleteCost, int substituteCost)
        {
            _insertCost = insertCost;
            _deleteCost = deleteCost;
            _substituteCost = substituteCost;
        }

        /// <summary>
        /// The cheapest cost of turning source into target.
        /// </summary>
        public int getDistance(string source, string target)
        {
            var prev = new int[target.Length + 1];
            var cur = new int[target.Length + 1];
            for (int j = 0; j <= target.Length; j++)
            {
                prev[j] = j * _insertCost;
            }
            for (int i = 1; i <= source.Length; i++)
            {
                cur[0] = i * _deleteCost;
                for (int j = 1; j <= target.Length; j++)
                {
                    int substitute = prev[j - 1] + (source[i - 1] == target[j - 1] ? 0 : _substituteCost);
                    cur[j] = Math.Min(substitute, Math.Min(prev[j] + _deleteCost, cur[j - 1] + _insertCost));
                }
                var swap = prev;
                prev = cur;
                cur = swap;
            }
            return prev[target.Length];
        }
    }
}
