/*
 * Blocks the constructor's caller until the given window closes, returning at once if it is not
 * visible. On the window's dispatcher thread it pushes a nested DispatcherFrame so messages keep
 * being processed while waiting. From any other thread it subscribes to Closed through the
 * dispatcher and waits on an event that the Closed handler sets.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Braretro.Client.Controls
{
    public class WaitForClose
    {
        public WaitForClose(Window window)
        {
            if(window.Dispatcher.CheckAccess())
            {
                if(window.IsVisible)
                {
                    _frame = new DispatcherFrame();
                    window.Closed += _window_Closed;
                    Dispatcher.PushFrame(_frame);
                }
                return;
            }
            _waitForClose = new AutoResetEvent(false);
            // The visibility check and subscription run together in one synchronous dispatcher
            // call, so the window cannot close between them unnoticed.
            bool visible = (bool)window.Dispatcher.Invoke(DispatcherPriority.Send, new Func<bool>(() =>
            {
                if(!window.IsVisible)
                    return false;
                window.Closed += _window_Closed;
                return true;
            }));
            if(visible)
            {
                _waitForClose.WaitOne();
            }
        }

        /// <summary>
        /// Only one of the two fields is set, depending on which thread built the object.
        /// </summary>
        private void _window_Closed(object sender, EventArgs e)
        {
            if(_frame != null)
                _frame.Continue = false;
            if(_waitForClose != null)
                _waitForClose.Set();
        }

        private AutoResetEvent _waitForClose;
        private DispatcherFrame _frame;
    }
}
