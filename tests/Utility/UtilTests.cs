using System.IO;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Utility;

public class UtilTests
{
    [Fact]
    public void CommandLineSplitsLikeWindows()
    {
        Assert.Equal(new[] { @"C:\Program Files\a.exe", "-x", "say \"hi\"", @"c:\dir\" },
            Util.CommandLineToArgs(@"""C:\Program Files\a.exe"" -x ""say \""hi\"""" c:\dir\"));
    }

    [Fact]
    public void CopyStreamWithLengthStopsAtTheEndOfSource()
    {
        var target = new MemoryStream();
        Util.CopyStream(new MemoryStream(new byte[] { 1, 2, 3 }), target, 10);
        Assert.Equal(new byte[] { 1, 2, 3 }, target.ToArray());
    }

    [Fact]
    public void BlobRoundTripsThroughHex()
    {
        Assert.Equal("00AB10", Util.BlobToString(new byte[] { 0, 0xab, 0x10 }));
        Assert.Equal(new byte[] { 0, 0xab, 0x10 }, Util.StringToBlob("00ab10"));
    }

    [Fact]
    public void AlignsUpToTheBoundary()
    {
        Assert.Equal(65536, Util.AlignToNearest(1, 65536));
        Assert.Equal(65536, Util.AlignToNearest(65536, 65536));
    }

    [Fact]
    public void CancelledMessageComesFromTheResources()
    {
        Assert.Equal("The operation was cancelled by the user.", new UserCancelledException().Message);
    }

    [Fact]
    public void NoCaseComparerServesHashtables()
    {
        var table = new System.Collections.Hashtable(new EqualityCompareNoCase()) { { "PATH", 1 } };
        Assert.True(table.ContainsKey("path"));
        Assert.Contains("Abc", new CaseInsensativeHashSet { "aBC" });
    }
}
