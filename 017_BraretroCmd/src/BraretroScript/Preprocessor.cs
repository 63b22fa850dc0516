/*
 * Rewrites script text line by line before grammar parsing. Line endings are normalised, comment
 * lines are blanked, and the indented body lines under a batch header are each rewritten into a
 * full command of the batch's type. Both steps are lazy iterators chained together and consumed by
 * string.Join. Each step yields exactly one line per input line, so line positions are kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Braretro.Cmd.BraretroScript
{
    internal class Preprocessor
    {
        public string Preprocess(string content)
        {
            // Removing every CR makes CRLF and LF input split the same way; the trailing newline
            // added at the end makes the output always end with one, even when the input did not.
            var lines = content.Replace("\r", "").Split('\n');
            var result = _FixComments(lines);
            result = _ResolveBatchCommands(result);
            return string.Join("\n", result) + "\n";
        }

        private IEnumerable<string> _FixComments(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                // A line whose first non-blank character is # becomes empty instead of being
                // dropped; a # after other text on the line is left alone.
                if (line.Trim().StartsWith(@"#"))
                    yield return "";
                else
                    yield return line;
            }
        }

        private IEnumerable<string> _ResolveBatchCommands(IEnumerable<string> lines)
        {
            // For a header such as "  batch copy when x", group 1 is the indentation, group 2 the
            // optional command word and group 3 the optional when-clause including its leading
            // whitespace.
            var batchRegex = new Regex(@"^(\s*)batch\s*(\S*)(\s+when.*)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var batchLineRegex = new Regex(@"^(\s*)(.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // A non-empty batchType means a batch block is open; batchIndent is the header's
            // indentation and batchLineIndent the body's, with -1 meaning not yet known.
            var batchType = string.Empty;
            var batchCondition = string.Empty;
            var batchIndent = 0;
            var batchLineIndent = -1;

            foreach (var l in lines)
            {
                var line = l.TrimEnd();
                // Blank lines pass through unchanged and neither end nor start a block.
                if (line.Trim().Length == 0)
                {
                    yield return line;
                    continue;
                }
                if (!string.IsNullOrEmpty(batchType))
                {
                    var batchLineMatch = batchLineRegex.Match(line);
                    var indentString = batchLineMatch.Groups[1].Value;
                    // The first non-blank line deeper than the header fixes the body indent: with
                    // a header at 2 spaces and a first body line at 4, later lines need at least 4
                    // spaces to stay in the block.
                    if (batchLineIndent < 0 && batchIndent < indentString.Length)
                        batchLineIndent = indentString.Length;

                    if (batchLineIndent >= 0 && indentString.Length >= batchLineIndent)
                    {
                        var currentLine = batchLineMatch.Groups[2].Value.Trim();
                        if (!string.IsNullOrEmpty(currentLine))
                        {
                            // Every rewritten line uses the body indent, so a body line at 6
                            // spaces inside a 4-space body is emitted at 4.
                            var fixedLine = "".PadLeft(batchLineIndent) + batchType;
                            if (batchType == "cmd")
                            {
                                // For cmd, the whole body line becomes one quoted argument with
                                // inner quotes doubled: echo "hi" turns into cmd "echo ""hi""".
                                fixedLine += " \"" + currentLine.Replace("\"", "\"\"") + "\"";
                            }
                            else
                            {
                                fixedLine += " " + currentLine;
                            }
                            if (!string.IsNullOrEmpty(batchCondition))
                            {
                                // The header's when-clause is copied onto every generated command.
                                fixedLine += batchCondition;
                            }
                            yield return fixedLine;
                        }
                        else
                            yield return line;
                    }
                    else
                    {
                        // A line shallower than the body indent closes the block; it then falls
                        // through to the check below, so it can open a new batch and is emitted
                        // unchanged.
                        batchLineIndent = -1;
                        batchType = string.Empty;
                    }
                }

                if (string.IsNullOrEmpty(batchType))
                {
                    var match = batchRegex.Match(line);
                    if (match.Success)
                    {
                        batchIndent = match.Groups[1].Value.Length;
                        batchType = match.Groups[2].Value;
                        batchCondition = match.Groups[3].Value;
                        // default
                        if (string.IsNullOrEmpty(batchType)) 
                            batchType = "cmd";
                    }

                    // Headers and ordinary lines are yielded unchanged; only body lines are
                    // rewritten.
                    yield return line;
                }
            }
        }
    }
}
