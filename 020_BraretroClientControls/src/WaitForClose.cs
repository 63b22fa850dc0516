using System;
using System.Threading;
using System.Windows;

namespace Braretro.Client.Controls
{
    public class WaitForClose
    {
        /// <summary>
        /// Blocks the constructing thread until the window raises Closed. Returns at once if the
        /// window is not visible.
        /// </summary>
        public WaitForClose(Window window)
        {
            if(window.IsVisible)
            {
                _waitForClose = new AutoResetEvent(false);
                window.Closed += _window_Closed;
                _waitForClose.WaitOne();
            }
        }

        private void _window_Closed(object sender, EventArgs e)
        {
            _waitForClose.Set();
        }

        private AutoResetEvent _waitForClose;
    }
}
