/*
 * Runs a ksync channel the other way round: this class listens as a TCP server and launches ksync
 * with its port so the process connects back. Callers enqueue commands and block on a per-message
 * event. Each connection handler waits for queued messages and writes each command as a line. It
 * feeds response lines to that message's callback until the callback returns false, then signals
 * the waiter. One counter tracks live connections for Connected, and a running total lets
 * TryStartProcess spot a connection made after its launch.
 */
using System;
using System.Collections.Generic;
using SyncObject;
using System.Linq;
using Braretro.Common.Shared.Communication;
using System.Net.Sockets;
using Braretro.Common.Logging;
using System.Threading;
using System.Text;
using System.IO;
using System.Diagnostics;
using TcpClient = Braretro.Common.Shared.Communication.TcpClient;

namespace Braretro.Common.Shared.Ksync
{
    public class SyncServer : TcpServer, KSyncChannel
    {
        /// <summary>
        /// One queued command: the connection handler writes Handled and signals CompleteEvent, and
        /// the waiting caller reads them.
        /// </summary>
        internal class Message
        {
            public readonly TcpClient.HandleResponseCallback ResponseCallback;
            public readonly string Command = string.Empty;  
            public readonly ManualResetEvent CompleteEvent = new ManualResetEvent(false);
            public bool Handled;

            public Message(string sCommand, TcpClient.HandleResponseCallback funcResponseCallback)
            {
                Command = sCommand;
                ResponseCallback = funcResponseCallback;
            }
        }

        internal class MessageQueue
        {
            private readonly Queue<Message> _messages = new Queue<Message>();
            /// <summary>
            /// Auto-reset, so one Set wakes one waiting handler, which then drains the whole queue
            /// rather than a single message.
            /// </summary>
            private readonly AutoResetEvent _messageAvailableEvent = new AutoResetEvent(false);
            public WaitHandle AvailableEvent { get { return _messageAvailableEvent; } }

            public Message Dequeue()
            {
                lock (_messages)
                    if (_messages.Count > 0)
                        return _messages.Dequeue();
                return null;
            }

            public void Enqueue(Message msg)
            {
                lock (_messages)
                    _messages.Enqueue(msg);
                _messageAvailableEvent.Set();
            }

            /// <summary>
            /// Pending messages are signaled before being dropped, so their callers stop waiting
            /// and see Handled still false.
            /// </summary>
            public void Clear()
            {
                lock (_messages)
                {
                    foreach (var msg in _messages)
                        msg.CompleteEvent.Set();
                    _messages.Clear();
                }
            }
        }

        private readonly MessageQueue _messages = new MessageQueue();
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private KSyncProcess _procKSync;
        /// <summary>
        /// Live connections: raised when a handler starts and lowered when it ends.
        /// </summary>
        private int _iConnected;
        /// <summary>
        /// Total connections accepted so far; it only grows.
        /// </summary>
        private int _iConnectionCount;

        public SyncServer()
            : base(0, /*bFixedPort*/ true, new UTF8Encoding(/* EmitBOM */ false))
        {
        }
        
        public bool Connected { get { return _iConnected > 0; } }
        public void StartChannel() { Start(); }
        public void ShutdownChannel() { Shutdown(); }
        
        public override void Shutdown()
        {
            base.Shutdown();
            // Clearing the queue releases blocked callers, and setting the shutdown event wakes
            // handlers parked in WaitAny so their loops check Alive again.
            _messages.Clear();
            _shutdownEvent.Set();
            Cancel();
        }

        public bool QueueAndWait(string sCommand, TcpClient.HandleResponseCallback funcCallback, int iTimeoutMs)
        {
            if (_iConnected == 0)
                return false;
            var msg = new Message(sCommand, funcCallback);
            if (!Alive)
                return false;
            _messages.Enqueue(msg); 
            // Waits at most iTimeoutMs. A timeout returns false, and so does an exchange that
            // threw, because Handled stays false.
            msg.CompleteEvent.WaitOne(iTimeoutMs, false);	
            return msg.Handled;
        }

        public bool TryStartProcess(KSyncLaunchArguments args)
        {
            Cancel();

            // Snapshot taken before launch, so only a connection counted afterwards shows that the
            // new process connected back.
            var iConnectionsBefore = Thread.VolatileRead(ref _iConnectionCount);
            var proc = new KSyncProcess();
            proc.Start(args.ProcessPath,
                       args.AddionalArguments.Concat(new[] { "--client-mode", Port.ToString() }),
                       args);

            // Polls every 100 ms, up to 300 times (about 30 s).
            for (var ii = 0; ii < 300; ++ii)
            {
                if (Connected && Thread.VolatileRead(ref _iConnectionCount) != iConnectionsBefore)
                {
                    _procKSync = proc;
                    return true;
                }
                Thread.Sleep(100);
            }

            proc.Kill();
            return false;
        }

        public void Cancel()
        {
            if (_procKSync != null)
            {
                _procKSync.Kill();
                _procKSync = null;
            }
        }

        protected override void HandleRequest(System.Net.Sockets.TcpClient client, NetworkStream stream, Encoding encoding)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Message, "Connection received on ksync server.");

            using (var reader = new StreamReader(stream, Encoding))
            using (var writer = new StreamWriter(stream, Encoding))
            {
                writer.AutoFlush = true;
                try
                {
                    Interlocked.Increment(ref _iConnected);
                    Interlocked.Increment(ref _iConnectionCount);

                    while (Alive && client.Connected)
                    {
                        // Wakes on a newly queued message or on shutdown.
                        WaitHandle.WaitAny(new WaitHandle[] { _messages.AvailableEvent, _shutdownEvent });
                        Message msg;
                        while (Alive && client.Connected && (msg = _messages.Dequeue()) != null)
                        {
                            try
                            {
                                writer.WriteLine(msg.Command);

                                string sRead;
                                do
                                {
                                    // ReadLine returns null at end of stream, and that null is
                                    // passed to the callback, which decides whether to keep
                                    // reading.
                                    sRead = reader.ReadLine();
                                } while (msg.ResponseCallback(sRead));

                                msg.Handled = true;
                            }
                            catch (Exception ex)
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while reading response from ksync: {0}\n{1}", ex.Message, ex.StackTrace);
                            }
                            // Signaled even after an exception, so the caller is released at once
                            // instead of at its timeout.
                            msg.CompleteEvent.Set();
                        }
                    }
                }
                finally
                {
                    // Only the live count drops here; the total keeps counting.
                    Interlocked.Decrement(ref _iConnected);
                }
            }
        }
    }
}
