/*
 * Watches a container's sandbox for its windows and reports the first time any appear with a
 * "window-shown" output event, then stops watching when no screenshot taker is set.
 */
using System;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Common.Shared;

namespace Braretro.Cmd.WebStream
{
    public class WebStreamManager : IDisposable
    {
        private readonly TimeSpan ScreenshotFrequency = TimeSpan.FromSeconds(10);
        private ScreenshotTaker _screenshotTaker;
        private WindowFinder _windowFinder;

        private LineOutput _output;

        public WebStreamManager(ContainerMeta meta, Credential creds, LineOutput output)
        {
            _output = output;

            string containerFolderPath = Paths.Current.GetContainerSandboxPath(meta.Id);
            // The finder polls every 10 seconds once windows are found, and skips hidden windows.
            _windowFinder = new WindowFinder(containerFolderPath, ScreenshotFrequency, false);
            _windowFinder.WindowsFound += _windowFinder_WindowsFound;
            _windowFinder.Start();
        }

        void _windowFinder_WindowsFound(object sender, WindowHandleEvent e)
        {
            if (_output != null)
            {
                _output.Output(new RpcOutput
                {
                    Event = "window-shown"
                });
            }

            // Unsubscribing makes the event fire only once per manager.
            _windowFinder.WindowsFound -= _windowFinder_WindowsFound;

            if (_screenshotTaker == null)
            {
                // This runs on the finder's worker thread, so it only raises the stop flag instead
                // of waiting on itself; nulling the field keeps Dispose from stopping it again.
                _windowFinder.Stop(false);
                _windowFinder = null;
            }
        }

        public void Dispose()
        {
            if (_screenshotTaker != null)
                _screenshotTaker.Stop();

            // Waits up to 5 seconds for the worker to end.
            if (_windowFinder != null)
                _windowFinder.Stop(true);
        }
    }
}
