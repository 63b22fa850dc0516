using System;
using System.IO;
using Braretro.XStream.Client.Stream;
using Braretro.XStream.Model.Build;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.XStream;

public class StreamerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "xsbuild_" + Guid.NewGuid().ToString("N"));
    private readonly string _svm;
    private readonly string _transcripts;

    public StreamerTests()
    {
        _transcripts = Path.Combine(_dir, "transcripts");
        Directory.CreateDirectory(_transcripts);
        _svm = Path.Combine(_dir, "app.svm");
        using (var fs = File.Create(_svm))
        {
            new ConfigStreamerBinary(new Configuration()).Save(fs);
            fs.Write(new byte[20 * 4096], 0, 20 * 4096);
        }
    }

    public void Dispose() { Directory.Delete(_dir, true); }

    [Fact]
    public void BuildModelTrainsOnThePackagesTranscriptsAndWritesTheModelFolder()
    {
        int pages = ModelCompiler.TotalPages(new FileInfo(_svm).Length);
        using (var w = new BinaryWriter(File.Create(Path.Combine(_transcripts, "tapp_0.xt"))))
            ModelTests.MakeTranscript(pages, 1, 2, 3, 9).Save(w);
        // Another package's transcript is not picked up.
        using (var w = new BinaryWriter(File.Create(Path.Combine(_transcripts, "tother_0.xt"))))
            w.Write("not a transcript");

        string output = Path.Combine(_dir, "model");
        Streamer.BuildModel(_svm, _transcripts, output, Streamer.DefaultConnectionSpeedInKbps, ModelSettings.Default,
            new ModelCompilerProgressSink(), out long prefetchSize, out long totalSize);

        Assert.True(File.Exists(Path.Combine(output, ModelCompiler.ModelFilename)));
        Assert.Equal(new FileInfo(Path.Combine(output, "p.xs")).Length, prefetchSize);
        Assert.True(totalSize > prefetchSize);
    }

    [Fact]
    public void BuildModelWithoutTranscriptsFailsWithItsMessage()
    {
        var ex = Assert.Throws<NoTranscriptsException>(() => Streamer.BuildModel(_svm, _transcripts, Path.Combine(_dir, "model"),
            Streamer.DefaultConnectionSpeedInKbps, ModelSettings.Default, new ModelCompilerProgressSink(), out _, out _));
        Assert.Equal("Unable to build model - no transcripts were specified.", ex.Message);
    }
}
