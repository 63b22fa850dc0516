/*
 * Win32 helpers for the shared UI: a hand-run message loop that shows a modeless form and pumps
 * messages until it hides, a drag helper that lets a mouse press move a form, and a walk from any
 * window to its top-level ancestor, which SecurityWarningDialog uses as the dialog owner.
 * WindowWrapper lets such a raw handle be passed where WinForms wants an IWin32Window.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Braretro.Common.Utility;
using Braretro.Common.Net;
using Braretro.Common.Utility.Win32;

namespace Braretro.Common.Shared.UI
{
    public static class Util
    {
        public delegate ServiceTopology GetServerDelegate();

        // Defines the data structure for the AppBarMessage (renamed to avoid conflict with function)
        private enum ABMsg : int
        {
            /// <summary>
            /// Values count up from zero in this order.
            /// </summary>
            ABM_NEW = 0,
            ABM_REMOVE,
            ABM_QUERYPOS,
            ABM_SETPOS,
            ABM_GETSTATE,
            ABM_GETTASKBARPOS,
            ABM_ACTIVATE,
            ABM_GETAUTOHIDEBAR,
            ABM_SETAUTOHIDEBAR,
            ABM_WINDOWPOSCHANGED,
            ABM_SETSTATE
        }

        /// <summary>
        /// Passed together by StartDrag so Windows treats the press as one on the title bar.
        /// </summary>
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HT_CAPTION = 0x2;
        /// <summary>
        /// RunMessageLoop waits for this message before showing the form.
        /// </summary>
        const int WM_SYSTIMER = 0x118;

        //Declare the RECT struct
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        };

        //Declare the APPBARDATA struct
        //NOTE: For VB and C#, the cbSize element has to be set with
        // the size of the struct. Not doing this will cause unmanaged
        // code to overwrite memory until it hits upon a zero.
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public Int32 cbSize;
            public IntPtr hWnd;
            public UInt32 uCallbackMessage;
            public UInt32 uEdge;
            public RECT rc;
            public Int32 lParam;
        };

        //Import the SHAppBarMessage API
        [DllImport("shell32.dll", SetLastError = true)]
        static extern IntPtr SHAppBarMessage(uint dwMessage, [In] ref APPBARDATA pData);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Runs until the form has been shown and then hidden, and returns its DialogResult. Each
        /// message goes first to the WinForms control that owns it for key preprocessing, otherwise
        /// to IsDialogMessage on its ancestor, and only if neither consumes it is it translated and
        /// dispatched.
        /// </summary>
        public static DialogResult RunMessageLoop(Form dlg)
        {
            bool fActivated = false;
            Imports.MSG msg = new Imports.MSG();

            while (!fActivated || dlg.Visible)
            {
                // Unicode or ANSI retrieval follows the window of the previous message; the first
                // call, with no window yet, uses the ANSI form.
                bool IsWindowUnicode = false;

                if (msg.hwnd != IntPtr.Zero)
                {
                    IsWindowUnicode = Imports.IsWindowUnicode(new HandleRef(null, msg.hwnd));
                }

                bool retval = false;

                if (IsWindowUnicode)
                {
                    retval = Imports.GetMessageW(out msg, IntPtr.Zero, 0, 0);
                }
                else
                {
                    retval = Imports.GetMessageA(out msg, IntPtr.Zero, 0, 0);
                }

                // When retrieval reports false nothing is dispatched and the loop goes round
                // again.
                if (retval)
                {
                    // The dialog is shown once the first system timer message arrives.

                    if (!fActivated)
                    {
                        if (msg.message == WM_SYSTIMER)
                        {
                            dlg.Show();
                            fActivated = true;
                        }
                    }

                    System.Windows.Forms.Control control = System.Windows.Forms.Control.FromChildHandle(msg.hwnd);

                    if (control != null)
                    {
                        Message m = Message.Create(msg.hwnd, msg.message, msg.wParam, msg.lParam);
                        if (control.PreProcessControlMessage(ref m) == PreProcessControlState.MessageProcessed)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        IntPtr parent = Imports.GetAncestor(new HandleRef(null, msg.hwnd), 2);

                        if (parent != IntPtr.Zero && Imports.IsDialogMessage(parent, ref msg))
                        {
                            continue;
                        }
                    }

                    Imports.TranslateMessage(out msg);

                    if (IsWindowUnicode)
                    {
                        Imports.DispatchMessageW(ref msg);
                    }
                    else
                    {
                        Imports.DispatchMessageA(ref msg);
                    }
                }
            }

            return dlg.DialogResult;
        }

        /// <summary>
        /// Only the left button starts a move: releasing capture and sending a caption press hands
        /// the drag to the normal Windows window move.
        /// </summary>
        public static void StartDrag(Form form, MouseEventArgs e)
        {
            if ( e.Button == MouseButtons.Left )
            {
                ReleaseCapture();
                SendMessage(form.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Follows GetParent until it reaches zero or the desktop and returns the last handle
        /// before that; child C of B of top-level A gives A. Zero or the desktop handle itself
        /// yields IntPtr.Zero.
        /// </summary>
        public static IntPtr FindRootWindow(IntPtr hwnd)
        {
            IntPtr hwndDesktop= Win32Api.GetDesktopWindow();
            IntPtr hwndRootParent = IntPtr.Zero;

            while( hwnd != IntPtr.Zero && hwnd != hwndDesktop )
            {
				hwndRootParent = hwnd;
                hwnd = Win32Api.GetParent(hwnd);
            }

            return hwndRootParent;
        }
    }

    /// <summary>
    /// Only carries the handle for use as a dialog owner; it neither checks nor releases it.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        IntPtr _hwnd;

        public IntPtr Handle
        {
            get { return _hwnd; }
        }

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }
    }
}
