/*
 * Disables a native window when constructed and re-enables it on Dispose, using the Win32
 * EnableWindow call. A zero handle makes both steps no-ops. Dispose always enables, even if the
 * window was disabled beforehand.
 */
namespace Braretro.Client.Controls
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;

    public class WindowDisabler : IDisposable
    {
        private System.IntPtr _windowHandle;

        [DllImport("user32.dll")]
        private static extern bool EnableWindow(System.IntPtr hWnd, bool bEnable);

        public WindowDisabler(System.IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
            if (_windowHandle != System.IntPtr.Zero)
            {
                WindowDisabler.EnableWindow(windowHandle, false);
            }
        }

        public void Dispose()
        {
            if (_windowHandle != System.IntPtr.Zero)
            {
                WindowDisabler.EnableWindow(_windowHandle, true);
            }
        }
    }
}
