using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Common.Logging;

namespace Braretro.Cmd.WebStream
{
    [Flags]
    internal enum ScreenshotFilterFlags
    {
        None = 0,
        RemoveInvisibleWindows = 1,
    }

    /// <summary>Chooses which of the container's windows are captured.</summary>
    internal class ScreenshotFilter
    {
        private readonly ScreenshotFilterFlags _flags;

        public ScreenshotFilter(ScreenshotFilterFlags flags)
        {
            _flags = flags;
        }

        public IEnumerable<WindowProc> Apply(IEnumerable<WindowProc> windows)
        {
            return _flags.HasFlag(ScreenshotFilterFlags.RemoveInvisibleWindows) ? windows.Where(w => w.Visible) : windows;
        }
    }

    /// <summary>
    /// Each time the finder reports the container's windows, captures them with the capturer and
    /// hands the shots to Snapped (on the finder's thread).
    /// </summary>
    internal class ScreenshotTaker
    {
        private readonly WindowFinder _finder;
        private readonly ScreenshotCapturer _capturer;
        private readonly ScreenshotFilter _filter;

        public event EventHandler<SnappedEventArgs> Snapped;

        public ScreenshotTaker(WindowFinder finder, ScreenshotCapturer capturer, ScreenshotFilter filter)
        {
            _finder = finder;
            _capturer = capturer;
            _filter = filter;
            _finder.WindowsFound += _OnWindowsFound;
        }

        public void Start()
        {
            _finder.Start();
        }

        public void Stop()
        {
            _finder.WindowsFound -= _OnWindowsFound;
            _finder.Stop(true);
        }

        private void _OnWindowsFound(object sender, WindowHandleEvent e)
        {
            var shots = new List<Screenshot>();
            foreach (WindowProc window in _filter.Apply(e.Windows).ToList())
            {
                try
                {
                    var bmp = _capturer.Capture(window.Hwnd);
                    if (bmp == null)
                        continue;
                    WindowsApi.User32API.RECT rect;
                    WindowsApi.User32API.GetWindowRect(window.Hwnd, out rect);
                    var screen = System.Windows.Forms.Screen.FromHandle(window.Hwnd);
                    shots.Add(new Screenshot
                    {
                        bmp = bmp,
                        pid = window.Pid,
                        windowid = (uint)window.Hwnd.ToInt64(),
                        timestamp = DateTime.UtcNow,
                        screenWidth = screen.Bounds.Width,
                        screenHeight = screen.Bounds.Height,
                        windowX = rect.Left,
                        windowY = rect.Top,
                    });
                }
                catch (Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Screenshot of window {0} failed: {1}", window.Hwnd, ex);
                }
            }
            var handler = Snapped;
            if (handler != null && shots.Count > 0)
                handler(this, new SnappedEventArgs { Screenshots = shots });
        }
    }
}
