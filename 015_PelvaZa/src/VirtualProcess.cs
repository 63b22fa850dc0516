using System;
using System.Diagnostics;
using System.IO;

namespace PelvaZa
{
    /// <summary>
    /// A launch handed to the VM runtime: the runtime's process, which lives as long as the
    /// virtual process it runs and ends with its exit code.
    /// </summary>
    public class VirtualProcess : IDisposable
    {
        readonly Process _process;

        internal VirtualProcess(Process process)
        {
            _process = process;
        }

        public int Id { get { return _process.Id; } }
        public int ExitCode { get { return _process.ExitCode; } }
        public bool HasExited { get { return _process.HasExited; } }
        public StreamReader StandardOutput { get { return _process.StandardOutput; } }
        public StreamReader StandardError { get { return _process.StandardError; } }
        public StreamWriter StandardInput { get { return _process.StandardInput; } }

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        public bool WaitForExit(int milliseconds)
        {
            return _process.WaitForExit(milliseconds);
        }

        /// <summary>
        /// The session keeps the runtime's process until it ends: disposing it here would lose its exit
        /// (and the session's idle) when a caller lets go of the launch at once.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
