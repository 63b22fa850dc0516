/*
 * Holds the processes of one streamed application run and gathers their threads and transcripts.
 * CreateProcess, GetAllThreads and SaveTranscript all lock the same process list, so enumeration
 * never overlaps an addition.
 */
using System.Collections.Generic;
using System.IO;
using Braretro.Common.Utility;
using Braretro.XStream.Client.Stream;
using Braretro.XStream.Model;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Session
{
    public class ApplicationSession
    {
        private Braretro.XStream.Model.Model _model;
        private List<ProcessSession> _lProcesses;
        private ApplicationStreamManager _mgr;

        public Braretro.XStream.Model.Model Model
        {
            get { return _model; }
        }

        public ApplicationStreamManager ApplicationStreamManager
        {
            get { return _mgr; }
        }

        public ApplicationSession(Braretro.XStream.Model.Model model)
        {
            _model = model;
            _lProcesses = new List<ProcessSession>();
            // Created last because the manager's constructor reads the model through this session,
            // so the model must already be assigned.
            _mgr = new ApplicationStreamManager(this);
        }

        public ProcessSession CreateProcess(string sProcessName)
        {
            lock (_lProcesses)
            {
                var ps = new ProcessSession(this, sProcessName);
                _lProcesses.Add(ps);
                return ps;
            }
        }

        public IEnumerable<ThreadSession> GetAllThreads()
        {
            // Threads are copied into a new list so the result can still be enumerated after the
            // lock is released.
            var colThreads = new List<ThreadSession>();
            lock (_lProcesses)
            {
                foreach (var process in _lProcesses)
                {
                    colThreads.AddRange(process.GetThreads());
                }
            }
            return colThreads;
        }

        public void SaveTranscript(System.IO.Stream s)
        {
            // The combined transcript is sized by the model's total page count, like each process
            // transcript added to it.
            var transcript = new Transcript(_model.TotalPages);
            // Enumerates the process list under its lock.
            lock (_lProcesses)
            {
                foreach (var process in _lProcesses)
                {
                    transcript.AddTranscript(process.CreateTranscript());
                }
            }

            // Disposing the BinaryWriter also closes the caller's stream, so it cannot be written
            // to afterwards.
            using (var bw = new BinaryWriter(s))
            {
                transcript.Save(bw);
            }
        }
    }
}
