/*
 * Provides shared window helpers. These centre a dialog over the top-level window of a given
 * handle, run an action on an STA thread, find a window's root ancestor, and open a URL, logging
 * failures. EnsureOnSTAThread is what lets callers on any thread show WPF dialogs.
 */
namespace Braretro.Client.Controls
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using Braretro.Common.Shared;

    public static class Util
    {
        public delegate ServiceTopology GetServerDelegate();

        /// <summary>
        /// Centres on the root ancestor of hwndParent rather than on the handle itself. A zero root
        /// or a failed rectangle lookup falls back to centring on screen.
        /// </summary>
        public static void CenterDialog(Window dialog, System.IntPtr hwndParent)
        {
            System.IntPtr hwndOwner = FindRootWindow(hwndParent);
            Imports.RECT ownerLocation;

            if (hwndOwner == System.IntPtr.Zero
                 || !Imports.GetWindowRect(hwndOwner, out ownerLocation))
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {                
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                var ownerSize = new Size(ownerLocation.Right - ownerLocation.Left, ownerLocation.Bottom - ownerLocation.Top);
                // Example: owner Left 100 and width 800 with a dialog ActualWidth of 200 gives
                // Left = 100 + (800 - 200) / 2 = 400. If the dialog has not been laid out yet,
                // ActualWidth is 0 and its corner lands on the owner's centre.
                dialog.Left = ownerLocation.Left + (ownerSize.Width - dialog.ActualWidth) / 2;
                dialog.Top = ownerLocation.Top + (ownerSize.Height - dialog.ActualHeight) / 2;

				Braretro.Common.Logging.LogManager.Current.Trace(
										Braretro.Common.Logging.LogManager.TraceLevel.Info,
										"Positioning dialog at ({0}, {1})",
										dialog.Left,
										dialog.Top);
            }
        }

        /// <summary>
        /// Runs func inline on an STA caller. Otherwise it starts a new STA thread and blocks until
        /// func ends. There, exceptions are logged and not rethrown, so the caller cannot tell
        /// success from failure.
        /// </summary>
        public static void EnsureOnSTAThread(Action func)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                func();
            }
            else
            {
                using (AutoResetEvent threadDone = new AutoResetEvent(false))
                {
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            func();
                        }
                        catch (Exception e)
                        {
                            Braretro.Common.Logging.LogManager.Current.Trace(
                                Braretro.Common.Logging.LogManager.TraceLevel.Error,
                                "Exception while running on STA thread: {0}\n{1}",
                                e.Message,
                                e.StackTrace);
                        }
                        finally
                        {
                            // Signalling in finally releases the waiting caller even when func
                            // throws.
                            threadDone.Set();
                        }
                    });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    threadDone.WaitOne();
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain until GetParent yields zero or the desktop window. It returns
        /// the last handle before that, or zero when given zero or the desktop itself.
        /// </summary>
        public static System.IntPtr FindRootWindow(System.IntPtr hwnd)
        {
            System.IntPtr desktop = Braretro.Common.Utility.Win32.Win32Api.GetDesktopWindow();
            System.IntPtr ret = System.IntPtr.Zero;
            while (hwnd != System.IntPtr.Zero && hwnd != desktop)
            {
                ret = hwnd;
                hwnd = Braretro.Common.Utility.Win32.Win32Api.GetParent(hwnd);
            }
            return ret;
        }

        /// <summary>
        /// Errors from starting the URL are logged and swallowed, so callers get no failure signal.
        /// </summary>
        public static void OpenUrl(string uri)
        {
            try
            {
                using (new Braretro.Common.Utility.StartNoSpawnVm())
                {
                    Process.Start(uri);
                }
            }
            catch (Exception e)
            {
                Braretro.Common.Logging.LogManager.Current.Trace(
                    Braretro.Common.Logging.LogManager.TraceLevel.Error,
                    "Exception while opening url to {0}: {1}\n{2}",
                    uri,
                    e.Message,
                    e.StackTrace);
            }
        }
    }
}
