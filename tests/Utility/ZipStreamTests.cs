using System;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using Braretro.Common.Utility.Algo;
using Braretro.Common.Utility.Compress.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Xunit;

namespace Braretro.Tests.Utility;

public class ZipStreamTests
{
    // Payloads are written as the config streamer does (deflate, then EncryptStream) and read
    // back both ways the readers do: VirtualFileNode writes into an InflatorOutputStream,
    // VmDll reads through an InflaterInputStream.
    [Fact]
    public void EncryptedDeflatedPayloadRoundTrips()
    {
        var data = Enumerable.Range(0, 100000).Select(i => (byte)(i % 251 ^ i / 7)).ToArray();
        const int seed = 1195667303;
        var packed = new MemoryStream();
        var deflate = new DeflaterOutputStream(new EncryptStream(packed, seed), new Deflater(Deflater.BEST_COMPRESSION, false));
        deflate.Write(data, 0, data.Length);
        deflate.Finish();
        Assert.True(packed.Length < data.Length);

        var written = new MemoryStream();
        packed.Position = 0;
        using (var enc = new EncryptStream(new InflatorOutputStream(written, new Inflater(false)), seed))
        {
            packed.CopyTo(enc, 1000);
        }
        Assert.Equal(data, written.ToArray());

        var read = new MemoryStream();
        packed.Position = 0;
        using (var inflate = new InflaterInputStream(new EncryptStream(packed, seed), new Inflater(false)))
        {
            inflate.CopyTo(read);
        }
        Assert.Equal(data, read.ToArray());
    }

    [Fact]
    public void WrongSeedDoesNotInflate()
    {
        var packed = new MemoryStream();
        var deflate = new DeflaterOutputStream(new EncryptStream(packed, 7), new Deflater(Deflater.BEST_COMPRESSION, false));
        deflate.Write(new byte[5000], 0, 5000);
        deflate.Finish();
        packed.Position = 0;

        Assert.ThrowsAny<Exception>(() =>
        {
            using (var inflate = new InflaterInputStream(new EncryptStream(packed, 8), new Inflater(false)))
            {
                inflate.CopyTo(new MemoryStream());
            }
        });
    }

}
