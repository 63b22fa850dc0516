/*
 * Wraps an image hash that must match only lowercase hex digits after Util.TrimAndLower, failing
 * with an ArgumentException from the constructor or a failed Return from Parse. The value is fixed
 * at construction, and equality, prefix tests and formatting all read that one field. The static
 * Unspecified instance marks a missing hash, and IsSpecified and PrintableSuffix compare against
 * it.
 */
using System;
using Braretro.Common.Utility;
using System.Text.RegularExpressions;

namespace Braretro.Cmd.Images
{
    public class Hash
    {
        private readonly string _hash;
        /// <summary>
        /// Anchored at both ends, so every character of the string must be a lowercase hex digit.
        /// </summary>
        private static readonly Regex _regexHexNumber = new Regex("^[0-9a-f]*$");

        private static readonly string UnspecifiedHashValue = "";
        public static Hash Unspecified = new Hash(UnspecifiedHashValue);
        public const int ShortHashLength = 8;

        public Hash(string h)
        {
            // Null is mapped to the value Unspecified is built from instead of failing.
            h = h ?? UnspecifiedHashValue;
            var lowerH = Util.TrimAndLower(h);
            if (!IsValidHash(lowerH))
            {
                throw new ArgumentException(string.Format(Properties.Resources.Hash_Invalid, h));
            }
            _hash = lowerH;
        }

        /// <summary>
        /// Catches any exception from the constructor and returns its message as a failure, so
        /// callers need no try block.
        /// </summary>
        public static Return<Hash> Parse(string h)
        {
            try
            {
                return new Hash(h);
            }
            catch (Exception e)
            {
                return Return.Failed(e.Message);
            }
        }

        public static bool IsValidHash(string h)
        {
            return _regexHexNumber.IsMatch(h);
        }

        public bool IsSpecified
        {
            get { return !Equals(Unspecified); }
        }

        public string PrintableSuffix
        {
            get
            {
                return (IsSpecified) ? "#" + _hash : String.Empty;
            }
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool shortId)
        {
            return FormatHash(_hash, shortId);
        }

        /// <summary>
        /// Example: "0123456789ab" with shortId gives "01234567", while a three-digit hash stays
        /// whole because Math.Min caps the length.
        /// </summary>
        public static string FormatHash(string hash, bool shortId = false)
        {
            if (string.IsNullOrEmpty(hash))
                return "";
            if (shortId)
                return hash.Substring(0, Math.Min(ShortHashLength, hash.Length));
            return hash;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Hash;
            if (other == null)
            {
                return false;
            }
            return _hash.CaseInsensitiveEquals(other._hash);
        }

        public override int GetHashCode()
        {
            return _hash.GetHashCode();
        }

        /// <summary>
        /// A hash with no digits matches anything, including null; otherwise the text must start
        /// with this hash, e.g. "ab12" is a prefix of "ab12cd".
        /// </summary>
        public bool IsPrefixOf(string hash)
        {
            if (String.IsNullOrEmpty(_hash))
                return true;
            hash = hash ?? UnspecifiedHashValue;
            if (hash == _hash)
                return true;
            return hash.StartsWith(_hash);
        }

        public bool IsPrefixOf(Hash other)
        {
            return IsPrefixOf(other._hash);
        }

        /// <summary>
        /// Unlike IsPrefixOf, a hash with no digits matches nothing here.
        /// </summary>
        public bool IsSpecifiedPrefixOf(string otherHash)
        {
            if (String.IsNullOrEmpty(_hash))
                return false;
            return otherHash.StartsWith(_hash);
        }

        public bool IsSpecifiedPrefixOf(Hash other)
        {
            return IsSpecifiedPrefixOf(other._hash);
        }

        public static bool operator ==(Hash left, Hash right)
        {
            // Object.Equals handles null on either side before calling the override, so two nulls
            // compare equal.
            return System.Object.Equals(left, right);
        }

        public static bool operator !=(Hash left, Hash right)
        {
            return !System.Object.Equals(left, right);
        }
    }
}
