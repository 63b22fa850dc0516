using System.IO;
using System.Threading;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common;
using Xunit;

namespace Braretro.Tests.Studio;

public class BuildInfoTests
{
    [Fact]
    public void AFileEditedInPlaceUnderFilesAfterTheBuildAsksForANewBuild()
    {
        using var dir = new TempDirectory();
        using var config = new Configuration { OutputLocation = dir.TempPath, OutputFile = "app.svm" };
        config.Save(Path.Combine(dir.TempPath, "app.xappl"));
        File.WriteAllText(config.CalculatedOutputFilePath, "image");
        Directory.CreateDirectory(config.FilesRootPath);
        string file = Path.Combine(config.FilesRootPath, "settings.ini");
        File.WriteAllText(file, "a=1");
        BuildInfo.Write(config);
        Assert.False(BuildInfo.ShouldBuild(config));

        Thread.Sleep(50);
        File.WriteAllText(file, "a=2");
        Assert.True(BuildInfo.ShouldBuild(config));
    }
}
