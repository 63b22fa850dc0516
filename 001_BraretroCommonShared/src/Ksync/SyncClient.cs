/*
 * Runs a ksync channel as a TCP client: ksync is launched in server mode, and this class connects
 * to it on the loopback address at whatever port the port factory returns. Each command goes out
 * as one line over the single shared connection. Every response line is handed to the caller's
 * callback until the callback returns false. Reading Connected also tries to reconnect, and the
 * launch helpers poll it to learn when a new process is listening. A named system-wide event makes
 * processes of the same executable take turns launching ksync, so a later one can connect to a
 * process an earlier one started.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Braretro.Common.Shared.Communication;
using Braretro.Common.Logging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using SyncObject;
using System.Net;
using System.Diagnostics;
using TcpClient = Braretro.Common.Shared.Communication.TcpClient;

namespace Braretro.Common.Shared.Ksync
{
    public class SyncClient : KSyncChannel
    {
        private static readonly Encoding Encoding = Encoding.UTF8;
        private static readonly string Localhost = IPAddress.Loopback.ToString();

        /// <summary>
        /// Called on every connection attempt; a null result makes the attempt fail without opening
        /// a socket.
        /// </summary>
        private readonly Func<int?> _portFactory;
        /// <summary>
        /// Moved from 0 to 1 by compare-exchange, so concurrent StartChannel calls make a single
        /// initial connection attempt; nothing here resets it.
        /// </summary>
        private int _runningWorkers;
        private volatile TcpClient _client;
        private KSyncProcess _procKSync;
        /// <summary>
        /// Once ShutdownChannel sets it, it is never reset, so the channel refuses restarts and new
        /// commands.
        /// </summary>
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

        public SyncClient(Func<int?> portFactory)
        {
            _portFactory = portFactory;
        }

        public void StartChannel()
        {
            if (_runningWorkers != 0)
                return;
            if (_shutdownEvent.WaitOne(0, false))
                throw new InvalidOperationException("This server cannot be restarted.");
            if (Interlocked.CompareExchange(ref _runningWorkers, 1, 0) == 0)
                _TryConnect();
        }

        public bool Connected
        {
            get
            {
                // Read once into a local so the null check and IsConnected see the same instance.
                var client = _client;
                var bIsConnected = client != null && client.IsConnected;
                // A missing or dead connection triggers a fresh connect, so reading this property
                // can replace _client.
                return bIsConnected || _TryConnect();
            }
        }

        public bool QueueAndWait(string sCommand, TcpClient.HandleResponseCallback funcCallback, int iTimeoutMs)
        {
            if (!Connected) 
                return false;
            if (_shutdownEvent.WaitOne(0, false))
                return false;
            return _HandleRequests(sCommand, funcCallback);
        }

        public void Cancel() { }
        public void ShutdownChannel()
        {
            _shutdownEvent.Set();
            _TryDisposeClient();
        }

        public bool TryStartProcess(KSyncLaunchArguments args)
        {
            if (_procKSync != null)
            {
                // Any process started by an earlier call is killed before a new launch.
                _procKSync.Kill();
                _procKSync = null;
            }

            var waitHandleName = _GetHandleName();
            // If the shared event cannot be opened or created, the process is started without
            // coordinating with other processes.
            if (_TryGetWaitHandle(waitHandleName, out var eventWaitHandle))
            {
                try
                {
                    return _TryStartProcess(args, eventWaitHandle);
                }
                finally
                {
                    eventWaitHandle.Close();
                }
            }

            return _TryStartProcess(args);
        }

        private bool _HandleRequests(string command, TcpClient.HandleResponseCallback funcCallback)
        {
            if (funcCallback == null)
                throw new ArgumentNullException("funcCallback");

            if (_shutdownEvent.WaitOne(0, false) || !_client.IsConnected)
                return false;

            // The exit command counts as handled without being sent.
            if (_IsExitCommand(command))
                return true;

            var handled = false;
            try
            {
                if (!command.EndsWith(Environment.NewLine))
                    command = command + Environment.NewLine;

                _client.Send(command, response =>
                {
                    var continueReading = funcCallback(response);
                    // Handled becomes true only once the callback stops reading; if Send returns
                    // before that, the call reports false.
                    if (!continueReading)
                        handled = true;

                    return continueReading;
                }, false);
                return handled;
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while reading response from ksync: {0}\n{1}", ex.Message, ex.StackTrace);
                // A failed exchange drops the connection, so the next Connected check reconnects.
                _TryDisposeClient();
                return false;
            }
        }

        private bool _IsExitCommand(string command)
        {
            return command == "exit";
        }

        private bool _TryConnect()
        {
            var portNumber = _portFactory();
            if (portNumber != null)
            {
                try
                {
                    _client = new TcpClient(Localhost, portNumber.Value, Encoding);

                    LogManager.Current.Trace(LogManager.TraceLevel.Message, "Connected to ksync server {0} {1}", Localhost, portNumber.Value);
                    return true;
                }
                catch (SocketException e)
                {
                    // Socket errors are logged and reported as false; other exception types
                    // propagate to the caller.
                    LogManager.Current.Trace(LogManager.TraceLevel.Message, "Failed to connect to ksync server (port='{0}') (error code='{1}'): {2}\n{3}", portNumber.Value, e.SocketErrorCode, e.Message, e.StackTrace);
                }
            }

            return false;
        }

        private void _TryDisposeClient()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }
        #region process and ipc helpers
        private bool _TryStartProcess(KSyncLaunchArguments args, EventWaitHandle eventWaitHandle)
        {
            // Twenty waits of 2500 ms give up to about 50 s for another process to finish its
            // turn.
            const int RetryCount = 20;
            const int Timeout = 2500;
            for (var ii = 0; ii < RetryCount; ++ii)
            {
                if (Connected)
                    return true;
                // The event is auto-reset and created signaled, so one waiter passes at a time. It
                // checks Connected again because the previous holder may already have started
                // ksync.
                if (eventWaitHandle.WaitOne(Timeout, false))
                {
                    try
                    {
                        return Connected || _TryStartProcess(args);
                    }
                    finally
                    {
                        // Signaling on the way out hands the turn to the next waiter, whether the
                        // launch succeeded, failed or threw.
                        eventWaitHandle.Set();
                    }
                }
            }

            return false;
        }

        private bool _TryStartProcess(KSyncLaunchArguments args)
        {
            var proc = new KSyncProcess();
            proc.Start(args.ProcessPath,
                       args.AddionalArguments.Concat(new[] { "--server-mode", "0", "--max-idle", "60" }),
                       args);

            // Polls Connected every 100 ms, up to 300 times (about 30 s), asking the port factory
            // again each time, until the new process accepts a connection.
            for (var ii = 0; ii < 300; ++ii)
            {
                if (Connected)
                {
                    _procKSync = proc;
                    return true;
                }
                Thread.Sleep(100);
            }

            // A process that never became reachable is killed rather than kept.
            proc.Kill();
            return false;
        }

        private bool _TryGetWaitHandle(string name, out EventWaitHandle waitHandle)
        {
            try
            {
                try
                {
                    waitHandle = EventWaitHandle.OpenExisting(name);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // Created signaled, so the first process to wait gets its turn at once.
                    waitHandle = new EventWaitHandle(true, EventResetMode.AutoReset, name);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure yields false and a null handle, which sends TryStartProcess down the
                // uncoordinated path.
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to create system-wide synchronization event (name='{0}'): {1}\n{2}", name, ex.Message, ex.StackTrace);
                waitHandle = null;
                return false;
            }
        }

        private static readonly Regex WaitHandleNameInvalidChars = new Regex(@"\W+", RegexOptions.Compiled);
        private string _GetHandleName()
        {
            var process = Process.GetCurrentProcess();
            // Each run of non-word characters becomes one dash. For example, path C:\App\x.exe and
            // process name x give C-App-x-exe-x, so processes of the same executable build the
            // same name.
            var path = WaitHandleNameInvalidChars.Replace(process.MainModule.FileName, "-");
            var name = WaitHandleNameInvalidChars.Replace(process.ProcessName, "-");
            return path + "-" + name;
        }
        #endregion
    }
}
