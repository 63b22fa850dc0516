using System.Linq;
using System.Text;
using Braretro.Common.Shared.Communication;
using Xunit;

namespace Braretro.Tests.Shared;

public class TcpTests
{
    [Fact]
    public void ALongRequestAndReplyInUtf8ComeThroughWhole()
    {
        var server = new TcpServer(0, true, Encoding.UTF8);
        server.RequestRecieved += request => request;
        server.Start();
        try
        {
            // 6000 bytes of three-byte characters: the 4096-byte reads end inside a character
            string text = string.Concat(Enumerable.Repeat("\u20ac", 2000));
            using var client = new TcpClient("127.0.0.1", server.Port, Encoding.UTF8);
            Assert.Equal(text, client.Send(null, text));
        }
        finally
        {
            server.Shutdown();
        }
    }
}
