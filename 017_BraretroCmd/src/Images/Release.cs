/*
 * Holds a release or version label as sanitized, lower-case text together with a token form used
 * for ordering and prefix checks. Parse and the constructor sanitize the text and accept only
 * letters, digits, '.', '_' and '-'. Equality ignores case. PrintTag renders the label in compact,
 * trimmed or full form for image identifiers.
 */
using System;
using Braretro.Common.Utility;
using System.Linq;
using System.Text.RegularExpressions;
using Braretro.Cmd.Releases;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Images
{
    // A Release represents a version "number". Could be anything: v1, 0.9.11, something-dev-testing123,

    public class Release : IComparable<Release>
    {
        /// <summary>
        /// The empty release. IsEmpty and PrintTagSuffix test against it.
        /// </summary>
        public static readonly Release Unspecified = new Release(string.Empty);

        public bool IsEmpty { get { return Equals(Unspecified); } }

        private readonly string _id = string.Empty;

        public Release(string id)
        {
            if (id == null)
                id = string.Empty;
            _id = _Sanitize(id);
            if (!IsValidTag(id))
                throw new ArgumentException(string.Format(Resources.Generic_InvalidRelease, Release.MarkErrors(id)));
            _releaseTokens = ReleaseTokens.Parse(_id);
        }

        /// <summary>
        /// Returns a failure result for disallowed characters, with each bad run marked by
        /// MarkErrors. When allowEmpty is false, an empty or whitespace-only release also fails.
        /// </summary>
        public static Return<Release> Parse(string release, bool allowEmpty = true)
        {
            var csReleaseName = _Sanitize(release ?? String.Empty);
            if (!Release.IsValidTag(csReleaseName))
                return Return.Failed(Resources.Generic_InvalidRelease, MarkErrors(csReleaseName));
            if (String.IsNullOrWhiteSpace(csReleaseName) && !allowEmpty)
                return Return.Failed(Resources.Generic_InvalidRelease, MarkErrors(csReleaseName));
            return new Release(csReleaseName);
        }

        public override bool Equals(object o)
        {
            var v = o as Release;
            if (v == null)
                return false;

            // Case-insensitive to match GetHashCode, which lowercases the id before hashing.
            return _id.CaseInsensitiveEquals(v._id);
        }

        public override int GetHashCode()
        {
            return _id.ToLowerInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return _id.ToString();
        }

        private readonly ReleaseTokens _releaseTokens;

        public static readonly Regex VerRegex = new Regex(@"^\d+(\.\d+)?(\.\d+)?(\.\d+)?$", RegexOptions.Compiled);

        /// <summary>
        /// Equal ids give 0 without tokenizing. All other orderings come from the token comparison.
        /// </summary>
        public int CompareTo(Release other)
        {
            if (Equals(other))
                return 0;
            return _releaseTokens.CompareTo(other._releaseTokens);
        }

        /// <summary>
        /// Compact prints only the first token.
        /// </summary>
        public string PrintTag(TagDisplay tagFlavor)
        {
            if (tagFlavor == TagDisplay.Compact)
            {
                return _releaseTokens.Tokens.First().ToString();
            }

            if (tagFlavor == TagDisplay.Trimmed && VerRegex.IsMatch(ToString()))
            {
                var trimmed = ToString();
                for (var lastDot = trimmed.LastIndexOf('.');
                        lastDot != -1 && (trimmed.Substring(lastDot + 1).Replace("0", "") == string.Empty);
                        trimmed = new Release(trimmed.Substring(0, lastDot)).ToString(), lastDot = trimmed.LastIndexOf('.'))
                {
                }
                return trimmed;
            }

            return ToString();
        }

        public string PrintTagSuffix(TagDisplay tagFlavor)
        {
            return (IsEmpty) ? string.Empty : ":" + PrintTag(tagFlavor);
        }

        public static bool IsValidTag(string name)
        {
            Regex re = new Regex("^[a-zA-Z0-9._-]*$");
            return re.IsMatch(name);
        }

        /// <summary>
        /// Wraps each run of disallowed characters in "&lt;e&gt;…&lt;/e&gt;" for error messages.
        /// Example: "a b!c" becomes "a&lt;e&gt; &lt;/e&gt;b&lt;e&gt;!&lt;/e&gt;c".
        /// </summary>
        public static string MarkErrors(string name)
        {
            if (String.IsNullOrEmpty(name))
                return name;
            var re = new Regex(@"[^a-zA-Z0-9._-]+");
            return re.Replace(name, _MarkError);
        }

        private static string _MarkError(Match m)
        {
            return "<e>" + m.Captures[0].Value + "</e>";
        }

        public bool StartsWith(Release other)
        {
            return _releaseTokens.StartsWith(other._releaseTokens);
        }

        /// <summary>
        /// Trims the text, collapses runs of dots into one, removes one leading and one trailing
        /// dot, then lowercases. Example: " ..V1...2. " becomes "v1.2".
        /// </summary>
        private static string _Sanitize(string value)
        {
            if (value == null)
                return value;
            value = value.Trim();
            if (string.Empty == value)
                return value;
            var re = new Regex(@"\.{2,}");
            var tokenizable = re.Replace(value, ".");

            if (tokenizable.StartsWith("."))
                tokenizable = tokenizable.Substring(1);

            if (tokenizable.EndsWith("."))
                tokenizable = tokenizable.Remove(tokenizable.Length - 1);

            return tokenizable.ToLowerInvariant();
        }

    }
}
