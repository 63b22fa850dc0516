/*
 * Maximizes the main window of the first queued process that shows a top-level, idle window with a
 * maximize box. TryMaximize records each pid with the time it was first seen, in a table guarded
 * by s_lock, and makes sure a worker thread is running. The worker copies the table, checks each
 * process, drops pids that fail or take too long, and exits once the table is empty or a window
 * has been maximized.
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
    public class MaximizeWindowHelper
    {
        private const int SW_MAXIMIZE = 3;

        [DllImport("USER32.DLL")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("USER32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern Int32 GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Shared state: the current worker, the pending pids with their first-seen UTC time, and
        /// whether a maximize has happened. The first two are accessed under s_lock, while
        /// s_maximized is set by the worker without it.
        /// </summary>
        static Thread s_thread = new Thread(_ThreadCallback);
        static object s_lock = new object();
        static Dictionary<int, DateTime> s_tblPids = new Dictionary<int, DateTime>();
        static bool s_maximized;

        /// <summary>
        /// Safe to call from any thread; a pid is queued once, keeping its first timestamp, and the
        /// worker thread starts on the first call, and again once it has given up every pid.
        /// </summary>
        public static void TryMaximize(int pid)
        {
            lock (s_lock)
            {
                if (!s_tblPids.ContainsKey(pid))
                    s_tblPids.Add(pid, DateTime.UtcNow);
                // A finished worker is replaced only if nothing has been maximized yet; a worker
                // that is still running picks up the new pid from its next copy of the table.
                if ((s_thread.ThreadState & System.Threading.ThreadState.Stopped) != 0 && !s_maximized)
                    s_thread = new Thread(_ThreadCallback);
                if (s_thread.ThreadState == System.Threading.ThreadState.Unstarted)
                    s_thread.Start();
            }
        }

        /// <summary>
        /// Polls every 200 ms until the first window is maximized or every pid is given up; it then
        /// exits, and after a maximize the thread is not started again.
        /// </summary>
        static void _ThreadCallback(object ignore)
        {
            try
            {
                while (true)
                {
                    List<KeyValuePair<int, DateTime>> list;
                    lock (s_lock)
                    {
                        if (s_tblPids.Count == 0)
                            return;
                        // The table is copied under the lock and checked outside it, so
                        // TryMaximize is not blocked while processes are examined.
                        list = s_tblPids.ToList();
                    }
                    var delete = new List<int>();
                    foreach (var kvp in list)
                    {
                        try
                        {
                            using (var proc = Process.GetProcessById(kvp.Key))
                            {
                                // Requires a main window that is idle right now, since a timeout
                                // of 0 does not block, and that has no parent, which makes it a
                                // top-level window.
                                if (proc.MainWindowHandle != IntPtr.Zero &&
                                    proc.WaitForInputIdle(0) &&
                                    GetParent(proc.MainWindowHandle) == IntPtr.Zero)
                                {
                                    var val = GetWindowLong(proc.MainWindowHandle, -16);
                                    if ((0x10000 & val) != 0) // has maximize box
                                    {
                                        // Maximizing one window ends the whole worker. Any other
                                        // pids stay in the table and are not checked again.
                                        ShowWindowAsync(proc.MainWindowHandle, SW_MAXIMIZE);
                                        // DONE!!
                                        s_maximized = true;
                                        return;
                                    }
                                    else if (DateTime.UtcNow - kvp.Value > TimeSpan.FromSeconds(2 * 60)
                                        || proc.HasExited)
                                    {
                                        // Reached when the window lacks a maximize box and the pid
                                        // has waited more than two minutes or its process has
                                        // exited; otherwise the pid is checked again on the next
                                        // poll.
                                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Giving up on bringing to front pid: {0}, reason: Taking too long for main window handle and being idle.", kvp.Key);
                                        delete.Add(kvp.Key);
                                    }

                                }
                                else if (DateTime.UtcNow - kvp.Value > TimeSpan.FromSeconds(2 * 60)
                                    || proc.HasExited)
                                {
                                    // The same two-minute-or-exit rule applies while there is no
                                    // usable main window yet.
                                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Giving up on bringing to front pid: {0}, reason: Taking too long for main window handle and being idle.", kvp.Key);
                                    delete.Add(kvp.Key);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any error, such as GetProcessById failing for a process that is
                            // gone, drops the pid at once.
                            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Giving up on bringing to front pid: {0}, reason: {1}", kvp.Key, ex.Message);
                            delete.Add(kvp.Key);
                        }
                    }
                    if (delete.Count != 0)
                    {
                        lock (s_lock)
                        {
                            delete.ForEach(p => s_tblPids.Remove(p));
                            // Exits when the last pid is dropped; the next TryMaximize call then
                            // starts a new worker.
                            if (s_tblPids.Count == 0)
                                return;
                        }
                    }
                    Thread.Sleep(200);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
