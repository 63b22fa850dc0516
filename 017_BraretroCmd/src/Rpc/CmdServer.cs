/*
 * Server end of a container's named-pipe JSON-RPC channel. CmdServer listens on a per-user,
 * per-container pipe and always keeps one spare pipe instance waiting. It serves each connected
 * client inside that instance's accept callback, attaching a JsonRpc bound to a single
 * CmdServerApi whose public methods are the callable RPC methods. That API answers status, SVM,
 * mapping and session queries and carries out stop, suspend and resume through the
 * VirtualAppManager entry for its session. Dispose stops accepting clients and ends open
 * connections, sharing one lock with the accept path so no instance is created after disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using StreamJsonRpc;
using Braretro.Cmd.Containers;
using Braretro.Common.Logging;
using PelvaZa;
using Google.Protobuf;

namespace Braretro.Cmd.Rpc
{
    internal class CmdServerApi
    {
        long _sessionId;
        VirtualAppManager _vam;
        ContainerSession _containerSession;

        /// <summary>
        /// Set by StopContainer and never cleared, so GetStatus reports Stopping from then on.
        /// </summary>
        public bool ShutdownRequested { get; private set; }

        public CmdServerApi(long sessionId, VirtualAppManager vam, ContainerSession containerSession)
        {
            ShutdownRequested = false;
            _sessionId = sessionId;
            _vam = vam;
            _containerSession = containerSession;
        }

        public ContainerSession GetContainerSession()
        {
            return _containerSession;
        }

        /// <summary>
        /// Stopping outranks Paused, which outranks Running: a paused container that has been told
        /// to stop reports Stopping.
        /// </summary>
        public RpcContainerStatus GetStatus()
        {
            RpcContainerStatus status = RpcContainerStatus.Running;
            if (ShutdownRequested)
                status = RpcContainerStatus.Stopping;
            else if (_vam.IsPaused())
                status = RpcContainerStatus.Paused;
            return status;
        }

        /// <summary>
        /// Collects the entry, dependency and start-files SVM paths into a set, so a path listed
        /// twice appears once; the list takes the HashSet's order, not the order in StartInfo.
        /// </summary>
        public List<string> GetSvms()
        {
            var app = _vam[_sessionId];
            HashSet<string> svmCache = new HashSet<string>();
            svmCache.Add(app.StartInfo.EntrySvm.Path);
            foreach (SvmRef svmRef in app.StartInfo.DependencySvmPaths)
            {
                svmCache.Add(svmRef.Path);
            }
            svmCache.Add(app.StartInfo.StartFilesSvm.Path);

            return svmCache.ToList();
        }

        /// <summary>
        /// The port and object maps the runtime last reported, as protobuf bytes (empty before the
        /// first report).
        /// </summary>
        public byte[] GetPortMappings()
        {
            var maps = _vam[_sessionId].PortMappings;
            return maps == null ? new byte[0] : maps.ToByteArray();
        }

        public byte[] GetObjectMappings()
        {
            var maps = _vam[_sessionId].ObjectMappings;
            return maps == null ? new byte[0] : maps.ToByteArray();
        }

        public int GetWinSessionId()
        {
            using (var p = Process.GetCurrentProcess())
                return p.SessionId;
        }

        public bool SimpleCommand(RpcMessage type)
        {
            var app = _vam[_sessionId];
            LogManager.Current.Trace(LogManager.TraceLevel.Debug, "RpcMessage command: {0}", type);
            switch (type)
            {
                // ShutdownRequested is set before any work, so a concurrent GetStatus already
                // answers Stopping; paused processes are resumed before Shutdown is called.
                case RpcMessage.StopContainer:
                    ShutdownRequested = true;
                    app.ResumeAll();
                    app.Shutdown();
                    // Each action case jumps to Noop, so it returns true once its work has run.
                    goto case RpcMessage.Noop;

                case RpcMessage.SuspendContainer:
                    app.PauseAll();
                    goto case RpcMessage.Noop;

                case RpcMessage.ResumeContainer:
                    app.ResumeAll();
                    goto case RpcMessage.Noop;

                // The only case that returns a queried state rather than a completion flag.
                case RpcMessage.GetPaused:
                    return _vam.IsPaused();

                case RpcMessage.BringWindowsToFront:
                    var showWindowHelper = new ShowWindowHelper(ShowWindowHelper.SW_RESTORE);
                    showWindowHelper.TryShow(app.GetCurrentProcessIds());
                    goto case RpcMessage.Noop;

                case RpcMessage.Noop:
                    return true;

                // Unknown message values are logged and answered with false.
                default:
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Unimplemented RpcMessage: {0}", type);
                    return false;
            }
        }
    }

    public class CmdServer : IDisposable
    {
        string _pipeName;
        CmdServerApi _rpcServerApi;
        NamedPipeServerStream _serverPipe;
        readonly List<JsonRpc> _connections = new List<JsonRpc>();
        bool _disposed;

        public CmdServer(string containerId, long sessionId, VirtualAppManager vam, ContainerSession _containerSession)
        {
            _rpcServerApi = new CmdServerApi(sessionId, vam, _containerSession);
            _pipeName = GetPipeName(containerId);
            LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Creating CmdServer pipe: {0} session {1}", _pipeName, sessionId);
            _CreatePipeInstance();
        }

        /// <summary>
        /// Example: user id u and container id c give "_xcontainer_mgr_u_c". If the 16-character
        /// prefix, user id, underscore and container id exceed 255 characters, the user id is
        /// dropped and the name becomes "_xcontainer_mgr_c".
        /// </summary>
        public static string GetPipeName(string containerId)
        {
            var curUser = Braretro.Common.Utility.Util.CurrentUserId;
            var ret = String.Format("_xcontainer_mgr_{0}_{1}", curUser, containerId);
            if (ret.Length > 255) // named pipe name max len
            {
                ret = String.Format("_xcontainer_mgr_{0}", containerId);
            }
            return ret;
        }

        void _CreatePipeInstance()
        {
            // Mono has neither access rules nor message mode: its pipe is a socket in the user's temp folder.
            bool windows = Braretro.Common.Utility.Util.IsWindows;
            // On Windows the ACL holds a single rule, full control for the current identity's
            // owner SID, so only that account is granted access.
            var pipeSecurity = windows ? new PipeSecurity() : null;
            if (windows)
                pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            // MaxAllowedServerInstances lets a new instance listen for the next client while
            // earlier instances are still serving theirs.
            _serverPipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                windows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,
                0,
                pipeSecurity);

            // The pipe is passed as state, so the callback ends the wait on, and later disposes,
            // the exact instance that connected.
            _serverPipe.BeginWaitForConnection(new AsyncCallback(_OnConnect), _serverPipe);
        }

        void _OnConnect(IAsyncResult result)
        {
            using (var pipe = (NamedPipeServerStream)result.AsyncState)
            {
                try
                {
                    pipe.EndWaitForConnection(result);

                    // Checking _disposed and creating the replacement under the lock Dispose also
                    // takes means no listening pipe is left after disposal; the replacement is
                    // created before this client is served, so others can connect meanwhile.
                    lock (_connections)
                    {
                        if (_disposed)
                            return;
                        _CreatePipeInstance();
                    }
                    // Blocks this callback thread until the connection completes; the using then
                    // disposes the pipe.
                    _HandleJsonRpc(pipe).Wait();
                }
                catch (ObjectDisposedException)
                {
                    // Reached when Dispose has closed the waiting pipe, which ends this accept
                    // chain.
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "CmdServer pipe disposed");
                    return;
                }
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "CmdServer exception: {0}", e.Message);
                }
            }
        }

        async Task _HandleJsonRpc(NamedPipeServerStream pipe)
        {
            // Registering in _connections lets Dispose end this connection; it is removed once
            // JsonRpc completes, whether the client closed it or Dispose did.
            using (var jsonRpc = JsonRpc.Attach(pipe, _rpcServerApi))
            {
                lock (_connections)
                    _connections.Add(jsonRpc);
                await jsonRpc.Completion;
                lock (_connections)
                    _connections.Remove(jsonRpc);
            }
        }

        /// <summary>
        /// Connections still open are ended too: under Mono the process does not end while a
        /// thread pool thread serves one.
        /// </summary>
        public void Dispose()
        {
            lock (_connections)
            {
                _disposed = true;
                if (_serverPipe != null)
                    _serverPipe.Dispose();
                // Iterates over a copy so the list can change while connections are being
                // disposed.
                foreach (var connection in _connections.ToArray())
                    connection.Dispose();
            }
        }
    }
}
