/*
 * Stops a virtual app session after the user's remote connection drops. A session-switch handler
 * reacts to remote disconnect and reconnect events, and the stop happens either at once or after a
 * one-shot timer. A negative delay disables all of it, zero stops immediately, and a positive
 * value arms the timer on disconnect and disarms it on reconnect.
 */
using System;
using Microsoft.Win32;
using Braretro.Common.Logging;

using System.Timers;
using PelvaZa;


namespace Braretro.Cmd
{
    public class StopAfterRemoteDisconnect
        : IDisposable
    {
        private long _sessionId;
        private VirtualAppManager _vam;
        /// <summary>
        /// Holds the latest session-switch reason, which is rechecked when the timer fires.
        /// </summary>
        private SessionSwitchReason _lastEvent;
        private Timer _timer;

        public StopAfterRemoteDisconnect(long sessionId, VirtualAppManager vam, int stopAfterSeconds)
        {
            _sessionId = sessionId;
            _vam = vam;

            if (stopAfterSeconds >= 0)
            {
                if (stopAfterSeconds > 0)
                {
                    // Setup delayed stop login
                    _timer = new Timer(stopAfterSeconds * 1000);
                    // Seconds become milliseconds, so 30 gives a 30000 ms interval. With AutoReset
                    // off, the timer fires once per Start.
                    _timer.AutoReset = false;

                    _timer.Elapsed += _Timer_Elapsed;
                }

                SystemEvents.SessionSwitch += delegate (object sender, SessionSwitchEventArgs e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Session-Event: {0}", e.Reason.ToString());
                    _lastEvent = e.Reason;

                    if (e.Reason == SessionSwitchReason.RemoteDisconnect)
                    {
                        // Disconnected
                        if (_timer != null)
                        {
                            _timer.Start();
                        }
                        else
                        {
                            _StopSession();
                        }
                    }
                    else if (e.Reason == SessionSwitchReason.RemoteConnect)
                    {
                        // Reconnected
                        if (_timer != null)
                        {
                            _timer.Stop();
                        }
                    }
                };
            }
        }

        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Any session event recorded after the disconnect, such as a reconnect or a lock,
            // makes the timer's expiry do nothing.
            if (_lastEvent == SessionSwitchReason.RemoteDisconnect)
            {
                _StopSession();
            }
        }

        private void _StopSession()
        {
            VirtualAppSession session = _vam[_sessionId];
            // Sessions already disposed or stopping are left alone. Otherwise ResumeAll runs
            // before Shutdown.
            if (session.State != VmState.Disposed && session.State != VmState.Stopping)
            {
                session.ResumeAll();
                session.Shutdown();

                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Session-Disconnect: Stopped vm session {0} after disconnect", _sessionId);
            }
            else
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Session-Disconnect: Vm session already stopped or stopping: {0} {1}", _sessionId, session.State);
            }
        }

        /// <summary>
        /// Releases only the timer, when one was created.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }
    }
}
