/*
 * Wraps a log file and only prefixes its display name with "DUPLICATE: ".
 */
using System.Threading;

namespace TelvoVex.Common.Debugger.Logs
{
    public class DuplicateLogFile : LogFile
    {
        public DuplicateLogFile(string path, CancellationToken cancelToken) : base(path, cancelToken)
        {
            this.Name = "DUPLICATE: " + this.Name;
        }
    }
}
