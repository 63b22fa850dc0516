using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelvaZa
{
    /// <summary>
    /// Hosts the virtual app sessions of one name (a container id): one per name at a time. It
    /// serves the pipe that processes inside the VM report to and hands each report to its session.
    /// </summary>
    public class VirtualAppManager : IDisposable
    {
        readonly Dictionary<long, VirtualAppSession> _sessions = new Dictionary<long, VirtualAppSession>();
        readonly Mutex _mutex;
        readonly VirtualAppIPC _ipc;
        long _idLastSession;

        public VirtualAppManager(int blockSize, string name)
        {
            BlockSize = blockSize;
            Name = name;
            PipeName = string.Format("_xmgr_{0}_pipe", name);

            bool createdNew;
            _mutex = new Mutex(true, string.Format("_xmgr_{0}_manager", name), out createdNew);
            if (!createdNew)
            {
                _mutex.Dispose();
                throw new ManagerInUseException();
            }
            _ipc = new VirtualAppIPC(PipeName, this);
        }

        public int BlockSize { get; private set; }
        public string Name { get; private set; }
        /// <summary>The pipe the runtime's processes connect to.</summary>
        public string PipeName { get; private set; }
        public bool IsShutdown { get; private set; }

        public VirtualAppSession CreateSession()
        {
            lock (_sessions)
            {
                if (IsShutdown)
                    throw new ObjectDisposedException("VirtualAppManager");
                var session = new VirtualAppSession(this, ++_idLastSession);
                _sessions.Add(session.Id, session);
                return session;
            }
        }

        /// <summary>
        /// The live session with this id, or null.
        /// </summary>
        public VirtualAppSession GetSession(long id)
        {
            lock (_sessions)
            {
                VirtualAppSession session;
                return _sessions.TryGetValue(id, out session) ? session : null;
            }
        }

        public VirtualAppSession this[long id]
        {
            get { return GetSession(id); }
        }

        public bool IsPaused()
        {
            lock (_sessions)
                return _sessions.Values.Any(s => s.State == VmState.Paused);
        }

        internal void OnSessionDisposed(VirtualAppSession session)
        {
            lock (_sessions)
                _sessions.Remove(session.Id);
        }

        public void Dispose()
        {
            VirtualAppSession[] sessions;
            lock (_sessions)
            {
                if (IsShutdown)
                    return;
                IsShutdown = true;
                sessions = _sessions.Values.ToArray();
            }
            foreach (var session in sessions)
                session.Dispose();
            _ipc.Dispose();
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
