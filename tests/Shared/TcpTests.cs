using System.Linq;
using System.Text;
using System.Threading;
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

    [Fact]
    public void ARequestWrittenInTwoPartsIsHandledWhole()
    {
        var server = new TcpServer(0, true, Encoding.ASCII);
        server.RequestRecieved += request => request;
        server.Start();
        try
        {
            // The header goes out first; the body follows after the server has read the header
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port);
            var stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes("HDR:"), 0, 4);
            Thread.Sleep(300);
            stream.Write(Encoding.ASCII.GetBytes("token;ping"), 0, 10);
            client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            using var reader = new System.IO.StreamReader(stream, Encoding.ASCII);
            Assert.Equal("HDR:token;ping", reader.ReadToEnd());
        }
        finally
        {
            server.Shutdown();
        }
    }
}
