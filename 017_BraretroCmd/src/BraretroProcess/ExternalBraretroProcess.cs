using System.Diagnostics;
using System.IO;
using Braretro.Common.Shared;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.BraretroProcess
{
    /// <summary>
    /// Starts the braretro executable as a child process. Output goes to a stream writer, to a
    /// callback, or nowhere.
    /// </summary>
    public class ExternalBraretroProcess : IBraretroProcess
    {
        string _braretroPath;
        StreamWriter _syncOutputStreamWriter;
        System.Action<string> _asyncOutputErrorReceived;
        bool _showWindow;
        bool _waitForExit;
        Process _process;

        public delegate void ProcessExitedHandler(int exitCode);
        public event ProcessExitedHandler Exited;
        public CommandOutput[] Output { get; private set; }

        /// <summary>
        /// Get the pointer to the process's main window 
        /// </summary>
        public System.IntPtr MainWindowHandle
        {
            get
            {
                // Gives IntPtr.Zero before Execute has started the process and after it exits.
                if (_process == null || _process.HasExited)
                {
                    return System.IntPtr.Zero;
                }
                else
                {
                    return _process.MainWindowHandle;
                }
            }
        }

        /// <summary>
        /// To be used to persist a sessions output into the braretro repository synchronously
        /// </summary>
        public ExternalBraretroProcess(StreamWriter streamWriter, bool showWindow, bool waitForExit)
            : this(Util.GetBraretroPathForPersist(), showWindow, waitForExit, streamWriter, null) { }

        /// <summary>
        /// To be used to persist a sessions output into the braretro repository asynchronously
        /// </summary>
        /// <param name="asyncOutputErrorReceived">Action that will be invoked with the output
        /// text as a parameter every time a line is written</param>
        public ExternalBraretroProcess(string braretroPath, bool showWindow, bool waitForExit, System.Action<string> asyncOutputErrorReceived)
            : this(braretroPath, showWindow, waitForExit, null, asyncOutputErrorReceived) { }

        /// <summary>
        /// Private constructor accepting one of two different outputters
        /// </summary>
        /// <param name="syncOutputStreamWriter">To be used to persist output from the braretro process synchronously</param>
        /// <param name="asyncOutputErrorReceived">To be used with callback that will be invoked with the output text as a parameter every time a line is written</param>
        private ExternalBraretroProcess(string braretroPath, bool showWindow, bool waitForExit, StreamWriter syncOutputStreamWriter, System.Action<string> asyncOutputErrorReceived)
        {
            _braretroPath = braretroPath;
            if (_syncOutputStreamWriter != null && _asyncOutputErrorReceived != null)
            {
                throw new System.InvalidOperationException("No support for both sync and async output");
            }
            _syncOutputStreamWriter = syncOutputStreamWriter;
            _asyncOutputErrorReceived = asyncOutputErrorReceived;
            _showWindow = showWindow;
            _waitForExit = waitForExit;
        }

        public int Execute(string[] args)
        {
            _process = _CreateBraretroProcess(_braretroPath, args, _showWindow, _syncOutputStreamWriter, _asyncOutputErrorReceived);
            // Subscribed before Start so an early exit still raises Exited.
            _process.Exited += _OnExit;
            return _ExecuteBraretroProcess(_process, _waitForExit, _syncOutputStreamWriter, _asyncOutputErrorReceived);
        }

        /// <summary>
        /// Runs on the thread the Process class raises Exited on, and reads ExitCode only once the
        /// process has exited.
        /// </summary>
        void _OnExit(object sender, System.EventArgs e)
        {
            if (Exited != null && _process != null)
            {
                Exited(_process.ExitCode);
            }
        }

        /// <summary>
        /// Exceptions from Kill, for example when the process has already exited, are swallowed.
        /// </summary>
        public void Abort()
        {
            if (_process != null)
            {
                try
                {
                    _process.Kill();
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Standard output is redirected for either target, but standard error only for the
        /// callback, so with a stream writer stderr is not captured.
        /// </summary>
        private static Process _CreateBraretroProcess(string braretroPath, string[] args, bool showWindow, StreamWriter streamWriter, System.Action<string> onOutputReceived)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = braretroPath,
                Arguments = Braretro.Common.Shared.Util.ArgvToCommandLine(args),
                UseShellExecute = false,
                RedirectStandardOutput = (streamWriter != null || onOutputReceived != null),
                RedirectStandardError = (onOutputReceived != null),
                CreateNoWindow = !showWindow,
            };
            //
            // Setup the environment variables used to drive FacadeSession if we reuse
            // the braretro.exe. The values are obtained from the current externally facing
            // Paths system - as we want to make sure that the correct paths are being
            // reused as they may been overriden while starting.
            //
            startInfo.EnvironmentVariables[EnvVars.TURBOROOT] = Paths.Current.RootDir;
            //
            var proc = new Process
            {
                EnableRaisingEvents = true,
                StartInfo = startInfo
            };
            //
            return proc;
        }

        /// <summary>
        /// A stream writer and a callback cannot be combined, and a stream writer requires
        /// waitForExit.
        /// </summary>
        private static int _ExecuteBraretroProcess(Process proc, bool waitForExit, StreamWriter streamWriter, System.Action<string> onOutputReceived)
        {
            if (streamWriter != null && onOutputReceived != null)
            {
                throw new System.InvalidOperationException("No support for both sync and async output");
            }
            //
            if (!waitForExit && streamWriter != null)
            {
                throw new System.InvalidOperationException("Synchronous output not supported unless wait for exit");
            }
            //
            proc.OutputDataReceived += (s, e) => { onOutputReceived(e.Data); };
            // These handlers only fire after BeginOutputReadLine and BeginErrorReadLine, which run
            // only with a callback. e.Data is null once each stream closes, so the callback also
            // receives null.
            proc.ErrorDataReceived += (s, e) => { onOutputReceived(e.Data); };
            proc.Start();
            //
            if (onOutputReceived != null)
            {
                // Asynchronous reads can only begin after Start.
                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();
            }
            //
            if (!waitForExit)
            {
                // Without waiting, the result is 0 whatever the child later exits with.
                return 0;
            }
            //
            if (streamWriter != null)
            {
                // Standard output is read until it closes, before waiting for exit. Each line is
                // written with its own line break.
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    streamWriter.WriteLine(line);
                }
                streamWriter.Flush();
            }
            //
            proc.WaitForExit();
            //
            return proc.ExitCode;
        }

        /// <summary>
        /// Convenience call with no callback; by default it shows a window and waits for exit.
        /// </summary>
        public static int ExecuteBraretroExe(string[] args, StreamWriter streamWriter = null, bool showWindow = true, bool waitForExit = true)
        {
            return _ExecuteBraretroProcess(_CreateBraretroProcess(Util.GetBraretroPathForPersist(), args, showWindow, streamWriter, null), waitForExit, streamWriter, null);
        }

        public static int ExecuteBraretroExe(string braretroPath, string[] args, StreamWriter streamWriter = null, bool showWindow = true, bool waitForExit = true)
        {
            return _ExecuteBraretroProcess(_CreateBraretroProcess(braretroPath, args, showWindow, streamWriter, null), waitForExit, streamWriter, null);
        }
    }
}
