using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Braretro.Common.Logging;

namespace Braretro.Common.Shared.Communication
{
    /// <summary>
    /// Loopback-only server that answers each connection with one request/reply exchange through
    /// RequestRecieved.
    /// </summary>
    public class TcpServer
    {
        /// <summary>
        /// Request received handler, takes a request and returns a response
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public delegate string RequestReceivedHandler(string request);

        #region public properties
        public Encoding Encoding => _encoding;
        
        public int Port => _iPort;

        public bool Alive => _fAlive;

        #endregion
        #region events
        public event RequestReceivedHandler RequestRecieved;
        #endregion events


        #region Private Members

        private bool _fForceLocalConnections = true;

        private Thread _listenerThread;

        /// <summary>
        /// Starts signalled so the worker posts the first accept immediately; each accepted client
        /// sets it again, keeping at most one pending accept.
        /// </summary>
        private AutoResetEvent _readyForConnectEvent = new AutoResetEvent(true);

        //to signal when to shutdown server.
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

        //listener related variables
        private TcpListener _listener;
        private Encoding _encoding;

        private int _iPort;

        private bool _fAlive;

        #endregion

        /// <summary>
        /// Create a tcp server.
        /// </summary>
        /// <param name="iPort"></param>
        /// <param name="fForceLocalConnections">True to only accept local connections, false to allow any connections</param>
        /// <param name="encoding"></param>
        public TcpServer(int iPort, bool fForceLocalConnections, Encoding encoding)
        {
            _encoding = encoding;
            _fForceLocalConnections = fForceLocalConnections;

            // Binds to loopback regardless of fForceLocalConnections, so remote peers cannot reach
            // the listener at all.
            IPAddress address = IPAddress.Parse("127.0.0.1");

            _listener = new TcpListener(address, iPort);
        }

        public virtual void Start()
        {
            if (_fAlive)
            {
                return;
            }
            // The shutdown event is never reset, so once Shutdown has run Start throws instead of
            // reviving the server.
            if (_shutdownEvent.WaitOne(0, false))
            {
                throw new InvalidOperationException("This server cannot be restarted.");
            }

            _fAlive = true;

            _listener.Start();
            // Read after Start so passing port 0 yields the OS-chosen port.
            _iPort = ((IPEndPoint)_listener.LocalEndpoint).Port;

            //initialize our state and thread members
            _listenerThread = new Thread(_WorkerThread);
            _listenerThread.Start();
        }

        public virtual void Shutdown()
        {
            // Cleared before Stop so the listener thread sees Alive false when Stop ends its accept,
            // and skips logging that exception.
            _fAlive = false;
            _shutdownEvent.Set();

            _listener.Stop();
            // The listener thread has ended when this returns, so no accept is left in flight when
            // the program exits (on that thread itself it is not waited for).
            if (_listenerThread != null && _listenerThread != Thread.CurrentThread)
            {
                _listenerThread.Join();
            }
        }

        protected string OnRequestReceived(string request)
        {
            if (null != RequestRecieved)
            {
                return RequestRecieved(request);
            }                

            return null;
        }

        private void _WorkerThread()
        {
            try
            {
                while (_fAlive)
                {
                    // WaitAny returns 0 for the shutdown event, which exits without a new accept;
                    // the while then ends because _fAlive is already false.
                    if (0 != WaitHandle.WaitAny(new WaitHandle[] { _shutdownEvent, _readyForConnectEvent }))
                    {
                        //waits for a connection and sends it to _AcceptConnection on the thread pool
                        var client = _listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_AcceptConnection, client);
                    }
                }
            }
            catch (Exception ex)
            {
                // Shutdown's Stop ends a waiting accept with an exception, which is no error.
                if (_fAlive)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while accepting connection from client: {0}\n{1}", ex.Message, ex.StackTrace);
                    Shutdown();
                }
            }
        }

        private void _AcceptConnection(object state)
        {
            try
            {
                using (global::System.Net.Sockets.TcpClient client = (global::System.Net.Sockets.TcpClient)state)
                {
                    // Released before handling, so the next accept is posted while this
                    // request is still being served.
                    _readyForConnectEvent.Set();

                    // Compares local and remote addresses; a mismatch closes the connection
                    // with no reply.
                    if ( (_fForceLocalConnections) && (!((IPEndPoint)client.Client.LocalEndPoint).Address.Equals(((IPEndPoint)client.Client.RemoteEndPoint).Address)) )
                    {
                        return;
                    }

                    using (NetworkStream stream = client.GetStream())
                    {
                        HandleRequest(client, stream, _encoding);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Alive)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while handling request from client: {0}\n{1}", ex.Message, ex.StackTrace);
                }
            }
        }

        protected virtual void HandleRequest(global::System.Net.Sockets.TcpClient client, NetworkStream stream, Encoding encoding)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(ReadRequest(stream, encoding));

            SendResponse(stream, encoding, builder.ToString());
        }

        protected void SendResponse(NetworkStream stream, Encoding encoding, string sRequest)
        {
            string sResponse = OnRequestReceived(sRequest);

            // A null or empty handler result sends nothing; the client only sees the connection
            // close.
            if (!String.IsNullOrEmpty(sResponse))
            {
                byte[] respBytes = encoding.GetBytes(sResponse);
                stream.Write(respBytes, 0, respBytes.Length);
                stream.Flush();
            }
        }

        protected static string ReadRequest(NetworkStream stream, Encoding encoding)
        {
            byte[] buffer = new Byte[4096];
            int iBytesRead = 0;
            StringBuilder request = new StringBuilder();
            Decoder decoder = encoding.GetDecoder();
            char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
            // The request ends when the client shuts down its sending side, however many packets
            // it arrives in.
            while ((iBytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                int iChars = decoder.GetChars(buffer, 0, iBytesRead, chars, 0);
                request.Append(chars, 0, iChars);
            }
            int iTail = decoder.GetChars(buffer, 0, 0, chars, 0, true);
            request.Append(chars, 0, iTail);
            return request.ToString();
        }
    }
}
