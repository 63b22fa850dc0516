/*
 * Base for ETW capture monitors: Start opens a uniquely named TraceEventSession, lets the subclass
 * enable providers through StartInit and pumps events on a pool thread. Stop ends the session,
 * then waits until activity reported through UpdateLastEventTime has been quiet for over two
 * seconds. Only then may the getters return the subclass's results, so the order is Start, Stop,
 * then the getters. StopSessionOrphans uses logman to clear leftover sessions that carry this
 * prefix.
 */
using Microsoft.Diagnostics.Tracing.Session;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Capture
{
    /// <summary>
    /// Monitor a process with Event Tracing for Windows
    /// </summary>
    public abstract class EtwTraceMonitor : IDisposable
    {
        protected LogManager Logger
        {
            get
            {
                return _logger;
            }
        }

        private LogManager _logger;

        public EtwTraceMonitor(string sessionNamePrefix, LogManager logger)
        {
            // Throws on any OS older than the version IsSupported accepts.
            if (!EtwTraceMonitor.IsSupported())
            {
                throw new InvalidOperationException("This object is only supported on Win8+");
            }

            _sessionNamePrefix = sessionNamePrefix;

            _logger = logger;
        }

        public static bool IsSupported()
        {
            return Environment.OSVersion.Version >= new Version(6, 2);
        }

        public DateTime SessionStartTimeUtc
        {
            get
            {
                return _startTimeUtc;
            }
        }

        public DateTime SessionEndTimeUtc
        {
            get
            {
                return _endTimeUtc;
            }
        }

        public void Start()
        {
            // Only an active session blocks a restart; a stopped one is disposed here and replaced
            // by a new session.
            if (_session != null)
            {
                if (_session.IsActive)
                {
                    throw new InvalidOperationException(_sessionNamePrefix + " capture session already started");
                }

                _session.Dispose();
            }

            _startTimeUtc = DateTime.UtcNow;

            // The GUID suffix gives each session a distinct name, in the prefix-GUID form that
            // StopSessionOrphans searches for.
            _session = new TraceEventSession(
                _sessionNamePrefix + "-" + Guid.NewGuid().ToString(),
                default(TraceEventSessionOptions));
            _session.BufferSizeMB = 128;

            StartInit(_session);

            // Source.Process blocks until the session ends, so it runs on a pool thread and Start
            // returns at once; a false result is only logged.
            ThreadPool.QueueUserWorkItem(o => {
                if (!_session.Source.Process())
                {
                    _logger.Trace(LogManager.TraceLevel.Critical,
                        "{0} capture session start failed", _sessionNamePrefix);
                }
            });
        }

        /// <summary>
        /// Lists ETW sessions with logman -ets and launches one logman stop for each name made of
        /// this prefix plus a GUID.
        /// </summary>
        public void StopSessionOrphans()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(
                "logman", "-ets");
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            // The output is read before WaitForExit, so a listing larger than the pipe buffer
            // cannot keep logman from exiting.
            Process logmanProc = Process.Start(startInfo);
            string logmanSessions = logmanProc.StandardOutput.ReadToEnd();

            logmanProc.WaitForExit();

            // Example match for prefix "Cap": Cap-0f8fad5b-d9cb-469f-a165-70867728950e;
            // Regex.Escape keeps punctuation in the prefix literal.
            string pattern = Regex.Escape(_sessionNamePrefix) + "-" + @"[a-z0-9]{8}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{12}";
            foreach (Match m in
                Regex.Matches(logmanSessions,
                    pattern,
                    RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                ProcessStartInfo stopInfo = new ProcessStartInfo(
                    "logman", "-ets stop " + m.Groups[0].Value);
                stopInfo.UseShellExecute = false;
                stopInfo.CreateNoWindow = true;
                // The stop processes are not waited on, so sessions may still be stopping when
                // this method returns.
                Process.Start(stopInfo);   
            }
        }

        public void Stop()
        {
            if (_session == null || !_session.IsActive)
            {
                throw new InvalidOperationException(_sessionNamePrefix + " capture session not started");
            }

            // Lost events are logged but do not prevent the stop.
            if (_session.EventsLost > 0)
            {
                _logger.Trace(LogManager.TraceLevel.Critical,
                    "{0} capture session lost {1} events", _sessionNamePrefix, _session.EventsLost);
            }

            if (!_session.Stop(false))
            {
                _logger.Trace(LogManager.TraceLevel.Critical,
                    "{0} capture session stop failed", _sessionNamePrefix);
            }

            // The flush runs after the session stops, so events still being dispatched on the pool
            // thread are handled before the end time is taken and results are read.
            _Flush();

            _endTimeUtc = DateTime.UtcNow;
        }

        private void _Flush()
        {
            // wait for all events to be dispatched
            while (true)
            {
                // Interlocked.Read avoids a torn read of ticks the dispatch thread writes.
                // Example: last event at 10:00:00 and Stop at 10:00:01 gives a 1 s gap, so it
                // sleeps; at about 10:00:03 the gap passes 2 s and the loop ends. Ticks never set
                // are 0, year 1, which ends the loop at once.
                DateTime lastEventTimeUtc = new DateTime(Interlocked.Read(ref _lastEventTicksUtc), DateTimeKind.Utc);
                if (DateTime.UtcNow - lastEventTimeUtc > TimeSpan.FromSeconds(2))
                {
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        protected void UpdateLastEventTime()
        {
            Interlocked.Exchange(ref _lastEventTicksUtc, DateTime.UtcNow.Ticks);
        }

        public IEnumerable<string> GetCapturedProcesses()
        {
            if (_session == null || _session.IsActive)
            {
                throw new System.InvalidOperationException(_sessionNamePrefix + " capture session session not complete");
            }

            return _GetCapturedProcesses();
        }

        public IEnumerable<MonitorItem> GetCapturedItems(
            IEnumerable<string> processes,
            Snapshot.SnapshotSettings settings,
            EventHandler<CaptureErrorEventArgs> errorHandler)
        {
            if (_session == null || _session.IsActive)
            {
                throw new System.InvalidOperationException(_sessionNamePrefix + " capture session session not complete");
            }

            // The process names are copied into a case-insensitive set, so duplicates and case
            // differences collapse before the subclass filters by them.
            return _GetCapturedItems(new HashSet<string>(processes, StringComparer.OrdinalIgnoreCase), settings, errorHandler);
        }

        protected abstract void StartInit(TraceEventSession session);
        protected abstract IEnumerable<string> _GetCapturedProcesses();
        protected abstract IEnumerable<MonitorItem> _GetCapturedItems(
            HashSet<string> processes,
            Snapshot.SnapshotSettings settings,
            EventHandler<CaptureErrorEventArgs> errorHandler);

        public void Dispose()
        {
            if (_session != null)
            {
                _session.Dispose();
            }
        }

        private DateTime _startTimeUtc;
        private DateTime _endTimeUtc;

        private string _sessionNamePrefix;
        private TraceEventSession _session;
        private long _lastEventTicksUtc;
    }
}
