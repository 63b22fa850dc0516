/*
 * Wraps an owner given as a WPF Window, a Windows Forms IWin32Window or a raw handle, and hands
 * out whichever form a caller needs. Implicit conversions let any of these be passed where a
 * WindowOrForm is expected. The handle and Win32 wrapper are worked out on first use and cached.
 * SetChildOwner attaches a WPF child through its Owner property for WPF owners, or by handle
 * through WindowInteropHelper otherwise.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace TelvoVex.UI.Controls
{
    public class WindowOrForm
    {
        public Window OwnerWpfWindow { get; private set; }

        private System.Windows.Forms.IWin32Window _ownerWin32Window = null;

        public System.Windows.Forms.IWin32Window OwnerWin32Window
        {
            get
            {
                // A NativeWindow is built around the handle on first request; if there is no
                // handle yet, null is returned and the next call tries again.
                if (_ownerWin32Window == null)
                {
                    var handle = OwnerHandle;

                    if (handle != IntPtr.Zero)
                    {
                        var win32Window = new NativeWindow();
                        win32Window.AssignHandle(handle);
                        _ownerWin32Window = win32Window;
                    }
                }

                return _ownerWin32Window;
            }
        }

        private IntPtr _ownerHandle = IntPtr.Zero;

        public IntPtr OwnerHandle
        {
            get
            {
                // Zero means not yet known. A WPF window whose handle is not created yet also
                // gives zero, so a later call retries.
                if (_ownerHandle == IntPtr.Zero)
                {
                    if (_ownerWin32Window != null)
                    {
                        _ownerHandle = _ownerWin32Window.Handle;
                    }
                    else if (OwnerWpfWindow != null)
                    {
                        _ownerHandle = new WindowInteropHelper(OwnerWpfWindow).Handle;
                    }
                }

                return (IntPtr)_ownerHandle;
            }
        }

        public WindowInteropHelper InteropHelper { get; private set; }

        public WindowOrForm(Window owner)
        {
            this.OwnerWpfWindow = owner;
        }

        public WindowOrForm(System.Windows.Forms.IWin32Window owner)
        {
            this._ownerWin32Window = owner;
        }

        public WindowOrForm(IntPtr ownerHandle)
        {
            this._ownerHandle = ownerHandle;
        }

        public static implicit operator WindowOrForm(IntPtr h)
        {
            return new WindowOrForm(h);
        }

        /// <summary>
        /// Throws NullReferenceException if w is null.
        /// </summary>
        public static implicit operator IntPtr(WindowOrForm w)
        {
            return w.OwnerHandle;
        }

        public static implicit operator WindowOrForm(Window window)
        {
            return new WindowOrForm(window);
        }

        public static implicit operator Window(WindowOrForm w)
        {
            // Gives null when the wrapper was built from a form or a handle.
            return w.OwnerWpfWindow;
        }

        public static implicit operator WindowOrForm(System.Windows.Forms.Form form)
        {
            // A Form implements IWin32Window, so this uses the IWin32Window constructor.
            return new WindowOrForm(form);
        }
        
        public void SetChildOwner(Window child)
        {
            if (OwnerWpfWindow == null)
            {
                // Non-WPF owners are attached by handle; the helper is kept in InteropHelper.
                InteropHelper = new WindowInteropHelper(child);
                InteropHelper.Owner = this.OwnerHandle;
            }
            else
            {
                child.Owner = OwnerWpfWindow;
            }
        }
    }
}
