/*
 * Builds and refreshes a forest of process logs from one directory. Build loads a LogDirSet, links
 * each original log to its children, then keeps only parentless logs as the roots held in the list
 * itself, while FullSet exposes every loaded log. StartTicks and StartTime come from the
 * earliest-starting log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TelvoVex.Common.Debugger.Logs
{
    public class LogTree : List<Log>
    {
        // Properties:
        public uint StartTicks { get; private set; }
        public DateTime StartTime { get; private set; }
        public bool HasStartTime { get { return StartTime != DateTime.MinValue; } }

        private LogDirSet _fullSet;
        /// <summary>
        /// Each read returns a new list copied from the set.
        /// </summary>
        public IEnumerable<LogFile> FullSet { get { return _fullSet.ToList(); } }

        // Constructor:
        private LogTree(LogDirSet logs)
        {
            _SetLogs(logs);
        }

        private void _SetLogs(LogDirSet logs)
        {
            Clear();
            _fullSet = logs;
            if (logs == null || !logs.Any())
            {
                return;
            }

            AddRange(logs.Where(l => l.Parents.Count == 0));

            var first = logs.First();
            StartTicks = first.StartTicks;
            StartTime = first.StartTime;
        }

        public TimeSpan GetTimeSinceStart(uint ticks)
        {
            // Unchecked subtraction and the int cast make earlier ticks negative: ticks 900 with
            // StartTicks 1000 gives -100 ms.
            return TimeSpan.FromMilliseconds((int)(ticks - StartTicks));
        }

        public void Refresh(CancellationToken cancelToken)
        {
            // Order matters: the refresh clears all links, resolution rebuilds them, and only then
            // can roots be picked by empty Parents.
            _fullSet.Refresh(cancelToken);
            _ResolveChildren(_fullSet);
            _SetLogs(_fullSet);
        }

        private static void _ResolveChildren(LogDirSet logs)
        {
            // Resolve children:
            foreach (var log in logs)
            {
                if (log is OriginalLogFile)
                {
                    log._ResolveChildren(logs);
                }
            }
        }

        // Static methods to build log trees:
        public static LogTree Build(string logPath, CancellationToken cancelToken)
        {
            var orderedLogs = new LogDirSet(logPath, cancelToken);
            _ResolveChildren(orderedLogs);
            return new LogTree(orderedLogs);
        }
    }
}
