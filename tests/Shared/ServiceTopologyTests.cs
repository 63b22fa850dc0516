using System;
using System.Text;
using Braretro.Common.Shared;
using Braretro.Common.Shared.Control;
using Xunit;

namespace Braretro.Tests.Shared;

public class ServiceTopologyTests
{
    [Fact]
    public void ResolvesFromTheDomainsServiceSettings()
    {
        string json = "{\"topology\":{\"api\":\"http://api.example/\",\"io\":\"http://hub.example/\",\"start\":\"http://start.example/\"}}";
        using var server = new TestHttpServer((ctx, n) =>
        {
            Assert.Equal("/service/settings", ctx.Request.Url.AbsolutePath);
            var b = Encoding.UTF8.GetBytes(json);
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        });
        var t = ServiceTopology.GetTopologyFromDomainWithFallback(server.Root);
        Assert.Equal(server.Root, t.Domain);
        Assert.Equal(new Uri("http://api.example/"), t.GetApiWebServiceWithFallback(false));
        Assert.Equal(new Uri("http://hub.example/"), t.IoWebServiceRoot);
        Assert.Equal(new Uri("http://start.example/"), t.StartWebServiceRoot);
        Assert.True(t.ContainsHost(new Uri("http://hub.example/a")));
    }

    [Fact]
    public void AnUnreachableDomainFallsBackToItself()
    {
        using var server = new TestHttpServer((ctx, n) => { ctx.Response.StatusCode = 404; ctx.Response.Close(); });
        var t = ServiceTopology.GetTopologyFromDomainWithFallback(server.Root);
        Assert.Null(t.ApiWebServiceRoot);
        Assert.Equal(server.Root, t.GetIoWebServiceWithFallback(true));
        Assert.ThrowsAny<Exception>(() => ServiceTopology.GetTopologyFromDomain(server.Root));
    }

    [Fact]
    public void ACredentialKeepsItsServerThroughXml()
    {
        var server = ServiceTopology.FromJson(new ServiceTopologyJson { Domain = "https://portal.example/", Api = "https://api.example/" });
        var parsed = Credential.Parse(new Credential(server, "ann", "tkt", false).ToString());
        Assert.Equal("ann", parsed.Username);
        Assert.Equal(new Uri("https://api.example/"), parsed.Server.ApiWebServiceRoot);
        Assert.Equal(new Uri("https://portal.example/"), parsed.Server.PortalRoot);
    }

    [Fact]
    public void MessagesCarryATokenThatIsChecked()
    {
        string text = new Messenger.PingMessage().ToString();
        Assert.Equal("ping", new Messenger.PingMessage(text).CommandString);
        string token = text.Substring(0, text.IndexOf(';'));
        string tampered = token.Substring(0, token.Length - 1) + (token.EndsWith("0") ? "1" : "0") + ";ping";
        Assert.Throws<ArgumentException>(() => new Messenger.PingMessage(tampered));
    }
}
