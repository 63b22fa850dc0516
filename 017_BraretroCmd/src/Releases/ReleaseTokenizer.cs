/*
 * Splits a release string into tokens one at a time: runs of digits, runs of letters, and mixed
 * tokens that begin with a separator. Callers call NextToken repeatedly until it returns null. The
 * only state is the read position and the last separator seen, and that separator decides whether
 * a separator is skipped or kept as part of the next token.
 */
using System;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Releases
{
    /// <summary>
    /// Represents a release string tokenizer.
    /// </summary>
    public class ReleaseTokenizer
    {
        /// <summary>
        /// Initializes an instance of the <see cref="ReleaseTokenizer"/> class.
        /// </summary>
        /// <param name="releaseString">Release string to tokenize.</param>
        public ReleaseTokenizer(string releaseString)
        {
            // Only null is rejected. An empty string gives a tokenizer whose first NextToken
            // returns null.
            if (releaseString == null)
                throw new ArgumentNullException();
            _releaseString = releaseString;
        }

        readonly string _releaseString;
        int _pos;
        const char StartCharacter = '\0';
        /// <summary>
        /// Holds the separator that last followed a token or was skipped. The value '\0' means none
        /// yet, and _IsCurrentSeperator never matches it, so a leading separator is never skipped.
        /// </summary>
        char _lastSeperator = StartCharacter;

        /// <summary>
        /// Moves to the next token in the string.
        /// </summary>
        /// <returns>Returns the next token in the string.</returns>
        public ReleaseToken NextToken()
        {
            // Only repeats of the last separator are skipped. For "1..2" both dots are skipped,
            // giving 1 and 2.
            while (IsInBounds() && _IsCurrentSeperator())
            {
                _lastSeperator = _releaseString[_pos];
                _pos++;
            }
            if (_pos == _releaseString.Length)
                return null;

            // The first character picks the kind of token. Anything that is neither a digit nor a
            // letter at this point is a leading separator, or one that differs from the last
            // separator, and it starts a mixed token.
            if (_IsNumericTokenChar(_releaseString[_pos]))
                return _NextNumericToken();
            if (_IsStringTokenChar(_releaseString[_pos]))
                return _NextStringToken();
            return _NextMixedUpToken();
        }

        private ReleaseToken _NextNumericToken()
        {
            var startPos = _pos;
            while (IsInBounds() && _IsNumericTokenChar(_releaseString[_pos]))
            {
                _pos++;
            }
            // Recording the separator that follows makes the next NextToken skip it. For example,
            // "1.2-beta" gives 1, 2 and beta.
            OnSeperatorNowSetAsLast();
            return new ReleaseToken(_releaseString.Substring(startPos, _pos - startPos));
        }

        private ReleaseToken _NextMixedUpToken()
        {
            var startPos = _pos;
            // Separators are taken into the token until one equal to the last separator appears,
            // and then letters and digits follow. So after "1." the text "-rc1" becomes the single
            // token "-rc1".
            while (IsInBounds() && _IsSeperator(_releaseString[_pos]))
            {
                if (!_IsCurrentSeperator())
                    _pos++;
                else
                    break;
            }
            while (IsInBounds() && _IsToken(_releaseString[_pos]))
            {
                _pos++;
            }
            OnSeperatorNowSetAsLast();
            return new ReleaseToken(_releaseString.Substring(startPos, _pos - startPos));
        }

        private ReleaseToken _NextStringToken()
        {
            var startPos = _pos;
            while (IsInBounds() && _IsStringTokenChar(_releaseString[_pos]))
            {
                // A letter run ends at the first digit even with no separator between them, so
                // "rc2" splits into rc and 2.
                _pos++;
            }
            OnSeperatorNowSetAsLast();
            return new ReleaseToken(_releaseString.Substring(startPos, _pos - startPos));
        }

        private void OnSeperatorNowSetAsLast()
        {
            if (IsInBounds() && _IsSeperator(_releaseString[_pos]))
            {
                _lastSeperator = _releaseString[_pos];
            }
        }

        bool _IsCurrentSeperator()
        {
            var c = _releaseString[_pos];
            return _IsSeperator(c) && _lastSeperator == c && _lastSeperator != StartCharacter;
        }

        bool _IsSeperator(char p)
        {
            // Any character that is not a letter or digit counts as a separator, including spaces.
            return !Char.IsLetterOrDigit(p);
        }

        bool _IsToken(char p)
        {
            return Char.IsLetterOrDigit(p);
        }

        bool _IsNumericTokenChar(char p)
        {
            return Char.IsDigit(p);
        }

        bool _IsStringTokenChar(char p)
        {
            return Char.IsLetter(p);
        }
        
        bool IsInBounds()
        {
            return _pos < _releaseString.Length;
        }
    }
}
