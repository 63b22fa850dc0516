/*
 * Shows a launched application's main window once it is ready. Callers hand over process ids, and
 * one background thread polls those processes every 200 ms until one has an idle, top-level main
 * window; it then calls ShowWindowAsync with the chosen show command and stops. The pid table,
 * holding the time each pid was first added, is shared between callers and the thread under one
 * lock. Pids are dropped after two minutes, when their process exits, or when probing them throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Braretro.Common.Logging;

namespace Braretro.Cmd
{
    public class ShowWindowHelper
    {
        /// <summary>
        /// These are the show commands passed to ShowWindowAsync. SW_MAX additionally requires the
        /// window to have a maximize box.
        /// </summary>
        public static int SW_NORMAL = 1;
        public static int SW_MAX = 3;
        public static int SW_SHOW = 5;
        public static int SW_RESTORE = 9;

        [DllImport("USER32.DLL")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("USER32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern Boolean IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);


        Thread _thread;
        int _cmdShow;
        /// <summary>
        /// Set by the worker after it shows a window. TryShow checks it, so once a window has been
        /// shown a stopped thread is not replaced and later pids are only recorded.
        /// </summary>
        bool _shown;

        object _lock = new object();
        /// <summary>
        /// Maps each pending pid to the UTC time it was first added, which starts its two-minute
        /// limit.
        /// </summary>
        Dictionary<UInt32, DateTime> _tblPids = new Dictionary<uint, DateTime>();

        public ShowWindowHelper(int cmdShow)
        {
            _cmdShow = cmdShow;
            // The thread is created here and started by TryShow, which replaces it once it has
            // given up every pid without showing a window. A Thread can only be started once,
            // hence the Unstarted check.
            _thread = new Thread(new ParameterizedThreadStart(this._ThreadCallback));
        }

        public void TryShow(UInt32 pid)
        {
            lock (_lock)
            {
                // An already pending pid keeps its original time, so calling TryShow again does
                // not extend its limit.
                if (!_tblPids.ContainsKey(pid))
                {
                    _tblPids.Add(pid, DateTime.UtcNow);
                }
                // A thread that stopped because its table emptied is replaced, so new pids get a
                // fresh worker.
                if ((_thread.ThreadState & System.Threading.ThreadState.Stopped) != 0 && !_shown)
                {
                    _thread = new Thread(new ParameterizedThreadStart(this._ThreadCallback));
                }
                // Start the worker thread only if it has not been started yet.
                if (_thread.ThreadState == System.Threading.ThreadState.Unstarted)
                {
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Does the same as the single-pid overload, adding all pids under one lock before the
        /// thread is checked.
        /// </summary>
        public void TryShow(UInt32[] pids)
        {
            lock (_lock)
            {
                foreach (var pid in pids)
                {
                    if (!_tblPids.ContainsKey(pid))
                        _tblPids.Add(pid, DateTime.UtcNow);
                }

                if ((_thread.ThreadState & System.Threading.ThreadState.Stopped) != 0 && !_shown)
                {
                    _thread = new Thread(new ParameterizedThreadStart(this._ThreadCallback));
                }
                // Start the worker thread only if it has not been started yet.
                if (_thread.ThreadState == System.Threading.ThreadState.Unstarted)
                {
                    _thread.Start();
                }
            }
        }


        private void _ThreadCallback(object ignore)
        {
            try
            {
                while (true)
                {
                    List<KeyValuePair<UInt32, DateTime>> workingQueue;
                    lock (_lock)
                    {
                        if (_tblPids.Count == 0)
                            return;

                        // A snapshot is taken under the lock so processes are probed without
                        // holding it, letting TryShow add pids in the meantime. New pids are seen
                        // on the next pass.
                        workingQueue = _tblPids.ToList();
                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "ShowWindow: {0}", string.Join(",", workingQueue.Select(kvp => kvp.Key)));
                    }

                    List<UInt32> removedPids = new List<UInt32>();
                    foreach (var pidTime in workingQueue)
                    {
                        try
                        {
                            using (var p = System.Diagnostics.Process.GetProcessById((int)pidTime.Key))
                            {
                                // A window counts as ready when it exists, its process is idle for
                                // input right now, and it has no parent window.
                                if (p.MainWindowHandle != System.IntPtr.Zero && p.WaitForInputIdle(0) && GetParent(p.MainWindowHandle) == System.IntPtr.Zero)
                                {
                                    int style = GetWindowLong(p.MainWindowHandle, -16); //-16 = GWL_STYLE

                                    // For maximize, a window without a maximize box is not shown
                                    // and keeps waiting until its two-minute limit or process
                                    // exit.
                                    if (_cmdShow == SW_MAX)
                                    {
                                        if ((style & 0x10000) != 0) //0x10000 = WS_MAXIMIZEBOX
                                        {
                                            ShowWindowAsync(p.MainWindowHandle, _cmdShow);
                                            _shown = true;
                                            // Returning here ends the worker and leaves any other
                                            // pending pids unhandled.
                                            return;
                                        }
                                        else if (DateTime.UtcNow - pidTime.Value > TimeSpan.FromMinutes(2) || p.HasExited)
                                        {
                                            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Giving up on ShowWindow pid: {0}, reason: Taking too long for main window handle and being idle.", pidTime.Key);
                                            removedPids.Add(pidTime.Key);
                                        }
                                    }
                                    else
                                    {
                                        LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "ShowWindow showing window: {0}", p.MainWindowHandle);
                                        ShowWindowAsync(p.MainWindowHandle, _cmdShow);
                                        _shown = true;
                                        return;
                                    }
                                }
                                else if (DateTime.UtcNow - pidTime.Value > TimeSpan.FromMinutes(2) || p.HasExited)
                                {
                                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Giving up on ShowWindow pid: {0}, reason: Taking too long for main window handle and being idle.", pidTime.Key);
                                    removedPids.Add(pidTime.Key);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Giving up on ShowWindow pid: {0}, reason: {1}", pidTime.Key, e.Message);
                            removedPids.Add(pidTime.Key);
                        }
                    }

                    if (removedPids.Count > 0)
                    {
                        lock (_lock)
                        {
                            // The worker ends only when the table is empty after removals or after
                            // a window is shown.
                            removedPids.ForEach(p => _tblPids.Remove(p));

                            if (_tblPids.Count == 0)
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Completed ShowWindowHealper thread");
                                return;
                            }
                        }
                    }

                    Thread.Sleep(200);
                }
            }
            catch (Exception ) { }
        }
    }
}
