using System.IO;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Utility;

public class TempDirectoryTests
{
    [Fact]
    public void CreatesAFolderAndRemovesItOnDispose()
    {
        string path;
        using (var dir = new TempDirectory())
        {
            path = dir.TempPath;
            Assert.True(Directory.Exists(path));
            File.WriteAllText(System.IO.Path.Combine(path, "a.txt"), "x");
        }
        Assert.False(Directory.Exists(path));
    }

    [Fact]
    public void TempDirAtAGivenPathUsesThatPathAndRemovesIt()
    {
        using var root = new TempDirectory();
        var path = Path.Combine(root.TempPath, "temp-1");
        using (var dir = new TempDir(path))
        {
            Assert.Equal(path, dir.Path);
            File.WriteAllText(Path.Combine(dir.Path, "part.svm"), "x");
        }
        Assert.False(Directory.Exists(path));
    }

    [Fact]
    public void TempFileStreamDeletesItsFileOnClose()
    {
        using var root = new TempDirectory();
        using (var stream = new TempFileStream(root.TempPath))
        {
            stream.WriteByte(1);
            Assert.Single(Directory.GetFiles(root.TempPath));
        }
        Assert.Empty(Directory.GetFiles(root.TempPath));
    }
}
