/*
 * Talks to a ksync server on the loopback address, at a port supplied by a factory. It sends
 * commands as single lines and passes each response to a caller's callback. Connecting is lazy:
 * Connected reuses the current client if it is connected, and otherwise tries a new connection.
 * TryStartProcess kills any process this instance launched and starts a new one. A named
 * system-wide auto-reset event, shared by processes running the same executable, makes only one of
 * them launch at a time. ShutdownChannel sets a permanent flag: later requests return false, and
 * StartChannel throws if it never ran before.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using Braretro.Common.Logging;
using static Braretro.Cmd.Ksync.SyncObject;
using System.Diagnostics;
using Braretro.Common.Shared.Communication;

namespace Braretro.Cmd.Ksync
{
    public class SyncClient : KSyncChannel
    {
        static readonly Encoding Encoding = Encoding.UTF8;
        static readonly string Localhost = IPAddress.Loopback.ToString();
        /// <summary>
        /// Turns each run of non-word characters into one dash so a path can be part of an event
        /// name. For example, "C:\a b.exe" becomes "C-a-b-exe".
        /// </summary>
        static readonly Regex WaitHandleNameInvalidChars = new Regex(@"\W+", RegexOptions.Compiled);

        /// <summary>
        /// A manual-reset event that is never reset, so once set it stays set. Shutdown cannot be
        /// undone.
        /// </summary>
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private readonly Func<int?> _portFactory;
        private KSyncProcess _procKSync = null;
        private int _runningWorkers = 0;
        /// <summary>
        /// Volatile so every thread sees the latest client. Connected copies it to a local before
        /// testing it, so a concurrent dispose cannot null it between the check and the use.
        /// </summary>
        private volatile TcpClient _client;
		
        public SyncClient(Func<int?> portFactory)
        {
            this._portFactory = portFactory;
        }

        public void StartChannel()
        {
            // A quick early exit. The CompareExchange below is what makes only one caller run the
            // first connect.
            if (_runningWorkers != 0) { return; }
            
            if (_shutdownEvent.WaitOne(0, false)) {
                throw new InvalidOperationException("This server cannot be restarted.");
            }
            
            // Atomically changes 0 to 1, so a second caller running at the same time skips. The
            // result of the first connect is ignored, because Connected tries again when needed.
            if (Interlocked.CompareExchange(ref _runningWorkers, 1, 0) == 0) {
                _TryConnect();
            }
        }
		
        public bool Connected {
            get {
                var client = _client;
                // && binds tighter than ||. When the client is missing or disconnected, a new
                // connection is attempted, and on success it replaces _client.
                return client != null && client.IsConnected || _TryConnect();
            }
        }

        public bool QueueAndWait(string sCommand, TcpClient.HandleResponseCallback funcCallback, int iTimeoutMs)
        {
            if (!Connected) {
                return false;
            }
            
            if (_shutdownEvent.WaitOne(0, false)) {
                return false;
            }

            return _HandleRequests(sCommand, funcCallback);
        }

        public void Cancel()
        {
        }

        public void ShutdownChannel()
        {
            _shutdownEvent.Set();
            _TryDisposeClient();
        }

        public bool TryStartProcess(KSyncLaunchArguments args)
        {
            // Only holds a process that this instance launched and then reached.
            if (_procKSync != null) {
                _procKSync.Kill();
                _procKSync = null;
            }

            var name = _GetHandleName();
            EventWaitHandle waitHandle;
            
            // If the named event can be neither opened nor created, the launch goes ahead without
            // cross-process coordination.
            if (!_TryGetWaitHandle(name, out waitHandle)) {
                return _TryStartProcess(args);
            }

            try {
                return _TryStartProcess(args, waitHandle);
            }
            finally {
                // Closes only this process's handle. The named event lives on while other
                // processes still hold it.
                waitHandle.Close();
            }
        }

        #region Helpers
        private bool _HandleRequests(string command, TcpClient.HandleResponseCallback funcCallback)
        {
            if (funcCallback == null) {
                throw new ArgumentNullException("funcCallback");
            }

            if (_shutdownEvent.WaitOne(0, false) || !_client.IsConnected) {
                return false;
            }

            // An exact "exit" with no newline is never sent and is reported as handled.
            if (_IsExitCommand(command)) {
                return true;
            }
            
            var handled = false;
            
            try {
                // Adds a line terminator. A command already ending in Environment.NewLine is sent
                // unchanged.
                if (!command.EndsWith(Environment.NewLine)) {
                    command += Environment.NewLine;
                }
                
                // handled becomes true once funcCallback returns false. It is read after Send
                // returns, so it reflects only the callbacks that ran before then.
                _client.Send(command, response => {
                    var rc = funcCallback(response);
                    if (!rc) {
                        handled = true;
                    }
                    return rc;
                }, false);

                return handled;
            }
            catch (Exception e) {
                // Any failure is logged and the client is disposed. The next Connected check then
                // sees null and reconnects.
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Exception while reading response from ksync: {0}\n{1}", e.Message, e.StackTrace);
                _TryDisposeClient();
            }

            return false;
        }

        private bool _IsExitCommand(string command)
        {
            return command == "exit";
        }

        private bool _TryConnect()
        {
            // A null port means no attempt is made and the result is false.
            var portNumber = _portFactory();

            if (portNumber != null) {
                try {
                    // A SocketException is logged at debug level and reported as false. Other
                    // exceptions propagate to the caller.
                    _client = new TcpClient(Localhost, portNumber.Value, Encoding);
                    LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Connected to ksync server {0} {1}", Localhost, portNumber.Value);
                    return true;
                }
                catch (System.Net.Sockets.SocketException e) {
                    LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Failed to connect to ksync server (port='{0}') (error code='{1}'): {2}\n{3}", portNumber.Value, e.SocketErrorCode, e.Message, e.StackTrace);
                }
            }

            return false;
        }

        private void _TryDisposeClient()
        {
            if (_client != null) {
                _client.Dispose();
                // Setting the field to null is what makes Connected try a fresh connection next
                // time.
                _client = null;
            }
        }

        private bool _TryStartProcess(KSyncLaunchArguments args, EventWaitHandle eventWaitHandle)
        {
            // Up to 20 waits of 2.5 s, about 50 s in total. Connected is checked before each wait,
            // so a server that another process started is reused.
            for (var i = 0; i < 20; i++)
            {
                if (Connected) { return true; }

                // A successful wait on the auto-reset event takes ownership and unsignals it for
                // everyone else.
                if (eventWaitHandle.WaitOne(2500, false))
                {
                    try
                    {
                        if (Connected) { return true; }
                        return _TryStartProcess(args);
                    }
                    finally
                    {
                        // Signals the event again even if the launch threw, so the next waiting
                        // process can proceed.
                        eventWaitHandle.Set();
                    }
                }
            }

            return false;
        }

        private bool _TryStartProcess(KSyncLaunchArguments args)
        {
            var proc = new KSyncProcess();
            // The caller's extra arguments come first, followed by "--server-mode 0 --max-idle
            // 60".
            proc.Start(
                args.ProcessPath,
                args.AddionalArguments.Concat(new[] { "--server-mode", "0", "--max-idle", "60" }),
                args
            );
            
            // 0.1s * 300 = 30s
            for (var i = 0; i < 300; i++)
            {
                if (Connected)
                {
                    _procKSync = proc;
                    return true;
                }
                Thread.Sleep(100);
            }

            // If no connection is made within the 30 s, the process is killed rather than kept.
            proc.Kill();
            return false;
        }

        private bool _TryGetWaitHandle(string name, out EventWaitHandle waitHandle)
        {
            try
            {
                try {
                    /*
                     * Try to open an existing system-wide event if one exists, else create a new one.
                     * There were cases where two separate CLI calls were being made simulatenously
                     * on the same repo and the one that ended up creating the event was being destroyed,
                     * trashing the wait handle in the process even though it was being used by the other
                     * process.
                     */
                    waitHandle = EventWaitHandle.OpenExisting(name);
                }
                catch (WaitHandleCannotBeOpenedException) {
                    // Created signalled, so the creating process can take it at once. After that,
                    // auto-reset lets only one waiter through at a time.
                    waitHandle = new EventWaitHandle(true, EventResetMode.AutoReset, name);
                }
                
                return true;
            }
            catch (Exception e)
            {
                // Any exception gives false and a null handle, which makes the caller launch
                // without coordination.
                LogManager.Current.Trace(LogManager.TraceLevel.WARN, "Failed to create system-wide synchronization event (name='{0}'): {1}\n{2}", name, e.Message, e.StackTrace);
                waitHandle = null;
                return false;
            }
        }

        private string _GetHandleName()
        {
            var curProc = Process.GetCurrentProcess();
            // Combines the full executable path with the process name, so only instances of the
            // same executable share one event.
            var curExeName = WaitHandleNameInvalidChars.Replace(curProc.MainModule.FileName, "-");
            var curProcName = WaitHandleNameInvalidChars.Replace(curProc.ProcessName, "-");
            return curExeName + "-" + curProcName;
        }
        #endregion
    }
}
