using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Braretro.Common.Logging;
using Xunit;

namespace Braretro.Tests.Logging;

public class TracerTests
{
    [Fact]
    public void SendsSpansOfNestedScopesWithTheHeadTraceIdAndTicket()
    {
        var tracer = new Tracer();
        TraceSpan inner;
        using (var outer = tracer.StartTraceScope("HubApi.GetRepo", "Get repository"))
        {
            inner = tracer.StartTrace("Download", "Downloading");
            inner.End();
            Assert.Equal(outer.Trace.SpanId, inner.ParentId);
        }
        var launchId = Guid.NewGuid();
        tracer.HeadScope.Trace.TraceId = launchId;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var sent = tracer.SendTracesAsync(new Uri("http://127.0.0.1:" + port), "alice", "T1");
            var got = listener.GetContextAsync();
            Assert.True(got.Wait(10000));
            var ctx = got.Result;
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            ctx.Response.Close();
            Assert.True(sent.Wait(10000));

            Assert.Equal("/_analytics/tracing/alice", ctx.Request.Url.AbsolutePath);
            Assert.Equal("T1", ctx.Request.Headers["X-Braretro-Ticket"]);
            Assert.Contains("\"name\":\"HubApi.GetRepo\"", body);
            Assert.Contains("\"name\":\"Download\"", body);
            Assert.Contains(inner.SpanId.ToString(), body);
            Assert.DoesNotContain(Guid.Empty.ToString(), body);
            Assert.Contains(launchId.ToString(), body);
        }
    }
}
