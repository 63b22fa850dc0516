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

        public void Dispose()
        {
            _process.Dispose();
        }
    }
}
