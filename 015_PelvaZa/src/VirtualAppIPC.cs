/*
 * Receives binary messages from client processes over an inbound named pipe and forwards them to
 * the matching session of the manager. One server instance always waits for a client. Each
 * accepted connection first starts a new waiting instance, then hands its pipe to a PipeConnection
 * that reads asynchronously. Messages are an Int32 type followed by a type-specific payload. A
 * connect message binds the connection to a session and process id, and later messages are
 * reported to that session. When the client closes or a read or parse fails, the process end is
 * reported and the pipe is disconnected, unless the manager is shutting down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace PelvaZa
{
    class VirtualAppIPC
        : IDisposable
    {
        string _sPipeName;
        VirtualAppManager _vam;
        readonly List<NamedPipeServerStream> _pipes = new List<NamedPipeServerStream>();

        public VirtualAppIPC(string sPipeName, VirtualAppManager vam)
        {
            _sPipeName = sPipeName;
            _vam = vam;
            _CreatePipeInstance();
        }

        private void _CreatePipeInstance()
        {
            // -1 allows the maximum number of server instances, so any number of clients can be
            // connected at once; only an input buffer is requested because the pipe is read-only.
            var pipe = new NamedPipeServerStream(_sPipeName, PipeDirection.In, -1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, PipeConnection.MaxBufferSize /* input bufer */, 0 /* output bufer */);

            pipe.BeginWaitForConnection(_OnConnect, pipe);
            _pipes.Add(pipe);
        }

        private void _OnConnect(IAsyncResult result)
        {
            try
            {
                var pipe = (NamedPipeServerStream)result.AsyncState;
                // After Dispose this throws ObjectDisposedException, which is caught below.
                pipe.EndWaitForConnection(result);

                // During shutdown no new instance is started and the client is not read, so
                // listening stops.
                if (_vam.IsShutdown)
                    return;

                // A new waiting instance is started before this client is serviced, so another
                // client can connect meanwhile.
                _CreatePipeInstance();

                var connection = new PipeConnection(_vam, pipe);
                connection.ReadMessageAsync();
            }
            catch (ObjectDisposedException)
            {
                Trace.WriteLine("VirtualAppIPC Pipe disposed");
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Exception while connecting pipe: {0}", e));
            }
        }

        public void Dispose()
        {
            foreach (var pipe in _pipes)
                pipe.Dispose();
        }

        /// <summary>
        /// Values 3 to 5 have no case in the reader, so receiving one ends the connection.
        /// </summary>
        enum MessageType
        {
            ThreadCreated = 1,
            StatChunk = 2,
            ConnectEx = 6,
            MonitoringEvent = 7,
            RuntimePortMappings = 8,
            RuntimeObjectMappings = 9,
            NewAdditionalMergeFolders = 10,
            // must match MessagePipe.cpp
        }

        class PipeConnection
        {
            [Flags]
            enum StatFlags
            {
                Blocked = 1
                // must match MessagePipe.cpp
            }

            /// <summary>
            /// Size of both the pipe's input buffer and the receive buffer, so a single message
            /// must fit in it.
            /// </summary>
            public const int MaxBufferSize = 65536;

            VirtualAppManager _vmMgr;
            NamedPipeServerStream _stmPipe;
            VirtualAppSession _session;
            uint _pseudoPid;
            uint _pid;

            // receive
            byte[] _abBuffer;
            /// <summary>
            /// _cbBuffer is the count of valid bytes in _abBuffer; _bufferPosition is how many
            /// unparsed bytes from the last read sit at its start.
            /// </summary>
            int _cbBuffer;
            int _bufferPosition;

            const bool _vmSendsExcessData = true;

            public PipeConnection(VirtualAppManager vmMgr, NamedPipeServerStream stmPipe)
            {
                _pid = 0;
                _pseudoPid = 0;
                _vmMgr = vmMgr;
                _stmPipe = stmPipe;
                _abBuffer = new byte[MaxBufferSize];
            }

            public void ReadMessageAsync()
            { 
                // Reads into the space after the carried-over bytes, so a partial message is
                // completed in place.
                _stmPipe.BeginRead(_abBuffer, _bufferPosition, _abBuffer.Length-_bufferPosition, _OnReadMessageBytes, null);
            }

            void _OnReadMessageBytes(IAsyncResult result)
            {
                try
                {
                    int cbRead = _stmPipe.EndRead(result);
                    if (cbRead != 0)
                    {
                        // For example, 14 carried bytes plus 100 read gives 114 bytes to parse.
                        _cbBuffer = _bufferPosition + cbRead;
                        _ReadMessages();
                        // Only a successful parse issues the next read; after an end or an
                        // exception, reading stops.
                        ReadMessageAsync();
                    }
                    else
                    {
                        _OnConnectionEnded();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("Exception caught in _OnReadMessageBytes, pid={0}: {1}", _pid, e));
                    // Any failure, including a malformed message or an unknown session, ends the
                    // connection the same way as a close.
                    _OnConnectionEnded();
                }
            }

            void _OnConnectionEnded()
            {
                // _pid is zeroed so the end is reported only once; a connection whose pid stayed 0
                // never reports a start or an end.
                if (_pid != 0)
                {
                    _session.OnProcessEnded(_pid, _pseudoPid);
                    _pid = 0;
                }

                if (!_vmMgr.IsShutdown)
                {
                    _stmPipe.Disconnect();
                }
            }

            void _ReadMessages()
            {
                int cbRead;
                // Encoding.Unicode makes ReadChars take two bytes per char, matching the cch * 2
                // length checks of the readers.
                using (var reader = new BinaryReader(new MemoryStream(_abBuffer, 0, _cbBuffer), Encoding.Unicode))
                {
                    cbRead = _ReadMessagesLoop(reader);
                }

                // eat old messages up to the last message found in the buffer (it's partial)
                if (cbRead == 0 && _cbBuffer == _abBuffer.Length)
                    throw new Exception("Buffer is too short");
                // The bytes after the last complete message move to the front: with 114 valid and
                // 96 consumed, 14 bytes move and the next read appends after them. If nothing was
                // consumed and the buffer was full, the check above throws and ends the
                // connection.
                Array.Copy(_abBuffer, cbRead, _abBuffer, 0, _cbBuffer - cbRead);
                _bufferPosition = _cbBuffer - cbRead;
            }

            /// <summary>
            /// Returns the offset where the first incomplete message starts. Each reader returns
            /// false when its bytes have not all arrived, possibly after consuming some. Because
            /// the start was recorded before the type was read, the whole message, type included,
            /// is parsed again once more data comes.
            /// </summary>
            private int _ReadMessagesLoop(BinaryReader reader)
            {
                int cbReadSoFar;

                while (true)
                {
                    cbReadSoFar = (int)reader.BaseStream.Position;
                    // Fewer than 4 bytes cannot even hold the type.
                    if (4 > reader.BaseStream.Length - reader.BaseStream.Position)
                        break;

                    var type = (MessageType)reader.ReadInt32();
                    bool fSucceed;
                    switch (type)
                    {
                        case MessageType.ThreadCreated: fSucceed = _ReadThreadCreatedMessage(reader); break;
                        case MessageType.StatChunk: fSucceed = _ReadStatChunkMessage(reader); break;
                        case MessageType.ConnectEx: fSucceed = _ReadConnectPipeMessageEx(reader); break;
                        case MessageType.MonitoringEvent: fSucceed = _ReadMonitoringEventMessage(reader); break;
                        case MessageType.RuntimePortMappings: fSucceed = _ReadRuntimePortMappingsMessage(reader); break;
                        case MessageType.RuntimeObjectMappings: fSucceed = _ReadRuntimeObjectMappingsMessage(reader); break;
                        case MessageType.NewAdditionalMergeFolders: fSucceed = _ReadNewAdditionalMergeFoldersMessage(reader); break;
                        // An unknown type throws, which ends the connection.
                        default: throw new Exception(String.Format("Unexpected message type {0}", (int)type));
                    }

                    if (!fSucceed)
                        break;
                }
                return cbReadSoFar;
            }

            private void _OnConnectionInfo(long idSession, uint pid, uint pseudoPid, string sProcessName, string sStartupFilePath)
            {
                // An id for which the manager returns no session throws ObjectDisposedException,
                // ending the connection.
                _session = _vmMgr.GetSession(idSession);
                if (_session == null)
                    throw new ObjectDisposedException("The session has already been disposed.");
                _pid = pid;
                _pseudoPid = pseudoPid;
                if (pid != 0) // 0 means "not yet actually starting the process"
                    _session.OnProcessStarted(pid, pseudoPid, sProcessName, sStartupFilePath);
            }

            /// <summary>
            /// Reads a fixed-size record of 612 bytes counted from the type field: a 24-byte header
            /// (session id, pid, pseudo pid, two char counts), then the two UTF-16 strings, then
            /// padding that is skipped. With 10 and 20 chars the strings end 88 bytes in, so 524
            /// bytes are skipped.
            /// </summary>
            private bool _ReadConnectPipeMessageEx(BinaryReader reader)
            {
                // The caller has read the type field already.
                var posBegin = reader.BaseStream.Position - sizeof(int);
                if (24 > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;

                var idSession = reader.ReadInt64();
                var pid = reader.ReadUInt32();
                var pseudoPid = reader.ReadUInt32();
                int cchProcessName = reader.ReadInt32();
                int cchStartupFilePath = reader.ReadInt32();
                if (cchProcessName * 2 + cchStartupFilePath * 2 > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;

                var sProcessName = new string(reader.ReadChars(cchProcessName));
                var sStartupFilePath = new string(reader.ReadChars(cchStartupFilePath));

                const long size = 612;
                long cbRemainingForTailFields = size - (reader.BaseStream.Position - posBegin);
                if (cbRemainingForTailFields > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;
                reader.BaseStream.Position += cbRemainingForTailFields;

                _OnConnectionInfo(idSession, pid, pseudoPid, sProcessName, sStartupFilePath);
                return true;
            }

            /// <summary>
            /// The 8-byte payload holds a pid and a thread id, reported with the connection's
            /// pseudo pid; it needs _session bound by an earlier connect message.
            /// </summary>
            private bool _ReadThreadCreatedMessage(BinaryReader reader)
            {
                if (sizeof(UInt32) * 2 > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;

                var pid = reader.ReadUInt32();
                var tid = reader.ReadUInt32();

                _session.OnThreadStarted(_pseudoPid, pid, tid);
                return true;
            }

            private bool _ReadStatChunkMessage(BinaryReader reader)
            {
                if (sizeof(UInt32) * 4 + sizeof(long) * 2 > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;

                var ticks = reader.ReadUInt32();
                var tid = reader.ReadUInt32();
                var flags = (StatFlags)reader.ReadUInt32();
                var eip = reader.ReadUInt32();
                // Only the Blocked bit of the flags is used.
                var fBlocked = (flags & StatFlags.Blocked) != 0;
                var cSyscalls = reader.ReadInt64();
                var cSubframes = reader.ReadInt64();

                _session.OnExecutionStatistic(new SvmExecutionStatistic(_pseudoPid, tid, ticks, eip, fBlocked, cSyscalls, cSubframes));
                return true;
            }

            /// <summary>
            /// Reads an Int32 char count, that many UTF-16 chars, then three more chars that are
            /// skipped.
            /// </summary>
            private bool _ReadMonitoringEventMessage(BinaryReader reader)
            {
                if (sizeof(Int32) > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;

                int cchEvent = reader.ReadInt32();
                if (cchEvent * 2 > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;
                string sEvent = new string(reader.ReadChars(cchEvent));

                if (sizeof(char) * 3 > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;
                reader.BaseStream.Position += 3 * sizeof(char);

                _session.OnMonitoringEvent(sEvent);
                return true;
            }
            /// <summary>
            /// The Int32 length prefix counts its own 4 bytes, so a prefix of 20 means 16 payload
            /// bytes. An incomplete message returns default(T), which is null for these message
            /// classes and which callers treat as wait for more data.
            /// </summary>
            private T _ReadProtobufMessage<T>(BinaryReader reader, Google.Protobuf.MessageParser<T> parser) where T : Google.Protobuf.IMessage<T>
            {
                if (sizeof(Int32) > reader.BaseStream.Length - reader.BaseStream.Position)
                    return default(T);
                int cb = reader.ReadInt32() - 4;
                if (cb > reader.BaseStream.Length - reader.BaseStream.Position)
                    return default(T);
                using (var stm = new MemoryStream(reader.ReadBytes(cb)))
                    return parser.ParseFrom(stm);
            }

            private bool _ReadRuntimePortMappingsMessage(BinaryReader reader)
            {
                var message = _ReadProtobufMessage(reader, RuntimePortMappings.Parser);
                if (message == null)
                    return false;

                // Unlike thread and stat messages, the mapping messages are reported with the real
                // pid, not the pseudo pid.
                _session.OnRuntimePortMappings(_pid, message);
                return true;
            }
            private bool _ReadRuntimeObjectMappingsMessage(BinaryReader reader)
            {
                var message = _ReadProtobufMessage(reader, RuntimeObjectMappings.Parser);
                if (message == null)
                    return false;

                _session.OnRuntimeObjectMappings(_pid, message);
                return true;
            }
            private bool _ReadNewAdditionalMergeFoldersMessage(BinaryReader reader)
            {
                var message = _ReadProtobufMessage(reader, AdditionalMergeFolders.Parser);
                if (message == null)
                    return false;

                _session.OnNewAdditionalMergeFolders(_pid, message);
                return true;
            }
        }
    }
}
