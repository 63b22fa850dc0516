using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Braretro.Cmd.Utility
{
    /// <summary>
    /// Looks up the processes running in a container's sandbox. Each returned Process is the
    /// caller's to dispose.
    /// </summary>
    public class ProcessController
    {
        private readonly string _sandboxDir;
        private readonly CancellationToken _cancelToken;
        private readonly int _retryMilliseconds;

        public ProcessController(string sandboxDir, CancellationToken cancelToken, int retryMilliseconds)
        {
            _sandboxDir = sandboxDir;
            _cancelToken = cancelToken;
            _retryMilliseconds = retryMilliseconds;
        }

        public static bool HasMainWindow(Process process)
        {
            return process.MainWindowHandle != IntPtr.Zero;
        }

        /// <summary>
        /// The sandbox's processes that match. A session that reports no processes yet is asked
        /// once more after the retry interval (cancellation throws).
        /// </summary>
        public IEnumerable<Process> FindProcess(Func<Process, bool> match)
        {
            uint[] pids = PelvaZa.Utils.GetAppSessionProcessIds(_sandboxDir);
            if (pids.Length == 0)
            {
                _cancelToken.WaitHandle.WaitOne(_retryMilliseconds);
                _cancelToken.ThrowIfCancellationRequested();
                pids = PelvaZa.Utils.GetAppSessionProcessIds(_sandboxDir);
            }
            var found = new List<Process>();
            foreach (uint pid in pids)
            {
                Process process;
                try
                {
                    process = Process.GetProcessById((int)pid);
                }
                catch (ArgumentException)
                {
                    continue; // exited since the session listed it
                }
                if (match(process))
                    found.Add(process);
                else
                    process.Dispose();
            }
            return found;
        }
    }
}
