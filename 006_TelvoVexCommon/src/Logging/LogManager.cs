/*
 * Writes formatted trace lines to the debug trace listeners, a log file and the console, in any
 * combination chosen by the LogMode flags. Trace filters by level and builds one line with the
 * local time, the level name and the thread id. The file opens lazily on the first file write. A
 * timer calls Flush periodically; Flush flushes the file or closes it once it passes the size or
 * age limit, so the next Trace opens a new file. GarbageCollect deletes old .log files, and
 * Dispose stops the timer and closes the file.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TelvoVex.Common.Logging
{
    public class LogManager : IDisposable
    {
        /// <summary>
        /// Counts from GarbageCollect: files deleted, files left (including ones that failed to
        /// delete), and bytes freed.
        /// </summary>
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
            Console = 4,
            /// <summary>A log file rolled over to a new one past the size or age limit (File does so).</summary>
            Rolling = File
        }
        /// <summary>
        /// The studio's callers name some levels as the common logger (Braretro.Common.Logging) does;
        /// those spellings share the values, so one level casts to the other.
        /// </summary>
        public enum TraceLevel
        {
            Status = 0,
            Critical = 1, Error = 1, ERROR = 1,
            Medium = 2, Warning = 2,
            Info = 3, Configuration = 3,
            Debug = 4,
            Verbose = 5
        }
        /// <summary>
        /// Indexed by the numeric level, so aliases print under one name: Warning (2) shows as
        /// "Medium" and Error as "Critical".
        /// </summary>
        private static readonly string[] s_levelNames = { "Status", "Critical", "Medium", "Info", "Debug", "Verbose" };
        public delegate void TraceHandler(TraceLevel level, string trace);

        private long _maxLogFileSize = long.MaxValue;
        private TimeSpan _maxLogFileAge = TimeSpan.MaxValue;

        /// <summary>
        /// Null until the first file write, and null again after each rollover or Dispose. Every
        /// access is guarded by _traceFileLock.
        /// </summary>
        private StreamWriter _logFile;
        private readonly object _traceFileLock = new object();

        /// <summary>
        /// A per-thread flag that stops a handler which itself calls Trace from re-entering
        /// OnWriteTrace on the same thread.
        /// </summary>
        [ThreadStatic] private static bool ts_fHandlingWriteTrace;

        private TraceLevel _level = TraceLevel.Critical;
        private LogMode _mode = LogMode.Listener;
        private static LogManager s_Current;
        private string _traceFileDirectory;
        private string _logName;
        private Timer _flusher;
        private DateTime _logStart;

        public event Action OnFlush;
        public event TraceHandler OnWriteTrace;

        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        public long MaxLogFileSize
        {
            get { return _maxLogFileSize; }
            set { _maxLogFileSize = value; }
        }

        public TimeSpan MaxLogFileAge
        {
            get { return _maxLogFileAge; }
            set { _maxLogFileAge = value; }
        }

        /// <summary>
        /// Counts bytes already handed to the file stream; text still buffered in the StreamWriter
        /// isn't included. Returns 0 when no file is open.
        /// </summary>
        public long CurrentFileSize
        {
            get
            {
                if (_logFile == null)
                {
                    return 0;
                }
                return _logFile.BaseStream.Position;
            }
        }
        public string LogFilePath { get; private set; }

        /// <summary>
        /// Created on first access as a listener-only manager unless Set has installed another one.
        /// </summary>
        public static LogManager Current
        {
            get
            {
                if (s_Current == null)
                {
                    s_Current = new LogManager(LogMode.Listener);
                }
                return s_Current;
            }
            protected set
            {
                s_Current = value;
            }
        }

        public static void Set( LogManager current)
        {
            Current = current;
        }
       
        public TraceLevel Level
        {
            get { return _level; }
            set { _level = value; }
        }

        public LogMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        public string TraceFileDirectory
        {
            get { return _traceFileDirectory; }
        }

        /// <summary>
        /// The level becomes Debug here, whatever the field's initial value. Without logDir, logs
        /// go to a fixed subfolder of the common application data folder for the system account, or
        /// of the local application data folder otherwise. Without logName, the process name is
        /// used. The defaults are a 10 MiB (10,485,760-byte) size limit and a 10-second flush
        /// period.
        /// </summary>
        public LogManager(
            LogMode mode, 
            string logDir = null, 
            string logName = null, 
            long maxFileSize = 10 * 1024 * 1024, 
            TimeSpan? maxFileAge = null,
            uint flushSeconds = 10)
        {
            Mode = mode;
            Level = TraceLevel.Debug;

            if (!String.IsNullOrEmpty(logDir))
            {
                _traceFileDirectory = logDir;
            }
            else
            {
                _traceFileDirectory = Path.Combine(_GetUserProfilePath(), @"Braretro\Logs");
            }

            if (!string.IsNullOrEmpty(logName))
            {
                _logName = logName;
            }
            else
            {
                _logName = Process.GetCurrentProcess().ProcessName;
            }

            _maxLogFileSize = maxFileSize;
            if (maxFileAge.HasValue)
            {
                _maxLogFileAge = maxFileAge.Value;
            }

            // The timer's first run and its period both equal flushSeconds, so the default of 10
            // gives a Flush every 10,000 ms.
            uint milliseconds = flushSeconds * 1000;
            _flusher = new Timer(u =>
            {
                Flush(DateTime.UtcNow);
            }, null, milliseconds, milliseconds);
        }

        public void Trace(string sFormat, params object[] aArgs)
        {
            Trace(DateTime.UtcNow, TraceLevel.Debug, sFormat, aArgs);
        }
        public void Trace(TraceLevel eLevel, string sFormat, params object[] aArgs)
        {
            Trace(DateTime.UtcNow, eLevel, sFormat, aArgs);
        }
        public void Trace(DateTime now, TraceLevel eLevel, string sFormat, params object[] aArgs)
        {
            try
            {
                // Lower values are more severe, so with Level Info (3), Warning (2) is written and
                // Debug (4) is skipped.
                if (eLevel <= _level)
                {
                    if (aArgs != null)
                    {
                        // Null arguments are replaced inside the array itself, so an array the
                        // caller passed in is changed too.
                        for (int i = 0; i < aArgs.Length; ++i)
                        {
                            if (null == aArgs[i])
                            {
                                aArgs[i] = "(null)";
                            }
                        }
                    }
                    else
                    {
                        // A null array becomes a single "(null)" argument, so "{0}" still formats.
                        aArgs = new object[] { "(null)" };
                    }

                    if (0 == aArgs.Length)
                    {
                        // With no arguments the text is taken literally: "a {b}" becomes "a
                        // {{b}}", which String.Format turns back into "a {b}" instead of throwing.
                        sFormat = sFormat.Replace("{", "{{").Replace("}", "}}");
                    }

                    // The level name is left-aligned in 8 characters and the thread id is printed
                    // as at least four hex digits. Windows uses the native thread id; other
                    // systems use the managed one.
                    string message = string.Format("{0} - {1,-8} - 0x{2:X4}: {3}", now.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss.ffff"), (int)eLevel >= 0 && (int)eLevel < s_levelNames.Length ? s_levelNames[(int)eLevel] : eLevel.ToString(), (System.Int32)(Braretro.Common.Utility.Util.IsWindows ? GetCurrentThreadId() : (uint)Thread.CurrentThread.ManagedThreadId), String.Format(sFormat, aArgs));

                    if (_mode.HasFlag(LogMode.Listener))
                    {
                        System.Diagnostics.Trace.WriteLine(message);
                    }

                    if (_mode.HasFlag(LogMode.File))
                    {
                        // The lock keeps lines from different threads whole and serializes writes
                        // with Flush's rollover and with Dispose.
                        lock (_traceFileLock)
                        {
                            if (_logFile == null)
                            {
                                _StartTraceFile(now);
                            }
                            _logFile.WriteLine(message);
                        }
                    }

                    if (_mode.HasFlag(LogMode.Console))
                    {
                        System.Console.WriteLine(message);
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

                    // Critical lines are flushed at once, which also runs the rollover check.
                    if (eLevel == TraceLevel.Critical)
                    {
                        Flush(now);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad format string, is reported to the trace listeners
                // instead of reaching the caller.
                System.Diagnostics.Trace.WriteLine(string.Format("Exception while writing a trace: {0}\nString format: {1}", ex, sFormat));
            }
        }

        private string _GetNewLogFilePath( DateTime now )
        {
            if (_mode.HasFlag(LogMode.File))
            {
                string logFilePath;
                DateTime fileTime = now;
                // Names follow logname_yyyyMMdd_HHmmss_pid.log in the log directory. If the name
                // for 12:00:00 is taken, the one for 12:00:01 is tried.
                do
                {
                    logFilePath = Path.Combine(_traceFileDirectory, String.Format("{0}_{1}_{2}.log", _logName, fileTime.ToString("yyyyMMdd_HHmmss"), Process.GetCurrentProcess().Id));
                    // increase the time a second in case there is alredy a file started in this second... 
                    fileTime = fileTime.AddSeconds(1);
                }
                while (File.Exists(logFilePath));


                return logFilePath;
            }

            // Returns null when File mode is off.
            return null;
        }

        private void _StartTraceFile( DateTime now)
        {
            // Closes any file still open before the new one is opened.
            _DisposeExistingFileIf();
            try
            {
                if (!Directory.Exists(_traceFileDirectory))
                {
                    Directory.CreateDirectory(_traceFileDirectory);
                }

                string logFilePath = _GetNewLogFilePath(now);
                // ReadWrite sharing lets other processes read the log while it is being written.
                var fs = File.Open(logFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                _logFile = new StreamWriter(fs);
                _logStart = now;
                LogFilePath = logFilePath;
                
            }
            catch (Exception ex)
            {
                // On failure, the error goes to the trace listeners and _logFile stays null.
                System.Diagnostics.Trace.WriteLine(string.Format(@"Exception while starting a trace file: {0}", ex));
            }
        }

        public LogManager.GCResult GarbageCollect(DateTime removeBefore)
        {
            LogManager.GCResult res = new GCResult()
            {
                Count = 0,
                Remaining = 0,
                Size = 0,
                Success = false,
            };

            // Nothing is deleted unless Mode is exactly File. A mode that also includes Listener
            // or Console returns the empty result.
            if (_mode != LogMode.File)
            {
                return res;
            }
            if (!Directory.Exists(_traceFileDirectory))
            {
                return res;
            }
            // A removeBefore later than the current time deletes every .log file, whatever its
            // write time.
            var removeAll = DateTime.UtcNow < removeBefore;

            try
            {
                // Only the top level of the directory is searched, and every *.log file there
                // counts, not just this process's files.
                foreach( var file in Directory.GetFiles( _traceFileDirectory, "*.log"))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(file);
                        if (removeAll || fi.LastWriteTimeUtc < removeBefore)
                        {
                            var size = fi.Length;
                            File.Delete(file);
                            res.Count++;
                            res.Size += size;
                        }
                        else
                        {
                            res.Remaining++;
                        }
                    }
                    catch(Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format(@"Exception deleting a trace file: {0}", ex));
                        res.Remaining++;
                    }
                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format(@"Exception enumerating trace files for GarbageCollect: {0}", ex));
            }
            return res;
        }

        /// <summary>
        /// Stops the timer first, then closes the file under the lock.
        /// </summary>
        public void Dispose()
        {
            _flusher.Dispose();

            _DisposeExistingFileIf();
        }

        private void _DisposeExistingFileIf()
        {
            lock (_traceFileLock)
            {
                if (_logFile != null)
                {
                    _logFile.Dispose();
                    _logFile = null;
                }
            }
        }
        
        public void Flush()
        {
            Flush(DateTime.UtcNow);
        }

        public void Flush(DateTime now)
        {
            // Rollover and flushing happen whenever File is among the mode flags, alone or
            // combined with others.
            if (_mode.HasFlag(LogMode.File))
            {
                lock (_traceFileLock)
                {
                    if (_logFile != null)
                    {
                        try
                        {
                            // Rolls over when the stream position passes MaxLogFileSize, or when
                            // an age limit is set and the file is older than MaxLogFileAge. With
                            // the 10 MiB default, a file at 10,485,761 bytes is closed and the
                            // next Trace opens a new one.
                            if (_logFile.BaseStream.Position > _maxLogFileSize || (_maxLogFileAge != TimeSpan.MaxValue && now.Subtract(_logStart) > _maxLogFileAge))
                            {
                                // The lock is re-entrant, so taking it again inside
                                // _DisposeExistingFileIf doesn't block.
                                _DisposeExistingFileIf();
                            }
                            else
                            {
                                _logFile.Flush();
                            }
                        }
                        catch
                        {
                            // ignore exceptions
                        }
                    }
                }
            }

            // OnFlush is raised on every call, whatever the mode.
            if (OnFlush != null)
            {
                OnFlush();
            }
        }

        /// <summary>
        /// Any failure while reading the identity counts as not being the system account.
        /// </summary>
        private static bool _IsSystemAccount()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    return id.IsSystem;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string _GetUserProfilePath()
        {
            return _IsSystemAccount() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
}
