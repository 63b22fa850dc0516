using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;
using PelvaZa.Config;
using Xunit;
using XModel = Braretro.XStream.Model.Model;

namespace Braretro.Tests.XStream;

public class ModelCompilerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "xstest_" + Guid.NewGuid().ToString("N"));

    public ModelCompilerTests() { Directory.CreateDirectory(_dir); }

    public void Dispose() { Directory.Delete(_dir, true); }

    private class Collect : SequencedFileDecoderStream.DecodedFileCallback
    {
        public readonly Dictionary<int, byte[]> Pages = new Dictionary<int, byte[]>();

        public void OnBlockDecoded(int iSourceBlockId, int iTargetBlockId, byte[] abBlockBuffer, int iBlockStart, int cbBlock)
        {
            Pages[iTargetBlockId] = abBlockBuffer.Skip(iBlockStart).Take(cbBlock).ToArray();
        }
    }

    private static ModelBuilder Builder(int totalPages)
    {
        var mb = new ModelBuilder(Guid.Empty);
        mb.AddSample(ModelTests.MakeTranscript(totalPages, 10, 11, 12, 20, 21));
        mb.AddSample(ModelTests.MakeTranscript(totalPages, 10, 11, 12, 30, 31));
        mb.AddSample(ModelTests.MakeTranscript(totalPages, 10, 11, 12, 20, 21));
        return mb;
    }

    [Fact]
    public void RestStreamLeavesOutPagesEveryTranscriptReadsAndStartsWithTheLeastRead()
    {
        ModelBuilder mb = Builder(64);
        new ModelCompiler(mb.Train()).Compile(mb.Samples, out AssetCollection assets);

        PageSequence rest = assets.RestSequence;
        Assert.Equal(64 - 3, rest.Length);
        Assert.False(rest.ContainsPage(11));
        Assert.Equal(new[] { 30, 31, 20, 21 }, new[] { rest[57], rest[58], rest[59], rest[60] });
    }

    [Fact]
    public void SavedModelFolderHoldsTheModelAndStreamsThatDecodeToTheApplication()
    {
        // An application image: its binary configuration, then payload bytes.
        string appPath = Path.Combine(_dir, "app.svm");
        using (var fs = File.Create(appPath))
        {
            new ConfigStreamerBinary(new Configuration()).Save(fs);
            var payload = new byte[40 * 4096];
            new Random(3).NextBytes(payload);
            fs.Write(payload, 0, payload.Length);
        }
        byte[] app = File.ReadAllBytes(appPath);
        int totalPages = ModelCompiler.TotalPages(app.Length);

        ModelBuilder mb = Builder(totalPages);
        XModel m = mb.Train();
        m.ApplicationPath = appPath;
        m.ObjectIndex = ModelCompiler.CompileObjectIndex(m);
        var mc = new ModelCompiler(m);
        mc.Compile(mb.Samples, out AssetCollection assets);
        m.Assets = assets;
        string outDir = Path.Combine(_dir, "model");
        mc.Save(outDir, new ModelCompilerProgressSink());

        var loaded = new XModel(0);
        using (var fs = File.OpenRead(Path.Combine(outDir, ModelCompiler.GetStreamFilename(AssetTypes.Model, 0))))
            loaded.Load(fs, true);
        Assert.Equal(totalPages, loaded.TotalPages);

        var collect = new Collect();
        using (var decoder = new SequencedFileDecoderStream(collect, null))
        using (var fs = File.OpenRead(Path.Combine(outDir, ModelCompiler.GetStreamFilename(AssetTypes.Object, -1))))
            fs.CopyTo(decoder);
        Assert.Equal(totalPages, collect.Pages.Count);
        for (int p = 0; p < totalPages; p++)
            Assert.Equal(app.Skip(p * 4096).Take(4096), collect.Pages[p].Take(Math.Min(4096, app.Length - p * 4096)));

        using (var fs = File.OpenRead(Path.Combine(outDir, ModelCompiler.GetStreamFilename(AssetTypes.AppConfig, 0))))
            Assert.NotNull(ConfigStreamerBinary.GetPackageConfig(fs, false, false));
    }
}
