using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Debugger.Search
{
    /// <summary>
    /// Searches log files line by line for a text or a regular expression (case ignored).
    /// </summary>
    public static class SearchUtil
    {
        public class SearchResult
        {
            public string Term { get; set; }

            /// <summary>
            /// The matching lines, one per line. When several files are searched, each file with
            /// matches is headed by a "--- path" line.
            /// </summary>
            public string Results { get; set; }
        }

        /// <summary>
        /// Asks for the term, then searches the file; null when the user cancels.
        /// </summary>
        public static SearchResult DoSearch(string path, Control owner)
        {
            return DoSearch(new[] { path }, owner);
        }

        public static SearchResult DoSearch(IEnumerable<string> paths, Control owner)
        {
            SearchWindow.SearchTerm term = SearchWindow.ShowDialog(Window.GetWindow(owner), "Logs");
            if (term == null)
                return null;

            var cancelSource = new CancellationTokenSource();
            SearchResult result = null;
            if (!owner.DoAsync("Searching...", () => result = DoSearch(paths.ToArray(), term.Term, term.UseRegEx, cancelSource.Token), cancelSource))
                return null;

            return result;
        }

        public static SearchResult DoSearch(string[] paths, string term, bool useRegEx)
        {
            return DoSearch(paths, term, useRegEx, CancellationToken.None);
        }

        private static SearchResult DoSearch(string[] paths, string term, bool useRegEx, CancellationToken cancelToken)
        {
            var regex = new Regex(useRegEx ? term : Regex.Escape(term), RegexOptions.IgnoreCase);
            var sb = new StringBuilder();
            foreach (string path in paths)
            {
                bool headed = paths.Length == 1;
                // The log may still be written by the process it belongs to.
                using (var sr = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        if (!regex.IsMatch(line))
                            continue;
                        if (!headed)
                        {
                            sb.Append("--- ").AppendLine(path);
                            headed = true;
                        }
                        sb.AppendLine(line);
                    }
                }
            }

            return new SearchResult { Term = term, Results = sb.ToString() };
        }
    }
}
