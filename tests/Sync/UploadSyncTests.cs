using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using Braretro.Sync;
using Braretro.Sync.Partition;
using Braretro.Sync.Protocol;
using Braretro.Sync.Security;
using Braretro.Tests.Shared;
using Xunit;

namespace Braretro.Tests.Sync;

public class UploadSyncTests
{
    /// <summary>A block store: answers the hash PUT with the hashes it lacks, keeps POSTed blocks, rebuilds the file from the envelope PUT.</summary>
    sealed class BlockStore
    {
        public readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
        public byte[] File;
        public int PostedBlocks;

        public void Handle(System.Net.HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var body = new MemoryStream();
            req.InputStream.CopyTo(body);
            body.Position = 0;
            var res = ctx.Response;
            var reply = new MemoryStream();
            if (req.HttpMethod == "PUT" && req.Url.Query == "?q=missing")
            {
                var missing = Binary.ReadHashListFromStream(body)._blocks.Where(h => !Blocks.ContainsKey(h.ToString())).ToArray();
                BeginStream.Current.WriteStream(reply);
                new HashList("", missing).WriteStream(reply);
                EndOfStream.Current.WriteStream(reply);
            }
            else if (req.HttpMethod == "POST")
            {
                int count = Binary.ReadInt(body);
                for (int i = 0; i < count; i++)
                {
                    var hash = Hash.FromStream(body, Sha128.Length);
                    var data = new byte[Binary.ReadInt(body)];
                    Binary.ReadFully(body, data);
                    if (data.Length == 0) continue;
                    Assert.Equal(hash, new Hash(new Sha128(data, 0, data.Length).Bytes));
                    lock (Blocks) Blocks[hash.ToString()] = data;
                    PostedBlocks++;
                }
            }
            else if (req.HttpMethod == "PUT")
            {
                var cd = Binary.ReadStream(body).Cast<ContentEnvelope>().Single().ContentDescription;
                File = cd.Blocks.SelectMany(h => Blocks[h.ToString()]).ToArray();
                Assert.Equal(cd.FileSize, File.Length);
            }
            res.ContentLength64 = reply.Length;
            reply.WriteTo(res.OutputStream);
            res.Close();
        }
    }

    [Fact]
    public void UploadsOnlyTheBlocksTheServerLacks()
    {
        var data = new byte[300_000];
        new Random(3).NextBytes(data);
        var store = new BlockStore();
        using var server = new TestHttpServer((ctx, n) => store.Handle(ctx));
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "x.svm");
        File.WriteAllBytes(file, data);
        var dest = new Uri(server.Root, "users/ns/repos/app/images/ab12.svm?t=f");

        var status = TSyncClient.UploadSync(file, dest, new FactorBlockPartitioner());
        Assert.True(status.IsSuccessful, status.Error?.ToString());
        Assert.Equal(data, store.File);
        int posted = store.PostedBlocks;
        Assert.True(posted > 1);

        store.File = null;
        status = TSyncClient.UploadSync(file, dest, new FactorBlockPartitioner());
        Assert.True(status.IsSuccessful, status.Error?.ToString());
        Assert.Equal(data, store.File);
        Assert.Equal(posted, store.PostedBlocks);
    }

    [Fact]
    public void AnUploadToAnUnreachableServerFails()
    {
        Uri dest;
        using (var server = new TestHttpServer((ctx, n) => ctx.Response.Close()))
            dest = new Uri(server.Root, "x.svm?t=f");
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "x.svm");
        File.WriteAllBytes(file, new byte[1000]);
        var status = TSyncClient.UploadSync(file, dest, new NaiveBlockPartitioner());
        Assert.False(status.IsSuccessful);
    }
}
