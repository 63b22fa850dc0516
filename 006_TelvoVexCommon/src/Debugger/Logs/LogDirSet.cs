/*
 * Loads every xclog*.txt file in one directory as a LogFile and keeps them ordered by start ticks,
 * so the first entry is the earliest-starting log. Refresh keeps unchanged logs, re-parses changed
 * or new files, drops logs whose file is gone and clears all parent and child links, which LogTree
 * must then rebuild.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace TelvoVex.Common.Debugger.Logs
{
    public class LogDirSet : List<LogFile>
    {
        private string _logDir;

        public LogDirSet(string logDir, CancellationToken cancelToken)
        {
            _logDir = logDir;
            var logs = new List<LogFile>();
            foreach (var logPath in Directory.GetFiles(_logDir, "xclog*.txt"))
            {
                logs.Add(LogFile.Create(logPath, cancelToken));
            }
            // Sorting by StartTicks lets LogTree take the first entry as the session start.
            AddRange(logs.OrderBy(l => l.StartTicks));
        }

        public void Refresh(CancellationToken cancelToken)
        {
            // Keyed case-insensitively; logs whose file no longer exists are never added here, so
            // they drop out of the set.
            var files = new Dictionary<string, LogFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var log in this)
            {
                if (File.Exists(log.Path))
                {
                    log.Children.Clear();
                    log.Parents.Clear();
                    files.Add(log.Path, log);
                }
            }

            foreach (var logPath in Directory.GetFiles(_logDir, "xclog*.txt"))
            {
                LogFile log;
                if (files.TryGetValue(logPath, out log))
                {
                    // An unchanged log keeps its parsed state, including the spawned commands it
                    // recorded, so only its links need rebuilding.
                    if (!log.HasBeenModified())
                    {
                        continue;
                    }
                    files.Remove(logPath);
                }
                log = LogFile.Create(logPath, cancelToken);
                files.Add(logPath, log);
            }

            Clear();
            AddRange(files.Values.OrderBy(l => l.StartTicks));
        }
    }
}
