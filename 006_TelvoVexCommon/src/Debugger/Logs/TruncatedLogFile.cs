/*
 * Identifies and names log files whose file name contains "-trunc", ignoring case, and prefixes
 * the display name of such a file with "TRUNCATED: ".
 */
using System;
using System.IO;
using System.Threading;
using TelvoVex.Common.Properties;

namespace TelvoVex.Common.Debugger.Logs
{
    public class TruncatedLogFile
        : LogFile
    {
        private const string TruncatedName = "-trunc";

        public TruncatedLogFile(string path, CancellationToken cancelToken)
            : base(path, cancelToken)
        {
            Name = "TRUNCATED: " + Name;
        }

        public static bool IsTruncatedLogFile(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path).IndexOf(TruncatedName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string CreateTruncatedLogFileName(string path, string namePostfix = null)
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            name += TruncatedName;

            if (!string.IsNullOrEmpty(namePostfix))
                name += "-" + namePostfix;

            // For example, path "logs\run.log" with postfix "2" gives "logs\run-trunc-2.txt"; the
            // extension is always replaced with ".txt".
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), name + ".txt");
        }
    }
}
