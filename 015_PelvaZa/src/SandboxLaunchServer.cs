using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using Google.Protobuf;

namespace PelvaZa
{
    /// <summary>
    /// Serves the launches that other processes ask of the session running in a sandbox
    /// (Utils.LaunchInSandbox): one delimited LaunchInSandboxCommand in, one LaunchInSandboxResult
    /// out, which holds no pid when the launch failed.
    /// </summary>
    class SandboxLaunchServer : IDisposable
    {
        readonly VirtualAppSession _session;
        readonly NamedPipeServerStream _pipe;

        public SandboxLaunchServer(string sPipeName, VirtualAppSession session)
        {
            _session = session;
            _pipe = new NamedPipeServerStream(sPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _pipe.BeginWaitForConnection(_OnConnect, null);
        }

        static string _String(bool fHas, ByteString value)
        {
            return fHas ? value.ToStringUtf8() : null;
        }

        void _OnConnect(IAsyncResult result)
        {
            try
            {
                _pipe.EndWaitForConnection(result);
                var command = LaunchInSandboxCommand.Parser.ParseDelimitedFrom(_pipe);
                var reply = new LaunchInSandboxResult();
                try
                {
                    // The process is left to the session, which tracks it until it ends.
                    var process = _session.Launch(_String(command.HasFileW, command.FileW), _String(command.HasVerbW, command.VerbW),
                        _String(command.HasParametersW, command.ParametersW), _String(command.HasDirectoryW, command.DirectoryW),
                        null, null, command.MergeFilesW.Select(f => f.ToStringUtf8()));
                    reply.Pid = (uint)process.Id;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("Launch in sandbox failed: {0}", e));
                }
                reply.WriteDelimitedTo(_pipe);
                _pipe.Flush();
                // The client closes its end once it has read the reply.
                _pipe.ReadByte();
                _pipe.Disconnect();
                _pipe.BeginWaitForConnection(_OnConnect, null);
            }
            catch (ObjectDisposedException)
            {
                Trace.WriteLine("SandboxLaunchServer pipe disposed");
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Exception while serving a launch in sandbox: {0}", e));
            }
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
