using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Braretro.Common.Logging
{
    /// <summary>
    /// Writes timed trace lines to the debug listener, a log file and/or the console. The file is
    /// flushed on a timer and rolled over to a new one past the size or age limit.
    /// </summary>
    public class LogManager : IDisposable
    {
        public struct GCResult
        {
            public int Count;
            public int Remaining;
            public long Size;
            public bool Success;
        }

        [Flags]
        public enum LogMode
        {
            None = 0,
            Listener = 1,
            File = 2,
            Console = 4
        }

        /// <summary>
        /// A trace is written when its level is at or below the manager's Level. Callers use
        /// several spellings for one level; those share a value.
        /// </summary>
        public enum TraceLevel
        {
            Status = 0, MandatoryError = 0, CriticalUserInfo = 0,
            Critical = 1, Error = 1, ERROR = 1, VisibleError = 1,
            Medium = 2, Warning = 2, Warn = 2, WARN = 2, WARNING = 2, Notice = 2,
            Info = 3, INFO = 3, Information = 3, Message = 3, Text = 3, Minimal = 3, Configuration = 3,
            Debug = 4, DEBUG = 4, Low = 4, Details = 4, Diagnostics = 4,
            Verbose = 5, VERBOSE = 5, Trace = 5,
            All = 6
        }

        private static readonly string[] s_levelNames = { "Status", "Error", "Warning", "Info", "Debug", "Verbose", "All" };

        public delegate void TraceHandler(TraceLevel level, string trace);

        private static LogManager s_current;
        [ThreadStatic] private static bool ts_fHandlingWriteTrace;

        private readonly object _lock = new object();
        private readonly string _traceFileDirectory;
        private readonly string _logName;
        private readonly long _maxLogFileSize;
        private readonly TimeSpan _maxLogFileAge = TimeSpan.MaxValue;
        private readonly Timer _flusher;
        private StreamWriter _logFile;
        private DateTime _logStart;

        public event TraceHandler OnWriteTrace;

        public LogManager(LogMode mode, string logDir = null, string logName = null,
            long maxFileSize = 10 * 1024 * 1024, TimeSpan? maxFileAge = null, uint flushSeconds = 10)
        {
            Mode = mode;
            Level = TraceLevel.Debug;
            _traceFileDirectory = !string.IsNullOrEmpty(logDir) ? logDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Braretro", "Logs");
            _logName = !string.IsNullOrEmpty(logName) ? logName : Process.GetCurrentProcess().ProcessName;
            _maxLogFileSize = maxFileSize;
            if (maxFileAge.HasValue)
            {
                _maxLogFileAge = maxFileAge.Value;
            }
            uint ms = flushSeconds * 1000;
            _flusher = new Timer(_ => Flush(), null, ms, ms);
        }

        /// <summary>
        /// Created on first use as a listener-only instance when none was set.
        /// </summary>
        public static LogManager Current
        {
            get { return s_current ?? (s_current = new LogManager(LogMode.Listener)); }
        }

        public static void Set(LogManager current)
        {
            s_current = current;
        }

        public TraceLevel Level { get; set; }

        public LogMode Mode { get; set; }

        public string TraceFileDirectory
        {
            get { return _traceFileDirectory; }
        }

        public string LogFilePath { get; private set; }

        public void Trace(string sFormat, params object[] aArgs)
        {
            Trace(TraceLevel.Debug, sFormat, aArgs);
        }

        public void Trace(TraceLevel eLevel, string sFormat, params object[] aArgs)
        {
            if (eLevel > Level)
            {
                return;
            }
            try
            {
                aArgs = aArgs ?? new object[] { null };
                for (int i = 0; i < aArgs.Length; i++)
                {
                    aArgs[i] = aArgs[i] ?? "(null)";
                }
                string text = aArgs.Length == 0 ? sFormat : string.Format(sFormat, aArgs);
                DateTime now = DateTime.UtcNow;
                string message = string.Format("{0} - {1,-8} - 0x{2:X4}: {3}", now.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss.ffff"),
                    s_levelNames[(int)eLevel], Thread.CurrentThread.ManagedThreadId, text);

                if (Mode.HasFlag(LogMode.Listener))
                {
                    System.Diagnostics.Trace.WriteLine(message);
                }
                if (Mode.HasFlag(LogMode.File))
                {
                    lock (_lock)
                    {
                        if (_logFile == null)
                        {
                            _StartTraceFile(now);
                        }
                        _logFile.WriteLine(message);
                    }
                }
                if (Mode.HasFlag(LogMode.Console))
                {
                    Console.WriteLine(message);
                }
                if (OnWriteTrace != null && !ts_fHandlingWriteTrace)
                {
                    try
                    {
                        ts_fHandlingWriteTrace = true;
                        OnWriteTrace(eLevel, message);
                    }
                    finally
                    {
                        ts_fHandlingWriteTrace = false;
                    }
                }
                if (eLevel == TraceLevel.Critical)
                {
                    Flush();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Exception while writing a trace: {0}\nString format: {1}", ex, sFormat));
            }
        }

        /// <summary>
        /// A new, unused log file path in the log directory for the named program, e.g.
        /// "ksync.exe_20240314_090507_1234.log"; null when this manager writes no files.
        /// </summary>
        public string GetLogFilePath(string name)
        {
            if (!Mode.HasFlag(LogMode.File))
            {
                return null;
            }
            Directory.CreateDirectory(_traceFileDirectory);
            string path;
            DateTime fileTime = DateTime.UtcNow;
            do
            {
                path = Path.Combine(_traceFileDirectory, string.Format("{0}_{1}_{2}.log", name, fileTime.ToString("yyyyMMdd_HHmmss"), Process.GetCurrentProcess().Id));
                fileTime = fileTime.AddSeconds(1);
            }
            while (File.Exists(path));
            return path;
        }

        private void _StartTraceFile(DateTime now)
        {
            string path = GetLogFilePath(_logName);
            var fs = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _logFile = new StreamWriter(fs);
            _logStart = now;
            LogFilePath = path;
        }

        /// <summary>
        /// Deletes the .log files in the log directory last written before the given UTC time,
        /// and counts what was removed and what stayed.
        /// </summary>
        public GCResult GarbageCollect(DateTime removeBefore)
        {
            var res = new GCResult();
            if (!Directory.Exists(_traceFileDirectory))
            {
                return res;
            }
            res.Success = true;
            foreach (var file in Directory.GetFiles(_traceFileDirectory, "*.log"))
            {
                try
                {
                    var fi = new FileInfo(file);
                    if (fi.LastWriteTimeUtc < removeBefore && file != LogFilePath)
                    {
                        long size = fi.Length;
                        fi.Delete();
                        res.Count++;
                        res.Size += size;
                    }
                    else
                    {
                        res.Remaining++;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Exception deleting a trace file: {0}", ex));
                    res.Remaining++;
                    res.Success = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Flushes the log file, or closes it past the size or age limit so that the next trace
        /// starts a new one.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
            {
                if (_logFile == null)
                {
                    return;
                }
                try
                {
                    if (_logFile.BaseStream.Position > _maxLogFileSize ||
                        (_maxLogFileAge != TimeSpan.MaxValue && DateTime.UtcNow - _logStart > _maxLogFileAge))
                    {
                        _logFile.Dispose();
                        _logFile = null;
                    }
                    else
                    {
                        _logFile.Flush();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Exception flushing the trace file: {0}", ex));
                }
            }
        }

        public void Dispose()
        {
            _flusher.Dispose();
            lock (_lock)
            {
                if (_logFile != null)
                {
                    _logFile.Dispose();
                    _logFile = null;
                }
            }
        }
    }
}
