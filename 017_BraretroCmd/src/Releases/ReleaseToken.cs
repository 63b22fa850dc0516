using System;
using System.Numerics;

namespace Braretro.Cmd.Releases
{
    /// <summary>
    /// Represents a release token that is part of <see cref="ReleaseTokens"/> sequence.
    /// </summary>
    public class ReleaseToken
    {
        /// <summary>
        /// Initialize an instance of <see cref="ReleaseToken"/> class.
        /// </summary>
        /// <param name="value">Value.</param>
        public ReleaseToken(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // An empty value throws, and the tokenizer never produces one.
            if (String.IsNullOrEmpty(value))
                throw new ArgumentException("value");
            Value = value;
            // if numeric, take the value
            BigInteger bigint = 0;
            // BigInteger keeps very long digit runs numeric, e.g. "99999999999999999999". Negative
            // results such as "-1" stay alphabetic, while "+5" is taken as 5.
            if (BigInteger.TryParse(Value, out bigint))
            {
                if (bigint >= 0)
                    Numeric = bigint;
            }
        }

        /// <summary>
        /// Gets the value that the release token contains.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Gets the assigned numerical value (if the release token contains
        /// pure official braretro image state/release revision number).
        /// </summary>
        public BigInteger? Numeric { get; private set; }

        /// <summary>
        /// Returns a value indicating whether that this instance is equal to a specified object.
        /// </summary>
        /// <param name="obj">An object to compare with this instance</param>
        /// <returns>Returns true if object is equal to this instance, else false.</returns>
        public override bool Equals(object obj)
        {
            var tok = obj as ReleaseToken;
            if (tok == null)
                return false;
            // Ordinal and case-sensitive, so "Beta" and "beta" are unequal although the comparer
            // orders them as equal.
            return Value.Equals(tok.Value);
        }

        /// <summary>
        /// Returns hashcode of the instance.
        /// </summary>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// Returns string representation of the release token.
        /// </summary>
        /// <returns>Returns the string representation of the release token.</returns>
        public override string ToString()
        {
            return Value;
        }
    }
}
