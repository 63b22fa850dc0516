/*
 * Talks to the server pipe named after a container. Each call opens a new named-pipe connection,
 * writes one Int32 message type and, for queries, reads a typed reply before the connection
 * closes. The zero connect timeout makes a missing server fail at once. The command senders and
 * the instance IsRunning turn any failure into false, while the query methods let exceptions
 * escape. WaitForShutdown relies on those exceptions to notice that the server has gone.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.IO;
using System.Text;
using System.Threading;
using Braretro.Common.Logging;
using static Braretro.Common.Logging.LogManager;

namespace Braretro.Cmd
{
    public class InterprocessClient
    {
        /// <summary>
        /// Zero makes Connect try once without waiting; GetContainerStatus(int) is the only call
        /// that can pass a different timeout.
        /// </summary>
        private const int ConnectionTimeoutInMilis = 0;
        private readonly string _containerId;
        private readonly string _pipeName;

        public InterprocessClient(string containerId)
        {
            _containerId = containerId;
            // The pipe name comes from the same helper the server uses, so both ends agree for a
            // given container id.
            _pipeName = InterprocessServer.GetPipeName(_containerId);
        }

        public bool SendSuspendCommand()
        {
            return _SendSimpleCommand(IpcMessageType.SuspendContainer);
        }

        public bool SendStopCommand()
        {
            return _SendSimpleCommand(IpcMessageType.StopContainer);
        }

        public bool SendResumeCommand()
        {
            return _SendSimpleCommand(IpcMessageType.ResumeContainer);
        }

        /// <summary>
        /// Fire-and-forget: true means the Int32 was written, not that the server acted on it. Any
        /// exception, including a failed connect, gives false.
        /// </summary>
        private bool _SendSimpleCommand(IpcMessageType type)
        {
            try
            {
                using (var stream = new NamedPipeClientStream(_pipeName))
                {
                    stream.Connect(ConnectionTimeoutInMilis);
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write((Int32)type);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The reply is read while the writer is still open; a missing server or a closed pipe
        /// throws to the caller.
        /// </summary>
        public bool IsPaused()
        {
            using (var stream = new NamedPipeClientStream(_pipeName))
            {
                stream.Connect(ConnectionTimeoutInMilis);
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((Int32)IpcMessageType.CheckPaused);
                    var reader = new BinaryReader(stream);
                    return reader.ReadBoolean();
                }
            }
        }

        /// <summary>
        /// Noop only proves that a server accepted the connection; any failure means not running.
        /// </summary>
        public bool IsRunning()
        {
            using (var stream = new NamedPipeClientStream(_pipeName))
            {
                try
                {
                    stream.Connect(ConnectionTimeoutInMilis);
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write((Int32)IpcMessageType.Noop);
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The container id is the last path segment, so C:\sandboxes\abc gives abc; with no
        /// backslash, LastIndexOf returns -1 and the whole string is used.
        /// </summary>
        public static bool IsRunning(string sandboxPath)
        {
            string containerId = sandboxPath.Substring(sandboxPath.LastIndexOf("\\") + 1);
            var client = new InterprocessClient(containerId);
            return client.IsRunning();
        }

        /// <summary>
        /// Zero timeout, so this throws at once when the server is not listening.
        /// </summary>
        public IpcContainerStatus GetContainerStatus()
        {
            return GetContainerStatus(0);
        }

        public IpcContainerStatus GetContainerStatus(int timeout)
        {
            using (var stream = new NamedPipeClientStream(_pipeName))
            {
                stream.Connect(timeout);
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((Int32)IpcMessageType.GetStatus);
                    var reader = new BinaryReader(stream);
                    return (IpcContainerStatus)reader.ReadInt32();
                }
            }

        }

        /// <summary>
        /// Blocks until a status query fails, polling every 2 s, or every 500 ms while the
        /// container reports Stopping. There is no time limit: any exception, such as a refused
        /// connection once the server exits, ends the loop.
        /// </summary>
        public void WaitForShutdown()
        {
            var running = true;
            while (running)
            {
                try
                {
                    var status = GetContainerStatus();
                    if(status != IpcContainerStatus.Stopping) Thread.Sleep(2 * 1000);
                    else                                 Thread.Sleep(500);
                }
                catch
                {
                    running = false;
                }
            }
        }

        public List<string> GetSvms()
        {
            var svms = new List<string>();
            using (var stream = new NamedPipeClientStream(_pipeName))
            {
                stream.Connect(ConnectionTimeoutInMilis);
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((Int32)IpcMessageType.GetSvms);
                    // The reply is UTF-16 text with one name per line, read until the server
                    // closes the pipe; an immediate close gives an empty list.
                    var reader = new StreamReader(stream, Encoding.Unicode);
                    var svm = reader.ReadLine();
                    while (svm != null)
                    {
                        svms.Add(svm);
                        svm = reader.ReadLine();
                    }
                }
            }
            return svms;
        }

        /// <summary>
        /// Returns an empty list on any failure and logs it at verbose level.
        /// </summary>
        public List<string> TryGetSvm()
        {
            try
            {
                return GetSvms();
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(TraceLevel.Verbose, "Couldn't connect to process while trying to get SVMs. Container: {0}. Exception {1}",
                    _containerId, ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// The reply is a single Int32 read over the same connection.
        /// </summary>
        public int GetWinSessionId()
        {
            using (var stream = new NamedPipeClientStream(_pipeName))
            {
                stream.Connect(ConnectionTimeoutInMilis);
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((Int32)IpcMessageType.GetWinSessionId);
                    var reader = new BinaryReader(stream);
                    return reader.ReadInt32();
                }
            }
        }
    }
}
