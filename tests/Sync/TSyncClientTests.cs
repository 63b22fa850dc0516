using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Braretro.Common.Utility;
using Braretro.Sync;
using Braretro.Sync.Protocol;
using Braretro.Sync.Security;
using Braretro.Tests.Shared;
using Xunit;

namespace Braretro.Tests.Sync;

public class TSyncClientTests
{
    static byte[] Data(int n) { var d = new byte[n]; new Random(7).NextBytes(d); return d; }

    [Fact]
    public void DownloadsAFileByteEqual()
    {
        var data = Data(700_000);
        using var server = new TestHttpServer((ctx, n) => TestHttpServer.ServeRange(ctx, data));
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "x.svm");
        byte[] digest = TSyncClient.Download(server.Root.ToString(), new Uri("x.svm?t=f", UriKind.Relative), file, null, null);
        Assert.Equal(data, File.ReadAllBytes(file));
        Assert.Equal(System.Security.Cryptography.SHA256.Create().ComputeHash(data), digest);
    }

    [Fact]
    public void ResumesAfterACut()
    {
        var data = Data(700_000);
        using var server = new TestHttpServer((ctx, n) => TestHttpServer.ServeRange(ctx, data, n == 1 ? 300_000 : -1));
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "x.svm");
        TSyncClient.Download(null, new Uri(server.Root, "x.svm?t=f"), file, null, null);
        Assert.Equal(data, File.ReadAllBytes(file));
        Assert.Equal(2, server.Requests.Count);
        Assert.EndsWith("bytes=300000-", server.Requests[1]);
    }

    [Fact]
    public void DownloadSyncKeepsWhatTheFileHolds()
    {
        var data = Data(100_000);
        using var server = new TestHttpServer((ctx, n) => TestHttpServer.ServeRange(ctx, data));
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "x.svm");
        File.WriteAllBytes(file, data.Take(40_000).ToArray());
        TSyncClient.DownloadSync(server.Root.ToString(), new Uri(server.Root, "x.svm?t=f"), file, null, null);
        Assert.Equal(data, File.ReadAllBytes(file));
        Assert.EndsWith("bytes=40000-", server.Requests.Single());
    }

    [Fact]
    public void AFailureWithoutProgressDoesNotRetryForever()
    {
        using var server = new TestHttpServer((ctx, n) => { ctx.Response.StatusCode = 500; ctx.Response.Close(); });
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "x.svm");
        Assert.Throws<WebException>(() => TSyncClient.Download(null, new Uri(server.Root, "x.svm?t=f"), file, null, null));
        Assert.Equal(1 + Http.MaxRetriesWithoutProgress, server.Requests.Count);
    }

    [Fact]
    public void EnvelopesRoundTripThroughTheProtocolReader()
    {
        var block = Data(1000);
        var hash = new Hash(new Sha128(block, 0, block.Length).Bytes);
        var cd = new ContentDescription(new ContentMeta(5, ContentMeta.Flags.None), 1000, new Sha128(block, true), new[] { hash }, new[] { 1000 }, null);
        var ms = new MemoryStream();
        BeginStream.Current.WriteStream(ms);
        new ContentEnvelope("a\\b.svm", cd, ContentEnvelopeFlags.None).WriteStream(ms);
        new ContentEnvelope("a", ContentDescription.Empty, ContentEnvelopeFlags.None).WriteStream(ms);
        EndOfStream.Current.WriteStream(ms);
        ms.Position = 0;
        var read = Binary.ReadStream(ms).Cast<ContentEnvelope>().ToList();
        Assert.Equal(new[] { "a\\b.svm", "a" }, read.Select(e => e.RelativePath));
        Assert.Equal(hash, read[0].ContentDescription.Blocks.Single());
        Assert.Equal(1000, read[0].ContentDescription.FileSize);
    }

    [Fact]
    public void AVersion2DescriptionWithoutEncryptionIsRead()
    {
        var ms = new MemoryStream();
        BinaryVersion.WriteStream(ms, ContentDescription.CurrentVersion);
        new ContentMeta(0, ContentMeta.Flags.None).WriteStream(ms);
        Binary.WriteLong(ms, 0);
        ms.Write(new byte[Sha128.Length], 0, Sha128.Length);
        Binary.WriteLong(ms, 0);
        ms.WriteByte(0); // no encryption context
        ms.Position = 0;
        Assert.Equal(65, ContentDescription.FromStream(ms).Length);
    }

    sealed class Trickle : MemoryStream
    {
        public Trickle(byte[] b) : base(b) { }
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
    }

    [Fact]
    public void RecordsAreReadWholeFromAStreamThatGivesAFewBytesPerRead()
    {
        var ms = new MemoryStream();
        BeginStream.Current.WriteStream(ms);
        new ContentEnvelope("a", ContentDescription.Empty, ContentEnvelopeFlags.None).WriteStream(ms);
        EndOfStream.Current.WriteStream(ms);
        var read = Binary.ReadStream(new Trickle(ms.ToArray()));
        Assert.Equal("a", Assert.IsType<ContentEnvelope>(Assert.Single(read)).RelativePath);
    }
}
