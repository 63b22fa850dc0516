/*
 * Console implementation of LineOutput. While a Marquee is active, text is handed to it so lines
 * queue behind the spinner; otherwise text is written straight to HtmlConsole. Unformatted lines
 * go to RawOutput instead, and wrapped output breaks words against the live console width read by
 * GetWidth. Messages are not retained, and interactivity is probed once at construction.
 */
namespace Braretro.Cmd.Output
{
    using Highlight;
    using System;
    using System.Collections.Generic;
    using Braretro.Common.Logging;

    public class HtmlConsoleLineOutput : LineOutput
    {
        private readonly bool _isInteractive;
        public HtmlConsoleLineOutput()
        {
            // Probed once; Interactive returns this cached value for the object's whole lifetime.
            _isInteractive = RawOutput.IsInteractiveConsoleAttached();
        }

        public override List<string> Messages
        {
            // Returns a fresh empty list on each call, because output goes to the console; items
            // added to it are lost.
            get { return new List<string>(); }
        }

        public override int ConsoleWidth
        {
            get { return HtmlConsole.ConsoleWidth; }
        }

        public override void Output(string content, params object[] objs)
        {
            // The text is formatted here because the marquee takes a finished string. Going
            // through it keeps the text off the spinner row. As HtmlConsole does, it formats only
            // when arguments are given, so braces survive in plain text.
            if (Marquee.Current != null)
            {
                Marquee.Current.Write(objs.Length > 0 ? string.Format(content, objs) : content);
            }
            else
            {
                HtmlConsole.Write(content, objs);
            }
        }

        public override void OutputLine(string content, params object[] objs)
        {
            if (Marquee.Current != null)
            {
                Marquee.Current.WriteLine(objs.Length > 0 ? string.Format(content, objs) : content);
            }
            else
            {
                HtmlConsole.WriteLine(content, objs);
            }
        }

        public override void OutputLineNoFormatting(string line)
        {
            // Goes to RawOutput without formatting and without checking for an active marquee.
            RawOutput.WriteLine(line);
        }

        public override void OutputWrappedLine(string content, int firstIndentation = -1, int subsequentIndentation = -1)
        {
            // Negative indents fall back to zero for the first line and to the first-line indent
            // for later lines. For example, (4, -1) indents every line by 4.
            if (firstIndentation < 0)
            {
                firstIndentation = 0;
            }
            if (subsequentIndentation < 0)
            {
                subsequentIndentation = firstIndentation;
            }
            // Carriage returns are dropped so CRLF and LF input split into the same paragraphs,
            // and each paragraph is wrapped on its own.
            string[] lines = content.Replace("\r", "").Split('\n');
            foreach (string l in lines)
            {
                // The "{0,n}" format pads an empty string to n spaces, which gives the indent.
                string outstr =
                    string.Format("{0," + firstIndentation + "}", "");
                string[] words = l.Split(new[] { ' ' });
                bool firstWord = true;
                bool verySubsequentLine = true;
                foreach (string w in words)
                {
                    // A word that would push the line past width minus one flushes the line first.
                    // For example, at width 80 a 75-character line plus a 6-character word (81 >
                    // 79) is flushed. The first word on a line is always placed, so an overlong
                    // word overflows instead of looping.
                    if (!firstWord && outstr.Length + w.Length > GetWidth() - 1)
                    {
                        OutputLine(outstr.TrimEnd());
                        outstr = string.Format("{0," + subsequentIndentation + "}", "");
                        firstWord = true;
                        verySubsequentLine = false;
                    }
                    // Empty words from repeated spaces are kept on the paragraph's first line and
                    // after any placed word, but skipped at the start of a continuation line.
                    // Inner spacing survives, and wrapped lines do not begin with blanks.
                    if (!firstWord || verySubsequentLine || w.Length > 0)
                    {
                        outstr += w + " ";
                        firstWord = false;
                    }
                }
                // Unlike flushed lines, the last line keeps its trailing space, and an empty
                // paragraph still prints an indent-only line.
                OutputLine(outstr);
            }
        }

        public override IMarquee OutputMarquee(string content = "", params object[] objs)
        {
            // Marquee.Show returns an EmptyMarquee when one is already active, so a nested call
            // does not start a second spinner.
            if (content != null && objs.Length > 0)
            {
                content = string.Format(content, objs);
            }
            return Marquee.Show(content);
        }

        public override bool Interactive
        {
            get { return _isInteractive; }
        }

        public int GetWidth()
        {
            try
            {
                // Wrapping uses this width, not ConsoleWidth. Only an IOException is caught, and
                // it falls back to 200 columns.
                return Console.WindowWidth;
            }
            catch (System.IO.IOException e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed invoking 'Console.WindowWidth', assuming no console attached.\n{0}", e);
                return 200;
            }
        }
    }
}
