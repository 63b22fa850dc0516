using System.IO;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Utility;

public class TempDirectoryTests
{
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
