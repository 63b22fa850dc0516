/*
 * Wraps a parent window given as a WPF Window, a WinForms window, or a raw handle. Each form is
 * derived lazily from the others when asked for, so dialog code can take a single parameter type.
 * Implicit conversions let callers pass any of these directly.
 */
namespace Braretro.Client.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Interop;

    /// <summary>
    /// WPF/Winforms agnostic container to identify parent windows.  Since parent windows are 
    /// use for displaying modal WPF dialogs, we keep track of both WPF windows and Winforms 
    /// windows.
    /// </summary>
    public class WindowOrForm
    {
        private System.Windows.Forms.IWin32Window _ownerWin32Window;
        private IntPtr _ownerHandle;

        /// <summary>
        /// The owner WPF window
        /// </summary>
        public Window OwnerWpfWindow { get; private set; }

        /// <summary>
        /// The owner winforms form.
        /// </summary>
        public System.Windows.Forms.IWin32Window OwnerWin32Window 
        {
            get
            {
                // A handle-only owner is wrapped in a NativeWindow via AssignHandle, and the
                // wrapper is cached. A zero handle leaves the result null.
                if (_ownerWin32Window == null)
                {
                    var hwnd = this.OwnerHandle;
                    if (hwnd != IntPtr.Zero)
                    {
                        var nw = new NativeWindow();
                        nw.AssignHandle(hwnd);
                        _ownerWin32Window = nw;
                    }
                }
                return _ownerWin32Window; 
            }
        }

        /// <summary>
        /// The HWND of the parent window
        /// </summary>
        public IntPtr OwnerHandle
        {
            get
            {
                // Only a non-zero handle is cached. A WPF window with no native window yet yields
                // zero, so the lookup is retried on each read.
                if (_ownerHandle == IntPtr.Zero)
                {
                    if (_ownerWin32Window != null)
                    {
                        _ownerHandle = _ownerWin32Window.Handle;
                    }
                    else if (OwnerWpfWindow != null)
                    {
                        _ownerHandle = new WindowInteropHelper(this.OwnerWpfWindow).Handle;
                    }
                }
                return _ownerHandle;
            }
        }

        public WindowOrForm(Window owner)
        {
            this.OwnerWpfWindow = owner;
        }

        public WindowOrForm(System.Windows.Forms.IWin32Window owner)
        {
            _ownerWin32Window = owner;
        }

        public WindowOrForm(IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;
        }

        public static implicit operator WindowOrForm(IntPtr h)
        {
            return new WindowOrForm(h);
        }

        public static implicit operator IntPtr(WindowOrForm w)
        {
            return w.OwnerHandle;
        }

        public static implicit operator WindowOrForm(Window window)
        {
            return new WindowOrForm(window);
        }

        /// <summary>
        /// Yields null when the wrapper was built from a handle or a WinForms window, since
        /// OwnerWpfWindow is set only by the Window constructor.
        /// </summary>
        public static implicit operator Window(WindowOrForm w)
        {
            return w.OwnerWpfWindow;
        }
        /// <summary>
        /// A Form is stored through the IWin32Window constructor, so its handle is read on demand.
        /// </summary>
        public static implicit operator WindowOrForm(Form form)
        {
            return new WindowOrForm(form);
        }
    }
}
