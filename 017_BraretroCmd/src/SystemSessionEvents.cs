/*
 * Stops a container 10 seconds after the Windows session is remotely disconnected, unless another
 * session event arrives first. The session-switch handler records each event and starts a one-shot
 * timer on RemoteDisconnect. When the timer fires, it acts only if the last recorded event is
 * still RemoteDisconnect, and then sends a stop command over IPC if the container answers.
 */
using System;
using System.Timers;
using Microsoft.Win32;
using Braretro.Cmd.Containers;
using Braretro.Common.Logging;
using static Braretro.Common.Logging.LogManager;

namespace Braretro.Cmd
{
    public class SystemSessionEvents : IDisposable
    {
        /// <summary>
        /// The latest session-switch reason; a reconnect within the 10 s window replaces it, so the
        /// pending stop does nothing.
        /// </summary>
        private SessionSwitchReason _lastEvent = default(SessionSwitchReason);
        private string _containerId;
        private Timer _timer;
        public SystemSessionEvents()
        {
            _timer = new Timer(10 * 1000);
            // Fires once per Start instead of repeating.
            _timer.AutoReset = false;
            _timer.Elapsed += _Timer_Elapsed;
        }
        /// <summary>
        /// Must be called before a disconnect can stop anything. The handler is registered on the
        /// static SystemEvents and reads _containerId at the time it runs.
        /// </summary>
        public void StopOnDisconnect(string containerId)
        {
            _containerId = containerId;
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler((sender, e) =>
            {
                Current.Trace(TraceLevel.Error, "Session-Event: {0} {1}", _containerId, e.Reason);
                _lastEvent = e.Reason;
                if (e.Reason == SessionSwitchReason.RemoteDisconnect)
                {
                    _timer.Start();
                }
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread. IsRunning and SendStopCommand catch their own failures, so
        /// an absent container leads to no action.
        /// </summary>
        private void _Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_lastEvent == SessionSwitchReason.RemoteDisconnect)
            {
                var ipc = new InterprocessClient(_containerId);
                if (ipc.IsRunning())
                {
                    var success = ipc.SendStopCommand();
                    Current.Trace(TraceLevel.Error, "Session-Disconnect: Stopping container {0}. Success: {1}", _containerId, success);
                }
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
