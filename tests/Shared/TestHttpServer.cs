using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Braretro.Tests.Shared;

/// <summary>A file server on 127.0.0.1 that honours Range; each request goes through the handler.</summary>
sealed class TestHttpServer : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    readonly Thread _thread;
    public readonly List<string> Requests = new List<string>();
    public Uri Root { get; }

    public TestHttpServer(Action<HttpListenerContext, int> handler)
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        Root = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Root.ToString());
        _listener.Start();
        _thread = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = _listener.GetContext();
                    int n;
                    lock (Requests) { Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + ctx.Request.Headers["Range"]); n = Requests.Count; }
                    try { handler(ctx, n); } catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
                }
            }
            catch (Exception) { }
        }) { IsBackground = true };
        _thread.Start();
    }

    /// <summary>Serves data from the Range start; with cutAfter, aborts once that many bytes are sent.</summary>
    public static void ServeRange(HttpListenerContext ctx, byte[] data, int cutAfter = -1)
    {
        long from = 0;
        string range = ctx.Request.Headers["Range"];
        if (range != null)
            from = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
        var res = ctx.Response;
        if (from > 0) res.StatusCode = 206;
        res.ContentLength64 = data.Length - from;
        int count = cutAfter >= 0 ? cutAfter : (int)(data.Length - from);
        res.OutputStream.Write(data, (int)from, count);
        res.OutputStream.Flush();
        if (cutAfter >= 0) { Thread.Sleep(100); res.Abort(); return; }
        res.Close();
    }

    public void Dispose() { _listener.Close(); }
}
