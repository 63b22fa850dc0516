using System;
using System.Text;

namespace Braretro.Cmd.Highlight
{
    /// <summary>
    /// Console text with light markup: a tag such as &lt;c&gt;verb&lt;/c&gt; (command) or
    /// &lt;e&gt;x&lt;/e&gt; (error) colours the text it wraps and takes no column; &amp;lt;,
    /// &amp;gt; and &amp;amp; print as one character. Lengths and cuts count printed columns only.
    /// </summary>
    public static class HtmlConsole
    {
        public static int ConsoleWidth
        {
            get { return RawOutput.ConsoleWidth; }
        }

        public static void Write(string content, params object[] args)
        {
            _Render(args != null && args.Length > 0 ? string.Format(content, args) : content);
        }

        public static void WriteLine(string content = "", params object[] args)
        {
            Write(content, args);
            RawOutput.WriteLine();
        }

        public static int HtmlLength(string html)
        {
            int count = 0;
            _Walk(html, (i, len, tag) => { if (!tag) count++; return true; });
            return count;
        }

        /// <summary>
        /// The start of the text up to its first `length` printed characters, tags kept.
        /// </summary>
        public static string HtmlTruncate(string html, int length)
        {
            int end = 0, count = 0;
            _Walk(html, (i, len, tag) =>
            {
                if (!tag && count == length) return false;
                if (!tag) count++;
                end = i + len;
                return true;
            });
            return (html ?? string.Empty).Substring(0, end);
        }

        /// <summary>
        /// The rest of the text from printed character number `position` (1-based) on.
        /// </summary>
        public static string HtmlFrom(string html, int position)
        {
            int start = (html ?? string.Empty).Length, count = 0;
            _Walk(html, (i, len, tag) =>
            {
                if (!tag && ++count == position)
                {
                    start = i;
                    return false;
                }
                return true;
            });
            return (html ?? string.Empty).Substring(start);
        }

        /// <summary>
        /// Calls visit(index, length, isTag) for each tag and each printed character (an entity is
        /// one character) until it returns false.
        /// </summary>
        private static void _Walk(string html, Func<int, int, bool, bool> visit)
        {
            if (string.IsNullOrEmpty(html)) return;
            for (int i = 0; i < html.Length;)
            {
                int len = 1;
                bool tag = false;
                int close;
                if (html[i] == '<' && (close = html.IndexOf('>', i)) > i)
                {
                    len = close - i + 1;
                    tag = true;
                }
                else if (html[i] == '&' && (close = html.IndexOf(';', i)) > i && close - i <= 5)
                {
                    len = close - i + 1;
                }
                if (!visit(i, len, tag)) return;
                i += len;
            }
        }

        private static void _Render(string html)
        {
            var text = new StringBuilder();
            ConsoleColor original = Console.ForegroundColor;
            _Walk(html, (i, len, tag) =>
            {
                if (!tag)
                {
                    text.Append(len == 1 ? html.Substring(i, 1) : System.Net.WebUtility.HtmlDecode(html.Substring(i, len)));
                    return true;
                }
                RawOutput.Write(text.ToString());
                text.Clear();
                _SetColor(html.Substring(i, len), original);
                return true;
            });
            RawOutput.Write(text.ToString());
            _SetColor("</>", original);
        }

        private static void _SetColor(string tag, ConsoleColor original)
        {
            try
            {
                if (tag.StartsWith("</")) Console.ForegroundColor = original;
                else if (tag == "<e>") Console.ForegroundColor = ConsoleColor.Red;
                else Console.ForegroundColor = ConsoleColor.Cyan;
            }
            catch (System.IO.IOException)
            {
                // No console to colour: the text is still written plain.
            }
        }
    }
}
