using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Releases
{
    /// <summary>
    /// Represents release tokens.
    /// </summary>
    public class ReleaseTokens : IComparable<ReleaseTokens>
    {
        /// <summary>
        /// Null input throws ArgumentNullException from the tokenizer, and an empty string gives
        /// zero tokens.
        /// </summary>
        public static ReleaseTokens Parse(string s)
        {
            var tokenizer = new ReleaseTokenizer(s);
            var list = new List<ReleaseToken>();
            var token = tokenizer.NextToken();
            while (token != null)
            {
                list.Add(token);
                token = tokenizer.NextToken();
            }
            return new ReleaseTokens(list);
        }

        public class ReleaseComparer : IComparer<ReleaseTokens>
        {
            static readonly ReleaseTokenComparer ReleaseTokenComparer = new ReleaseTokenComparer();

            /// <summary>
            /// Compares two release tokens for ordering.
            /// </summary>
            /// <returns>
            /// Returns positive if x > y, 0 if x == y, negative if x < y. 
            /// </returns>
            public int Compare(ReleaseTokens x, ReleaseTokens y)
            {
                // Null is treated as an empty list, and missing trailing tokens compare as null.
                // "1.2" is below "1.2.3" (null < 3) but above "1.2.beta" (null > alpha).
                if (x == null && y == null)
                    return 0;
                var releaseA = x != null ? x._tokens : new List<ReleaseToken>();
                var releaseB = y != null ? y._tokens : new List<ReleaseToken>();
                var asize = releaseA.Count;
                var bsize = releaseB.Count;
                var maxSize = Math.Max(asize, bsize);
                for (int index = 0; index < maxSize; index++)
                {
                    var token1 = index < asize ? releaseA[index] : null;
                    var token2 = index < bsize ? releaseB[index] : null;
                    int compareResult = ReleaseTokenComparer.Compare(token1, token2);
                    if (compareResult != 0)
                        return compareResult;
                }
 	            // Separators are not kept, so "1.2" and "1-2" compare equal. So do "01" and "1",
 	            // since numeric tokens compare by value.
 	            return 0;
            }
        }

        readonly List<ReleaseToken> _tokens;

        /// <summary>
        /// Initializes an instance of <see cref="ReleaseTokens"/> class.
        /// </summary>
        public ReleaseTokens(List<ReleaseToken> tokens)
        {
            // The list is kept by reference, so later changes the caller makes to it change this
            // instance.
            _tokens = tokens;
        }

        static readonly ReleaseComparer Comparer = new ReleaseComparer();

        /// <summary>
        /// Returns release tokens.
        /// </summary>
        public IEnumerable<ReleaseToken> Tokens
        {
            get
            {
                return _tokens;
            }
        }

        /// <summary>
        /// Compares two <see cref="ReleaseTokens"/> instances for ordering.
        /// </summary>
        /// <param name="other">Other instance to compare with.</param>
        /// <returns>
        /// Returns positive if x > y, 0 if x == y, negative if x < y. 
        /// </returns>
        public int CompareTo(ReleaseTokens other)
        {
            // Null is not always smallest here: "1" is above null, while "beta" is below it.
            return Comparer.Compare(this, other);
        }

        /// <summary>
        /// Indicates whether the release tokens starts with the specified <see cref="ReleaseTokens"/> tokens.
        /// </summary>
        /// <param name="other">The other release tokens to compare with.</param>
        /// <returns>Returns true if this release token starts with the specified tokens, else false.</returns>
        public bool StartsWith(ReleaseTokens other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            var tokens = this._tokens;
            var otherTokens = other._tokens;
            var otherCount = otherTokens.Count;
            // Token equality is ordinal on the text, unlike ordering. "1.2.3" starts with "1.2",
            // but "01.2" does not start with "1.2", and "Beta" does not match "beta".
            return otherTokens.SequenceEqual(tokens.Take(otherCount));
        }
    }
}
