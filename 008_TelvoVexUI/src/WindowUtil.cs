using System.ComponentModel.Design;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace TelvoVex.UI {
    /// <summary>
    /// Utilities for working with Windows.
    /// </summary>
    public static class WindowUtil {

        /// <summary>
        /// Gets an IWin32Window from a WPF Window
        /// </summary>
        public static System.Windows.Forms.IWin32Window GetWin32Window(Window window) {
            if (window == null) {
                return null;
            }
            // Lets a WPF or Windows Forms window act as the owner of a Windows Forms dialog.
            NativeWindow win32Window = new NativeWindow();
            // The handle is zero until the WPF window has a native source, for example before it
            // is first shown.
            win32Window.AssignHandle(new WindowInteropHelper(window).Handle);
            return win32Window;
        }

        /// <summary>
        /// Gets an IWin32Window from a Windows Forms control
        /// </summary>
        public static System.Windows.Forms.IWin32Window GetWin32Window(Control ctl) {
            if (ctl == null) {
                return null;
            }
            NativeWindow win32Window = new NativeWindow();
            // Reading Handle creates the control's native window if it doesn't exist yet.
            win32Window.AssignHandle(ctl.Handle);
            return win32Window;
        }

        /// <summary>
        /// Gets an IWin32Window for the current window
        /// </summary>
        public static System.Windows.Forms.IWin32Window GetCurrentWin32Window() {
            // Yields null when there is no main window, since the overload returns null for null.
            return GetWin32Window(System.Windows.Application.Current.MainWindow);
        }

    }
}
