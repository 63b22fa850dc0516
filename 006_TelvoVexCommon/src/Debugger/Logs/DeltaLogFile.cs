/*
 * Marks a log file as the delta variant. The file name carries a "-DELTA" suffix before its
 * extension, and the constructor rejects any path without that suffix before it prefixes the
 * display name.
 */
using System;
using System.IO;
using System.Threading;

namespace TelvoVex.Common.Debugger.Logs
{
    public class DeltaLogFile : LogFile
    {
        private const string DeltaName = "-DELTA";

        public DeltaLogFile(string path, CancellationToken cancelToken) : base(path, cancelToken)
        {
            if (!IsDeltaLogFile(path))
            {
                throw new ArgumentException("The path does not appear to be for a delta log file");
            }
            this.Name = "DELTA: " + this.Name;
        }

        /// <summary>
        /// Inserts the suffix between the base name and the extension, so "C:\logs\run.txt" becomes
        /// "C:\logs\run-DELTA.txt".
        /// </summary>
        public static string CreateDeltaFilename( string afterLogFilePath )
        {
            var dir = System.IO.Path.GetDirectoryName(afterLogFilePath);
            var fn = System.IO.Path.GetFileNameWithoutExtension(afterLogFilePath);
            var ext = System.IO.Path.GetExtension(afterLogFilePath);

            return System.IO.Path.Combine(dir, String.Format("{0}{1}{2}", fn, DeltaName, ext));
        }

        /// <summary>
        /// Only the base name is checked, and without regard to case, so "run-delta.log" also
        /// counts.
        /// </summary>
        public static bool IsDeltaLogFile( string path )
        {
            return System.IO.Path.GetFileNameWithoutExtension(path).EndsWith(DeltaName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
