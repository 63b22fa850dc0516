/*
 * Copies the lines of a text log that match any of a set of regular expressions to another file,
 * and checks for cancellation while it reads. The path overload opens both files and passes them
 * to the reader/writer overload. That overload calls MatchLine for each line until the reader
 * returns null.
 */
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace TelvoVex.Common.Debugger.Logs
{
    public static class Filter
    {
        public static void Process(string inputFile, string outputFile, IEnumerable<Regex> filters, CancellationToken cancelToken)
        {
            // FileShare.ReadWrite lets the input be read while another writer still has it open.
            // The output file is created or overwritten.
            using (var inputStream = new StreamReader(File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            using (var outputStream = new StreamWriter(outputFile))
            {
                Process(inputStream, outputStream, filters, cancelToken);
            }
        }

        public static void Process(TextReader input, TextWriter output, IEnumerable<Regex> filters, CancellationToken cancelToken)
        {
            var cancelCounter = 0;
            while (true)
            {
                if ((cancelCounter % 100) == 0)
                {
                    cancelToken.ThrowIfCancellationRequested();
                }
                ++cancelCounter;

                var line = input.ReadLine();
                if (null == line)
                {
                    break; // end of stream
                }
                if (MatchLine(line, filters))
                {
                    output.WriteLine(line);
                }
            }
        }

        public static bool MatchLine(string line, IEnumerable<Regex> filters)
        {
            // An empty filter set lets every line through. Otherwise a line passes as soon as one
            // regex matches it.
            if (filters.Any())
            {
                foreach (var filter in filters)
                {
                    if (filter.IsMatch(line))
                    {
                        return true;
                    }
                }
                return false;
            }

            return true;
        }
    }
}
