/*
 * Reports container lifecycle states and Windows session-switch events by writing RpcOutput
 * records to a LineOutput. Every record carries an event name, a state and a disconnected flag.
 * The constructor emits "starting" and starts a keep-alive timer that repeats the last state every
 * five minutes. It also subscribes to session switches, which re-emit the last state under an
 * rdp-* event name. The public Notify methods record new states, and Dispose emits "exited" and
 * stops the timer. All paths share _lastState, so keep-alives and session events always report the
 * most recent state.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Output
{
    public class ContainerStateNotifier : IDisposable
    {
        public const string STATE_STARTING = "starting";
        public const string STATE_RUNNING = "running"; 
        public const string STATE_STOPPING = "stopping"; 
        public const string STATE_STOPPED = "stopped"; 
        public const string STATE_EXITED = "exited";  

        // Events!
        public const string EVENT_STATECHANGE = "state-changed"; 
        public const string EVENT_KEEPALIVE = "keep-alive"; 

        private readonly LineOutput _output;
        private readonly Timer _heartbeat;

        /// <summary>
        /// Set by console or remote disconnects and cleared by console or remote connects. Lock,
        /// logon, logoff, remote-control and unlock leave it unchanged. It is sent with every
        /// record.
        /// </summary>
        private bool _disconnected;
        /// <summary>
        /// Written on every notification. Keep-alives and session events pass it back unchanged, so
        /// they do not change it.
        /// </summary>
        private string _lastState;
        
        public ContainerStateNotifier(LineOutput output)
        {
            _output = output;
            // First fires after five minutes, then every five minutes, on a thread-pool thread. It
            // can therefore run alongside other notifications.
            _heartbeat = new Timer(SendKeepAlive, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

            // Emitted before the session handler is attached, so "starting" is normally the first
            // record.
            _NotifyState(EVENT_STATECHANGE, ContainerStateNotifier.STATE_STARTING);
            // RDP event detection
            SystemEvents.SessionSwitch += (sender, e) => {
                LogManager.Current.Trace(LogManager.TraceLevel.INFO, "SessionSwitch event detected: {0}", e.Reason);
                // Session-switch reasons not listed below produce no record.
                if (e.Reason == SessionSwitchReason.ConsoleConnect) {
                    _disconnected = false;
                    _NotifyState("rdp-console-connect", _lastState);
                } else if (e.Reason == SessionSwitchReason.ConsoleDisconnect) {
                    _disconnected = true;
                    _NotifyState("rdp-console-disconnect", _lastState);
                } else if (e.Reason == SessionSwitchReason.RemoteConnect) {
                    _disconnected = false;
                    _NotifyState("rdp-connect", _lastState);
                } else if (e.Reason == SessionSwitchReason.RemoteDisconnect) {
                    _disconnected = true;
                    _NotifyState("rdp-disconnect", _lastState);
                } else if (e.Reason == SessionSwitchReason.SessionLock) {
                    _NotifyState("rdp-session-lock", _lastState);
                } else if (e.Reason == SessionSwitchReason.SessionLogon) {
                    _NotifyState("rdp-session-logon", _lastState);
                } else if (e.Reason == SessionSwitchReason.SessionLogoff) {
                    _NotifyState("rdp-session-logoff", _lastState);
                } else if (e.Reason == SessionSwitchReason.SessionRemoteControl) {
                    _NotifyState("rdp-session-remote-control", _lastState);
                } else if (e.Reason == SessionSwitchReason.SessionUnlock) {
                    _NotifyState("rdp-session-unlock", _lastState);
                }
            };
        }
        
        private void SendKeepAlive(object state)
        {
            // Repeats the current state unchanged, under the keep-alive event name.
            _NotifyState(EVENT_KEEPALIVE, _lastState);
        }
        
        public void NotifyRunning()
        {
            _NotifyState(EVENT_STATECHANGE, ContainerStateNotifier.STATE_RUNNING);
        }
        
        public void NotifyStopping()
        {
            _NotifyState(EVENT_STATECHANGE, ContainerStateNotifier.STATE_STOPPING);
        }

        public void NotifyStopped()
        {
            _NotifyState(EVENT_STATECHANGE, ContainerStateNotifier.STATE_STOPPED);
        }
        
        private void _NotifyState(string @event, string state)
        {
            // The state is stored before output is written, so it counts as the last state even if
            // Output throws.
            _lastState = state;
            var output = new RpcOutput {
                RemoteDisconnected = _disconnected,
                Event = @event,
                State = state
            };
            _output.Output(output);
        }
		
		public void Dispose()
		{
            // Emitted before the timer is disposed, which means keep-alives still running can
            // still send the previous state around this call.
            _NotifyState(EVENT_STATECHANGE, ContainerStateNotifier.STATE_EXITED);
            _heartbeat.Dispose();
		}
    }
}
