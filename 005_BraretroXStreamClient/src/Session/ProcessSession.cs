/*
 * Represents one process in an application session, owning its thread sessions and its UTC
 * creation time. Threads are added and read under a private lock. CreateTranscript emits a
 * process-start event carrying the creation ticks, followed by each thread's transcript.
 */
using System;
using System.Collections.Generic;
using Braretro.Common.Utility;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Session
{
    public class ProcessSession
    {
        private ApplicationSession _app;
        private string _sProcessName;
        private object _oLock = new object();
        private DateTime _dtCreateTime;
        private List<ThreadSession> _lThreads;

        public ApplicationSession ApplicationSession
        {
            get { return _app; }
        }

        public string ProcessName
        {
            get
            {
                // A null name is reported as an empty string, so callers such as transcript events
                // or lookups keyed by process name never receive null.
                if (_sProcessName == null)
                {
                    return "";
                }
                return _sProcessName;
            }
        }

        public bool IsBootstrapProcess
        {
            get
            {
                // Both sides are upper-cased, so the match ignores case and both "bootstrap" and
                // "Bootstrap" qualify.
                return (_sProcessName.ToUpper() == ("BOOTSTRAP").ToUpper());
            }
        }

        public ProcessSession(ApplicationSession appsession, string sProcessName)
        {
            _sProcessName = sProcessName;
            _app = appsession;
            _dtCreateTime = DateTime.UtcNow;
            _lThreads = new List<ThreadSession>();
        }

        public IEnumerable<ThreadSession> GetThreads()
        {
            lock (_oLock)
            {
                // Returns a snapshot copy, so a caller may enumerate it while other threads keep
                // being added.
                var colThreadSessions = new List<ThreadSession>();
                colThreadSessions.AddRange(_lThreads);
                return colThreadSessions;
            }
        }

        public ThreadSession CreateThread(long lThreadDiscriminant)
        {
            lock (_oLock)
            {
                var ts = new ThreadSession(this, lThreadDiscriminant);
                _lThreads.Add(ts);
                return ts;
            }
        }

        public Transcript CreateTranscript()
        {
            var transcript = new Transcript(_app.Model.TotalPages);
            transcript.AddTranscriptEvent(new ProcessStartTranscriptEvent(ProcessName, _dtCreateTime.Ticks));
            // Goes through GetThreads rather than the field, so the loop runs over a copy taken
            // under the lock.
            foreach (var ts in GetThreads())
            {
                transcript.AddTranscript(ts.Transcript);
            }

            return transcript;
        }
    }
}
