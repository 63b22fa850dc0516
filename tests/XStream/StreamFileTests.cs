using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model.Assets;
using Xunit;

namespace Braretro.Tests.XStream;

public class StreamFileTests
{
    private class Collect : SequencedFileDecoderStream.DecodedFileCallback
    {
        public readonly Dictionary<int, byte[]> Pages = new Dictionary<int, byte[]>();

        public void OnBlockDecoded(int iSourceBlockId, int iTargetBlockId, byte[] abBlockBuffer, int iBlockStart, int cbBlock)
        {
            Pages[iTargetBlockId] = abBlockBuffer.Skip(iBlockStart).Take(cbBlock).ToArray();
        }
    }

    // Eight pages and a half; page n is filled with the byte n + 1.
    private static byte[] MakeApp()
    {
        var app = new byte[8 * 4096 + 2048];
        for (int i = 0; i < app.Length; i++)
            app[i] = (byte)(i / 4096 + 1);
        return app;
    }

    private static byte[] Page(byte[] app, int page)
    {
        var p = new byte[4096];
        System.Array.Copy(app, page * 4096, p, 0, System.Math.Min(4096, app.Length - page * 4096));
        return p;
    }

    private static byte[] WriteStreamFile(byte[] app, bool compress, bool forwardHeaders, params int[] pages)
    {
        var seq = new PageSequence();
        foreach (int p in pages)
            seq.Append(p);
        var output = new MemoryStream();
        seq.SaveXStream(new MemoryStream(app), output, compress, forwardHeaders);
        return output.ToArray();
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void StreamFileIsWrittenAndDecodedBack(bool compress, bool forwardHeaders)
    {
        byte[] app = MakeApp();
        byte[] file = WriteStreamFile(app, compress, forwardHeaders, 5, 1, 8, 2);

        var collect = new Collect();
        using (var decoder = new SequencedFileDecoderStream(collect, null))
        {
            // Written in odd-sized pieces, as a download delivers it.
            for (int i = 0; i < file.Length; i += 1000)
                decoder.Write(file, i, System.Math.Min(1000, file.Length - i));
            Assert.True(decoder.Cachable);
        }

        Assert.Equal(new[] { 1, 2, 5, 8 }, collect.Pages.Keys.OrderBy(k => k));
        foreach (int p in collect.Pages.Keys)
            Assert.Equal(Page(app, p), collect.Pages[p]);
    }

    [Fact]
    public void ARangeOfBlocksIsFetchedAfterTheHeaderAndCached()
    {
        byte[] app = MakeApp();
        byte[] file = WriteStreamFile(app, true, false, 0, 1, 2, 3, 4, 5, 6, 7, 8);
        var collect = new Collect();
        string cachePath = Path.GetTempFileName();
        var decoder = new SequencedFileDecoderStream(collect, new FileStream(cachePath, FileMode.Create, FileAccess.Write));

        // The steps StreamDownloadHelper takes for a block of pages 3 and 4.
        Assert.True(decoder.NeedInitialization(3, 2));
        long offset = 0;
        while (decoder.InitializationSize > 0)
        {
            long size = decoder.InitializationSize;
            decoder.Write(file, (int)offset, (int)size);
            offset += size;
        }
        var range = decoder.GetDownloadRange(3, 2);
        decoder.Write(file, (int)range.ByteOffset, (int)range.ByteLength);

        Assert.Equal(new[] { 3, 4 }, collect.Pages.Keys.OrderBy(k => k));
        Assert.Equal(Page(app, 4), collect.Pages[4]);
        Assert.True(decoder.IsRangeDecoded(3, 2));
        Assert.False(decoder.IsRangeDecoded(2, 2));
        Assert.Equal(4, decoder.GetTargetBlock(4));
        Assert.False(decoder.Cachable);

        // The rest of the file makes the cache file a whole copy of the stream file.
        range = decoder.GetDownloadRange(0, -1);
        decoder.Write(file, (int)range.ByteOffset, file.Length - (int)range.ByteOffset);
        Assert.True(decoder.Cachable);
        Assert.Equal(cachePath, decoder.CacheFilePath);
        decoder.Close();
        Assert.Equal(file, File.ReadAllBytes(cachePath));
        File.Delete(cachePath);
    }

    [Fact]
    public void ACorruptStreamFileFailsTheDownload()
    {
        byte[] file = WriteStreamFile(MakeApp(), true, false, 1);
        file[0] ^= 0xFF;
        using (var decoder = new SequencedFileDecoderStream(new Collect(), null))
            Assert.Throws<SequenceDownloadException>(() => decoder.Write(file, 0, file.Length));
    }
}
