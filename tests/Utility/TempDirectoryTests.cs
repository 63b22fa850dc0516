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
}
