using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Tnlr
{
    public sealed class TnlrClient
    {
        private readonly string proxyLogin;
        private readonly string proxyPassword;

        private readonly string braretroUserName;
        private readonly string braretroTicket;

        private readonly Socket listeningSocket;

        private readonly Uri tnlrUri;

        private int port;

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port. The listener is stopped before
        /// returning, so the port is only known to be free at that moment, and Start binds it
        /// again.
        /// </summary>
        public static int FindFreePort()
        {
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                tcpListener.Start();
                return ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            }
            finally
            {
                tcpListener.Stop();
            }
        }

        /// <summary>
        /// True only for absolute URIs whose scheme is tnlr, compared ignoring case.
        /// </summary>
        public static bool IsTnlrUri(string proxyServer)
        {
            Uri proxyUri;
            return Uri.TryCreate(proxyServer, UriKind.Absolute, out proxyUri)
                && string.Equals(proxyUri.Scheme, "tnlr", StringComparison.OrdinalIgnoreCase);
        }

        public TnlrClient(string proxyServer, string braretroUserName, string braretroTicket)
        {
            this.braretroUserName = braretroUserName;
            // The login is cut to at most 255 characters; the full name is still sent in the
            // WebSocket header.
            proxyLogin = braretroUserName.Length > 255 ? braretroUserName.Substring(0, 255) : braretroUserName;

            this.braretroTicket = braretroTicket;
            // Encoding.ASCII turns any non-ASCII character of the ticket into '?' before hashing,
            // and the digest is given as Base64 text.
            proxyPassword = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(braretroTicket)));

            // Created unbound; Start binds it, and Stop closes it only once it has been bound.
            listeningSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);

            var builder = new UriBuilder(proxyServer) { Scheme = "wss" };
            tnlrUri = builder.Uri;
        }

        public string ProxyLogin { get { return proxyLogin; } }
        public string ProxyPassword { get { return proxyPassword; } }

        public string LocalProxyUri
        {
            get
            {
                // port stays 0 until Start runs, so this getter throws until then.
                if (port == 0)
                {
                    throw new InvalidOperationException("Proxy not started yet.");
                }

                return string.Format("socks5://{0}:{1}", IPAddress.Loopback, port);
            }
        }

        public void Start()
        {
            port = FindFreePort();
            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Starting Tnlr SOCKS proxy at port {0}", port);

            listeningSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            // Listen allows a backlog of 20 pending connections. Accept then blocks inside a
            // thread-pool task, and each accepted socket gets its own ProcessConnection task.
            listeningSocket.Listen(20);

            Task.Run(async () =>
            {
                while (true)
                {
                    Socket acceptSocket = listeningSocket.Accept();
                    Task.Run(() => ProcessConnection(acceptSocket));
                }
            });
        }

        public void Stop()
        {
            if (listeningSocket.IsBound)
            {
                listeningSocket.Close();
            }
        }

        private async Task ProcessConnection(Socket localSocket)
        {
            var cts = new CancellationTokenSource();
            // The NetworkStream owns the local socket, so closing it in finally closes the
            // connection on every path, including a failed WebSocket connect.
            var clientStream = new NetworkStream(localSocket, true);
            try
            {
                var webSocket = new ClientWebSocket();

                webSocket.Options.SetRequestHeader("X-Braretro-UserName", braretroUserName);
                webSocket.Options.SetRequestHeader("X-Braretro-Ticket", braretroTicket);

                await webSocket.ConnectAsync(tnlrUri, cts.Token);

                using (webSocket)
                {
                    // Copies client bytes to the WebSocket as binary frames. A 0-byte read means
                    // the client closed, which sends a normal close to the server. A read that
                    // fills the whole 1024-byte buffer is sent as a non-final fragment, so reads
                    // of 1024 then 300 bytes form one message that ends with the 300-byte frame.
                    Func<Task> readingThread = async () =>
                    {
                        try
                        {
                            byte[] buffer = new byte[1024];
                            while (!cts.IsCancellationRequested)
                            {
                                int count = await clientStream.ReadAsync(buffer, 0, buffer.Length, cts.Token);

                                if (count == 0)
                                {
                                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client_disconnect", CancellationToken.None);
                                    return;
                                }

                                bool endOfMessage = count < buffer.Length;
                                await webSocket.SendAsync(new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary, endOfMessage, cts.Token);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Disposal, cancellation and WebSocket errors are not logged; any
                            // other exception is logged as a warning.
                            if (!(ex is ObjectDisposedException)
                                && !(ex is OperationCanceledException)
                                && !(ex is WebSocketException))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Warning,
                                    "Exception occurred in the WS reading thread. Ex: {0}", ex);
                            }
                        }
                    };

                    // Copies frames from the server to the client. On a Close frame it stops,
                    // replying with the received status and description only while the state is
                    // below CloseReceived. Empty frames are skipped unless they carry a close
                    // status, which also stops the loop.
                    Func<Task> writingThread = async () =>
                    {
                        try
                        {
                            byte[] buffer = new byte[1024];
                            while (!cts.IsCancellationRequested)
                            {
                                WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                                if (result.MessageType == WebSocketMessageType.Close)
                                {
                                    if (webSocket.State >= WebSocketState.CloseReceived)
                                    {
                                        break;
                                    }

                                    await webSocket.CloseOutputAsync(result.CloseStatus.Value, result.CloseStatusDescription, cts.Token);
                                    return;
                                }

                                if (result.Count == 0)
                                {
                                    bool isFinished = result.CloseStatus.HasValue;
                                    if (isFinished)
                                    {
                                        return;
                                    }

                                    continue;
                                }

                                await clientStream.WriteAsync(buffer, 0, result.Count, cts.Token);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!(ex is ObjectDisposedException)
                                && !(ex is OperationCanceledException)
                                && !(ex is WebSocketException))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Warning,
                                    "Exception occurred in the WS writing thread. Ex: {0}", ex);
                            }
                        }
                    };

                    // Blocks until either copy loop finishes. The other is not awaited; leaving
                    // the using block disposes the WebSocket and the finally closes the client
                    // stream, which is what stops it.
                    Task.WaitAny(new Task[] { readingThread(), writingThread() });
                    return;
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception occurred in the WS proxy. Ex: {0}", ex);
            }
            finally
            {
                clientStream.Close();
                cts.Dispose();
            }
        }
    }
}
