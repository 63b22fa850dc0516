/*
 * Reads a process log file line by line, turning each trimmed line, blank ones included, into a
 * LogTrace via LogTrace.Parse. AddTrace keeps traces in file order and tracks the largest
 * FieldCount seen in MaxFieldLength.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace TelvoVex.Common.Debugger.Logs
{
    public class ProcessLog
    {
        public IEnumerable<LogTrace> Traces { get { return _traces; } }
        /// <summary>
        /// Stays 0 when there are no traces.
        /// </summary>
        public int MaxFieldLength { get; private set; }
        private List<LogTrace> _traces = new List<LogTrace>();

        private ProcessLog()
        {
        }

        public void AddTrace(LogTrace trace)
        {
            _traces.Add(trace);
            if (trace.FieldCount > MaxFieldLength)
            {
                MaxFieldLength = trace.FieldCount;
            }
        }

        public static ProcessLog Parse(string processLogPath)
        {
            var processLog = new ProcessLog();
            // FileShare.ReadWrite lets a log that is still being written be read.
            using (var fs = File.Open(processLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine().Trim();
                    var trace = LogTrace.Parse(line);
                    processLog.AddTrace(trace);
                }
            }
            return processLog;
        }
    }
}
