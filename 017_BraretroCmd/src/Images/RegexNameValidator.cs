/*
 * Checks a name against a regex and marks invalid parts of it with <e>…</e> tags for display.
 */
using System.Text.RegularExpressions;

namespace Braretro.Cmd.Images
{
    public class RegexNameValidator
    {
        private readonly Regex _nameRegex;
        private readonly Regex _markRegex;

        public RegexNameValidator(Regex nameRegex, Regex markRegex)
        {
            _nameRegex = nameRegex;
            _markRegex = markRegex;
        }

        public bool IsValid(string name)
        {
            // Null or empty names count as valid.
            if (string.IsNullOrEmpty(name)) return true;
            return _nameRegex.IsMatch(name); 
        }

        /// <summary>
        /// Leading characters that are neither letters nor digits are wrapped as one block, so
        /// "--ab" becomes "&lt;e&gt;--&lt;/e&gt;ab" and "--" becomes "&lt;e&gt;--&lt;/e&gt;"; only
        /// when no such prefix exists is every match of the mark regex wrapped instead.
        /// </summary>
        public string MarkErrors(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var startInvalid = "";
            var endInvalid = name.Length;
            for (var i = 0; i < name.Length; i++)
            {
                if (!char.IsLetterOrDigit(name[i]))
                    startInvalid += name[i].ToString();
                else
                {
                    endInvalid = i;
                    break;
                }
            }
            if (startInvalid.Length > 0)
            {
                var validText = name.Substring(endInvalid);
                return _MarkError(startInvalid) + validText;
            }
            return _markRegex.Replace(name, _MarkError);
        }

        private string _MarkError(Match m)
        {
            return _MarkError(m.Captures[0].Value);
        }

        private static string _MarkError(string text)
        {
            return "<e>" + text + "</e>";
        }
    }
}
