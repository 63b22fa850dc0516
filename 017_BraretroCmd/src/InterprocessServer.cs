using System;
using System.Collections.Generic;

using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using PelvaZa;
using Braretro.Common.Logging;

namespace Braretro.Cmd
{
    /// <summary>
    /// This class and associated protocol and code is used by other VMs to communicate
    /// with this VM via a named pipe.
    /// 
    /// Clients will connect, decode their message, then UI Guest will take appropriate action
    /// </summary>
    public class InterprocessServer : IDisposable
    {
        private String _containerId;
        private Int64 _sessionId;
        private string _pipeName;
        /// <summary>
        /// Only the current instance is kept; each accepted connection replaces it with a fresh
        /// pipe, so Dispose closes just the one still waiting.
        /// </summary>
        private NamedPipeServerStream _serverPipe;

        private VirtualAppManager _vam;

        /// <summary>
        /// True if a shutdown request was received from a client VM
        /// </summary>
        public bool ShutdownRequested { get; private set; }
        
        /// <summary>
        /// Build the instance
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="sessionId"></param>
        /// <param name="vam"></param>
        public InterprocessServer(string containerId, Int64 sessionId, VirtualAppManager vam)
        {
            ShutdownRequested = false;
            _containerId = containerId;
            _sessionId = sessionId;
            // The pipe name is derived only from the container id, so a client can reach this
            // server knowing just the id.
            _pipeName = GetPipeName(_containerId);

            _vam = vam;

            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Creating ipc pipe: {0} session {1}", _pipeName, _sessionId);

            // The first pipe is created in the constructor, so the server is listening as soon as
            // it is built.
            _CreatePipeInstance();
        }

        public static string GetPipeName(string containerId)
        {
            return String.Format("_xcontainer_mgr_{0}", containerId);
        }

        /// <summary>
        /// Create a pipe. These are single use and we have to keep creating them
        /// </summary>
        private void _CreatePipeInstance()
        {
            // Setup pipe to allow access to current user only
            PipeSecurity pipeSecurity = new PipeSecurity();
            // Only the current user's owner SID is granted access; no other rule is added, so
            // other accounts cannot open the pipe.
            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Message mode with -1 (maximum) instances lets a new pipe instance with the same name
            // be created while the previous one is still serving a client.
            _serverPipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
            _serverPipe.BeginWaitForConnection(_OnConnect, _serverPipe);
        }

