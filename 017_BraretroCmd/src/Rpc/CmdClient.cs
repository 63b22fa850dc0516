/*
 * Client side of two named-pipe JSON-RPC channels. ServiceClient talks to a per-user daemon whose
 * pipe name embeds the current user id; on construction it probes the daemon's version and, if
 * that fails, starts the service once and keeps probing. CmdClient talks to one container's
 * server, using CmdServer.GetPipeName so both ends derive the same name, and invokes server
 * methods by name. Every call opens a fresh pipe, attaches a JsonRpc, blocks for the one reply and
 * disposes both. The Try and Send methods turn failures into empty or false results, while the Get
 * methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Braretro.Cmd.Containers;
using Braretro.Common.Logging;
using StreamJsonRpc;
using Braretro.Common.Shared;

namespace Braretro.Cmd.Rpc
{
    public class ServiceClient
    {
        /// <summary>
        /// Filled with the current user id, so each user reaches their own daemon.
        /// </summary>
        public const string BRARETRO_DAEMON_PIPE_NAME = "Braretro.Daemon.RPC.{0}";
        /// <summary>
        /// Zero rather than an infinite wait, so Connect does not block until a server appears;
        /// when none is listening it throws.
        /// </summary>
        const int ConnectionTimeoutInMilis = 0;
        string _pipeName;
        /// <summary>
        /// Non-null only after StartService has filled it in Init; ShutdownIf does nothing while it
        /// is null.
        /// </summary>
        Process _serviceProc;

        public ServiceClient()
        {
            _pipeName = string.Format(BRARETRO_DAEMON_PIPE_NAME, Braretro.Common.Utility.Util.CurrentUserId);
            // Init runs synchronously until an await that does not complete at once, so failed
            // probes and their sleeps happen inside this constructor, while a probe that reaches
            // the RPC call may finish after the constructor has returned.
            Init();
        }

        public async void Init()
        {
            var success = false;
            var procStarted = false;
            int slept = 0;
            // Retries until one version call succeeds or 40 sleeps of 100 ms add up to 4000; time
            // spent inside the failing calls themselves is not counted.
            while (!success && slept < 4000)
            {
                try
                {
                    await GetVersion();
                    success = true;
                }
                catch (Exception e)
                {
                    // Only the first failure tries to start the service; if StartService reports
                    // false there is nothing to wait for, so the loop stops.
                    if (!procStarted)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Daemon RPC not available: {0}", e.Message);
                        if (!BraretroClient.StartService(out _serviceProc))
                        {
                            break;
                        }
                        procStarted = true;
                    }
                    Thread.Sleep(100);
                    slept += 100;
                }
            }
        }

        /// <summary>
        /// One round trip that both proves the daemon answers and logs its version; any connect or
        /// RPC failure is thrown to Init, which counts it as a miss.
        /// </summary>
        async Task<string> GetVersion()
        {
            using (var namedPipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    string version = await jsonRpc.InvokeAsync<string>("Version");
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Daemon RPC version {0}", version);
                    return version;
                }
            }
        }

        /// <summary>
        /// Sends the credential in its string form and blocks on the reply; a failed connection or
        /// call is logged and returns 0.
        /// </summary>
        public uint StartBraretroDrive(Credential creds)
        {
            try
            {
                using (var namedPipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    namedPipe.Connect(ConnectionTimeoutInMilis);
                    using (var jsonRpc = JsonRpc.Attach(namedPipe))
                    {
                        var result = jsonRpc.InvokeAsync<uint>("StartBraretroDrive", creds.ToString());
                        result.Wait();
                        return result.Result;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Daemon RPC not available: {0}", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Blocks until the daemon answers; a failed connection or call is logged and reported as
        /// false.
        /// </summary>
        public bool WaitForBraretroDrive()
        {
            try
            {
                using (var namedPipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    namedPipe.Connect(ConnectionTimeoutInMilis);
                    using (var jsonRpc = JsonRpc.Attach(namedPipe))
                    {
                        var result = jsonRpc.InvokeAsync<bool>("WaitForBraretroDrive");
                        result.Wait();
                        return result.Result;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Daemon RPC not available: {0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends Shutdown only when _serviceProc has been set; true once the call completes, false
        /// when skipped or when it fails.
        /// </summary>
        public bool ShutdownIf()
        {
            if (_serviceProc == null)
                return false;
            try
            {
                using (var namedPipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    namedPipe.Connect(ConnectionTimeoutInMilis);
                    using (var jsonRpc = JsonRpc.Attach(namedPipe))
                    {
                        var result = jsonRpc.InvokeAsync("Shutdown");
                        result.Wait();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Daemon RPC not available: {0}", e.Message);
            }
            return false;
        }
    }

    public class CmdClient
    {
        const int ConnectionTimeoutInMilis = 0;
        readonly string _containerId;
        readonly string _pipeName;

        public CmdClient(string containerId)
        {
            _containerId = containerId;
            // The server names its pipe with the same method, so both ends meet only when they see
            // the same user id and container id.
            _pipeName = CmdServer.GetPipeName(_containerId);
        }

        NamedPipeClientStream _GetClient()
        {
            return new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
        }

        public RpcContainerStatus GetContainerStatus()
        {
            using (var namedPipe = _GetClient())
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    // GetAwaiter().GetResult() blocks and rethrows the original exception rather
                    // than an AggregateException, so callers see the pipe or RPC error directly.
                    return jsonRpc.InvokeAsync<RpcContainerStatus>("GetStatus").GetAwaiter().GetResult();
                }
            }
        }

        public ContainerSession GetContainerSession()
        {
            using (var namedPipe = _GetClient())
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    return jsonRpc.InvokeAsync<ContainerSession>("GetContainerSession").GetAwaiter().GetResult();
                }
            }
        }

        public List<string> GetSvms()
        {
            using (var namedPipe = _GetClient())
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    return jsonRpc.InvokeAsync<List<string>>("GetSvms").GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Any failure, such as no server listening for this container, is logged at debug level
        /// and yields an empty list.
        /// </summary>
        public List<string> TryGetSvm()
        {
            try
            {
                return GetSvms();
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Couldn't connect to process while trying to get SVMs. Container: {0}. Exception {1}", _containerId, e);
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns the server's protobuf bytes unparsed; an empty array means the runtime has not
        /// reported mappings yet.
        /// </summary>
        public byte[] GetPortMappings()
        {
            using (var namedPipe = _GetClient())
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    return jsonRpc.InvokeAsync<byte[]>("GetPortMappings").GetAwaiter().GetResult();
                }
            }
        }

        public byte[] GetObjectMappings()
        {
            using (var namedPipe = _GetClient())
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    return jsonRpc.InvokeAsync<byte[]>("GetObjectMappings").GetAwaiter().GetResult();
                }
            }
        }

        public int GetWinSessionId()
        {
            using (var namedPipe = _GetClient())
            {
                namedPipe.Connect(ConnectionTimeoutInMilis);
                using (var jsonRpc = JsonRpc.Attach(namedPipe))
                {
                    return jsonRpc.InvokeAsync<Int32>("GetWinSessionId").GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// The server answers Noop with true, so this is true exactly when the pipe connects and
        /// the call completes.
        /// </summary>
        public bool IsRunning()
        {
            return SendSimpleCommand(RpcMessage.Noop);
        }

        public static bool IsRunning(string sandboxPath)
        {
            var client = new CmdClient(Paths.GetContainerIdFromSandboxPath(sandboxPath));
            return client.SendSimpleCommand(RpcMessage.Noop);
        }

        public bool SendResumeCommand()
        {
            return SendSimpleCommand(RpcMessage.ResumeContainer);
        }

        /// <summary>
        /// Every exception, including an unreachable server, becomes false, the same answer the
        /// server gives for a message it does not handle.
        /// </summary>
        public bool SendSimpleCommand(RpcMessage type)
        {
            try
            {
                using (var namedPipe = _GetClient())
                {
                    namedPipe.Connect(ConnectionTimeoutInMilis);
                    using (var jsonRpc = JsonRpc.Attach(namedPipe))
                    {
                        return jsonRpc.InvokeAsync<bool>("SimpleCommand", type).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SendStopCommand()
        {
            return SendSimpleCommand(RpcMessage.StopContainer);
        }

        public bool SendSuspendCommand()
        {
            return SendSimpleCommand(RpcMessage.SuspendContainer);
        }
    }
}
