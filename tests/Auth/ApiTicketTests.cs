using System;
using System.Collections.Generic;
using System.Text;
using Braretro.Common.Authentication;
using Braretro.Tests.Shared;
using Jose;
using Xunit;

namespace Braretro.Tests.Auth;

public class ApiTicketTests
{
    static string MakeJwt(string sub, long exp) =>
        JWT.Encode(new Dictionary<string, object> { { "sub", sub }, { "exp", exp } }, Encoding.UTF8.GetBytes("test-key-0123456789abcdef0123456"), JwsAlgorithm.HS256);

    static TestHttpServer ServeTicket(string ticket, List<string> paths) => new TestHttpServer((ctx, n) =>
    {
        lock (paths) paths.Add(ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["X-Braretro-User"]);
        var b = Encoding.UTF8.GetBytes(ticket);
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.Close();
    });

    [Fact]
    public void ALoginTicketDecodesToItsUserAndExpiry()
    {
        long exp = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero).ToUnixTimeSeconds();
        var paths = new List<string>();
        using var server = ServeTicket(MakeJwt("ann", exp), paths);
        Api.Server = server.Root;
        UserTicket ticket = Api.GetTicket("ann@example.org", "pw", false);
        Assert.Equal("ann", ticket.Username);
        Assert.Equal(exp, Convert.ToInt64(Api.ReadJwtBody(ticket.Ticket)["exp"]));
        Assert.Equal("/0.1/auth/login ann@example.org", paths[0]);
    }

    [Fact]
    public void AWindowsLoginTakesTheUserFromTheTicket()
    {
        var paths = new List<string>();
        using var server = ServeTicket(MakeJwt("bob", 1), paths);
        Api.Server = server.Root;
        Assert.Equal("bob", Api.GetTicketIWA(true).Username);
        Assert.StartsWith("/0.1/auth/iwa", paths[0]);
    }

    [Fact]
    public void AnXmlTicketKeepsTheTypedUser()
    {
        using var server = ServeTicket("<ticket/>", new List<string>());
        Api.Server = server.Root;
        UserTicket ticket = Api.GetTicket("carl", "pw", false);
        Assert.Equal("carl", ticket.Username);
        Assert.Equal("<ticket/>", ticket.Ticket);
    }
}
