/*
 * Runs the client executable as a child process with JSON output, reads its standard output to the
 * end, and deserializes it into Output once the process exits. The running process is published
 * under a lock so Abort, called from another thread, sees either the live process or null and
 * never a disposed one.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Braretro.Cmd;
using Braretro.Cmd.Output;
using Braretro.Cmd.BraretroProcess;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace TelvoVex.Common.Container
{
    public class ExternalJsonBraretroProcess : IBraretroProcess
    {
        private bool _showWindow;
        private Credential _cred;
        private Process _process;
        public CommandOutput[] Output { get; private set; }

        private object _processLock = new object();

        public ExternalJsonBraretroProcess(bool showWindow, Credential cred = null)
        {
            _showWindow = showWindow;
            _cred = cred;
        }

        public int Execute(string[] args)
        {
            var launcherName = AppSettings.ProductName + " - " + CommonSettings.TrueVersionStringWithBuild;
            // Union also removes duplicate arguments, including any repeats in the caller's args.
            var argvs = args.Union(new[] { "--format=json", "--TURBOLAUNCHER=" + launcherName }).ToArray();
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = Braretro.Cmd.Util.GetBraretroPathForPersist();
            startInfo.Arguments = Braretro.Common.Shared.Util.ArgvToCommandLine(argvs);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = !_showWindow;
            // The credential reaches the child process through its environment variables, not its
            // command line.
            BraretroEnvironment.SetCredential(startInfo.EnvironmentVariables, _cred);
            Process process;
            lock (_processLock)
            {
                process = _process = new Process { StartInfo = startInfo };
            }

            var sb = new StringBuilder();
            int ret;
            try
            {
                process.Start();
                string line;
                // Output is drained until the stream closes before WaitForExit, so a full pipe
                // cannot stall the child; lines are joined without separators.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    sb.Append(line);
                }

                process.WaitForExit();
                ret = process.ExitCode;
            }
            finally
            {
                // Cleared under the lock before disposal, so Abort cannot kill a disposed process.
                lock (_processLock)
                {
                    _process = null;
                }

                process.Dispose();
            }

            // Output is set only after a completed run; an exception during the run leaves the
            // previous Output in place.
            Output = JsonConvert.DeserializeObject<CommandOutput[]>(sb.ToString());
            return ret;
        }

        public void Abort()
        {
            lock (_processLock)
            {
                if (_process != null)
                {
                    try
                    {
                        // Kill failures are ignored, e.g. when the process exits just before the
                        // call.
                        _process.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
