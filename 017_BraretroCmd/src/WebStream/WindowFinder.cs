/*
 * Polls on a background thread for top-level windows owned by the processes of a sandboxed app
 * session and raises WindowsFound with them. Each pass gets the session's process ids, enumerates
 * top-level windows and keeps those whose owning pid is in that set, dropping hidden ones unless
 * asked to keep them. Passes that find windows are spaced by the given interval, others by one
 * second. Stop sets a volatile flag that is checked once per pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braretro.Common.Logging;
using PelvaZa;

namespace Braretro.Cmd.WebStream
{
    /// <summary>
    /// Describes one window as seen during enumeration: its handle, its owning process id and
    /// whether it was visible then.
    /// </summary>
    public class WindowProc
    {
        public IntPtr Hwnd { get; private set; }
        public uint Pid { get; private set; }
        public bool Visible { get; private set; }
        public WindowProc(IntPtr hwnd, uint pid, bool visible)
        {
            Hwnd = hwnd;
            Pid = pid;
            Visible = visible;
        }
    }

    public class WindowHandleEvent : EventArgs
    {
        public List<WindowProc> Windows { get; set; }
    }

    public class WindowFinder
    {
        public event EventHandler<WindowHandleEvent> WindowsFound;
        /// <summary>
        /// Volatile, so the worker thread sees the flag set by Stop from another thread.
        /// </summary>
        private volatile bool _stop;

        private readonly List<WindowProc> _windows = new List<WindowProc>();
        private readonly string _sandboxPath;
        private readonly Thread _workerThread;
        private readonly TimeSpan _interval;
        /// <summary>
        /// Shared between the loop and the enumeration callback, which EnumWindows calls on this
        /// same worker thread.
        /// </summary>
        private uint[] _containerPIDs;
        private readonly bool _captureHiddenWindows;

        public WindowFinder(string sandboxPath, TimeSpan interval, bool captureHiddenWindows)
        {
            _stop = false;
            _sandboxPath = sandboxPath;
            _interval = interval;
            _captureHiddenWindows = captureHiddenWindows;

            // A background thread does not keep the process alive; Start can run only once, as a
            // Thread cannot be restarted.
            _workerThread = new Thread(_DoWork);
            _workerThread.IsBackground = true;
        }

        public void Start()
        {
            _workerThread.Start();
        }

        public void Stop(bool wait)
        {
            _stop = true;

            // The join times out after 5000 ms, while a pass asleep on a longer interval ends its
            // loop only after waking.
            if (wait)
                _workerThread.Join(5000);
        }

        private void _DoWork()
        {
            while (!_stop)
            {
                try
                {
                    _containerPIDs = PelvaZa.Utils.GetAppSessionProcessIds(_sandboxPath);

                    // One process id or none counts as nothing to look at yet, and the pass is
                    // retried after a second.
                    if (_containerPIDs.Length <= 1)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    _windows.Clear();
                    WindowsApi.User32API.EnumWindows(_SafeEnumWindowsCallback, IntPtr.Zero);

                    if (!_windows.Any())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // Handlers get the finder's own list, not a copy, and the next pass clears and
                    // refills it.
                    WindowsFound.Raise(this, new WindowHandleEvent
                    {
                        Windows = _windows
                    });

                    Thread.Sleep(_interval);
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
                {
                    // No window list on this platform (Mono off Windows): there is no window to find.
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "WindowFinder stops: {0}", ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    // Any other error is logged, and the loop goes straight into the next pass.
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Exception in WindowFinder thread: {0}", ex);
                }
            }
        }

        // Collect the windows shown by one of the container processes
        private bool _SafeEnumWindowsCallback(IntPtr hwnd, IntPtr lParam)
        {
            try
            {
                uint pid;
                WindowsApi.User32API.GetWindowThreadProcessId(hwnd, out pid);
                // Windows of processes outside the session are skipped; returning true keeps
                // EnumWindows going.
                if (!_containerPIDs.Contains(pid))
                {
                    return true;
                }

                bool visible = WindowsApi.User32API.IsWindowVisible(hwnd);
                // By default, don't send screenshots of hidden windows
                if (!_captureHiddenWindows && !visible)
                {
                    return true;
                }

                _windows.Add(new WindowProc(hwnd, pid, visible));
            }
            catch (Exception ex)
            {
                // A failure on one window is logged, and enumeration continues with the next.
                LogManager.Current.Trace(LogManager.TraceLevel.Diagnostics, "Exception while capturing container windows handles : {0}", ex);
            }
            return true;
        }
    }
}