        private void _OnConnect(IAsyncResult result)
        {
            // The pipe comes from AsyncState rather than _serverPipe because _serverPipe is
            // replaced by the next instance before this one is used.
            using (NamedPipeServerStream pipe = (NamedPipeServerStream)result.AsyncState)
            {
                try
                {
                    pipe.EndWaitForConnection(result);

                    //note: This is a hack to get around the current versions of .NET being strict about only have 1 outstanding connection at a a tiem
                    //      The _Create call has to be locally on OnConnect otherwise the velocity connection will be grabbed by another client.
                    //      Our fix is because our usage pattern doesn't need to accept multiple connections at one time
                    _CreatePipeInstance();

                    byte[] outgoingBuffer = new byte[255];
                    // A request is a single message of at most 255 bytes; only the leading Int32
                    // message type is ever decoded.
                    int bytesRead = pipe.Read(outgoingBuffer, 0, 255);

                    // Zero bytes means the client closed without sending anything, so no reply is
                    // written.
                    if (bytesRead == 0)
                    {
                        return;
                    }

                    // The reader covers the whole 255-byte buffer, not just bytesRead; the bytes
                    // after a short message are zero and are never read.
                    using (BinaryReader reader = new BinaryReader(new MemoryStream(outgoingBuffer, 0, 255), System.Text.Encoding.Unicode))
                    {
                        IpcMessageType message = (IpcMessageType)reader.ReadInt32();

                        // The session is looked up for every message, including those that do not
                        // use it.
                        VirtualAppSession session = _vam[_sessionId];

                        switch (message)
                        {
                            case IpcMessageType.StopContainer:
                                // This is set before the session is shut down, so a concurrent
                                // GetStatus reports Stopping rather than Running.
                                ShutdownRequested = true;

                                // if we're shutting down, resume any children suspended by attach so that we can actually stop them.
                                session.ResumeAll();
                                // Shutdown runs only after ResumeAll, because suspended children
                                // could not be stopped otherwise.
                                session.Shutdown();

                                break;

                            case IpcMessageType.SuspendContainer:
                                session.PauseAll();
                                break;

                            case IpcMessageType.ResumeContainer:
                                session.ResumeAll();
                                break;

                            case IpcMessageType.CheckPaused:
                                _CheckRunning(pipe);
                                break;

                            case IpcMessageType.GetStatus:
                                _CheckStatus(pipe);
                                break;

                            case IpcMessageType.GetSvms:
                                // Paths are sent as plain Unicode characters, each ending
                                // in '\n', with the entry SVM always first.
                                using (var writer = new BinaryWriter(pipe, System.Text.Encoding.Unicode))
                                {
                                    // The set removes duplicates: a dependency that equals the
                                    // entry SVM or an earlier dependency is written only once.
                                    var svms = new HashSet<string>();
                                    writer.Write((session.StartInfo.EntrySvm.Path + '\n').ToCharArray());
                                    svms.Add(session.StartInfo.EntrySvm.Path);
                                    foreach (var dep in session.StartInfo.DependencySvmPaths)
                                    {
                                        if (!svms.Contains(dep.Path))
                                        {
                                            writer.Write((dep.Path + '\n').ToCharArray());
                                            svms.Add(dep.Path);
                                        }
                                    }
                                    // Always include disk svm, so that we can use xcontainer -R after starting cloned container to revert to the original image
                                    if (!svms.Contains(session.StartInfo.StartFilesSvm.Path))
                                    {
                                        writer.Write((session.StartInfo.StartFilesSvm.Path + '\n').ToCharArray());
                                    }
                                }
                                break;

                            case IpcMessageType.GetWinSessionId:
                                // This writer uses the default UTF-8 encoding, but only a 4-byte
                                // Int32 is written, so the encoding has no effect.
                                using (var writer = new BinaryWriter(pipe))
                                {
                                    var windowsSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                                    writer.Write(windowsSessionId);
                                }
                                break;
                            
                            default:
                                break;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "InterprocessCommunication Pipe disposed");
                }
                catch (Exception e)
                {
                    // Any other failure is logged and dropped, so one bad request never stops the
                    // server; the next instance is already listening.
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Pipe not connected because: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// This answers CheckPaused with a single bool: true when paused.
        /// </summary>
        private void _CheckRunning(PipeStream pipe)
        {
            bool isPaused = _vam.IsPaused();

            using (BinaryWriter writer = new BinaryWriter(pipe))
            {
                // Disposing the writer also disposes the pipe; the outer using then disposes it
                // again, which is harmless.
                writer.Write(isPaused);
            }
        }

        /// <summary>
        /// Checks the global status of the container and writes it to the pipe
        /// The caller should interpret by using the ipc string constants
        /// </summary>
        /// <param name="pipe"></param>
        private void _CheckStatus(PipeStream pipe)
        {
            // Stopping takes precedence over Paused, so a paused container that has received a
            // stop reports Stopping.
            IpcContainerStatus status = IpcContainerStatus.Running;

            if (ShutdownRequested)
            {
                status = IpcContainerStatus.Stopping;
            }
            else if (_vam.IsPaused())
            {
                status = IpcContainerStatus.Paused;
            }

            using (BinaryWriter writer = new BinaryWriter(pipe))
            {
                // The status goes out as a raw Int32 holding the enum value.
                writer.Write((int)status);
            }
        }

        void IDisposable.Dispose()
        {
            _serverPipe.Dispose();
        }
    }
}
