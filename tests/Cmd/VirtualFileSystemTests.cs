using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Mount;
using Braretro.Cmd.VFS;
using Braretro.Common.Utility;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

public class VirtualFileSystemTests
{
    static VirtualFileSystem Create(string sandbox, out VirtualFilesystem fs, params string[] mountTargets)
    {
        var image = new Configuration();
        var layer = new Layer(image) { Name = "Default" };
        image.Layers.Add(layer);
        fs = layer.Filesystem;
        var mounts = new MountConfig();
        foreach (var target in mountTargets)
        {
            mounts.Mounts.Add(new MountPoint(new MountTarget { HostNative = Path.Combine(sandbox, "host") }, target));
        }
        return new VirtualFileSystem(sandbox, new List<VirtualFilesystem> { fs }, mounts);
    }

    [Fact]
    public void ListingWithAPrefixKeepsToTheMountsThatMatchIt()
    {
        using var tmp = new TempDirectory();
        var vfs = Create(tmp.TempPath, out _, @"@SYSDRIVE@\data\alpha", @"@SYSDRIVE@\data\beta");

        // Mount entries come back in the host's form of the path.
        Assert.Equal(new[] { PathReplacer.RevertPath(@"@SYSDRIVE@\data\alpha\") }, vfs.GetFilesAndDirectories(@"@SYSDRIVE@\data", "al"));
        Assert.Equal(2, vfs.GetFilesAndDirectories(@"@SYSDRIVE@\data", "").Count());
    }

    [Fact]
    public void ListingADirectoryTypedInAnotherCaseKeepsItsMounts()
    {
        using var tmp = new TempDirectory();
        var vfs = Create(tmp.TempPath, out _, @"@SYSDRIVE@\Data\alpha");

        Assert.Equal(new[] { PathReplacer.RevertPath(@"@SYSDRIVE@\Data\alpha\") }, vfs.GetFilesAndDirectories(@"@SYSDRIVE@\DATA", "al"));
    }

    [Fact]
    public void ListingLeavesAHiddenSubdirectoryOut()
    {
        using var tmp = new TempDirectory();
        var vfs = Create(tmp.TempPath, out var fs);
        fs.GetDir(@"@SYSDRIVE@\data\open", true, VirtualNodeIsolation.Merge);
        fs.GetDir(@"@SYSDRIVE@\data\secret", true, VirtualNodeIsolation.Hide);

        Assert.Equal(new[] { Path.Combine(@"@SYSDRIVE@\data", "open") + "\\" }, vfs.GetFilesAndDirectories(@"@SYSDRIVE@\data", ""));
    }

    [Fact]
    public void ADirectoryKnownOnlyToALayerExists()
    {
        using var tmp = new TempDirectory();
        var vfs = Create(tmp.TempPath, out var fs);
        fs.GetDir(@"@SYSDRIVE@\data\app", true, VirtualNodeIsolation.Full);

        Assert.True(vfs.DirectoryExists(@"@SYSDRIVE@\data\app"));
        Assert.False(vfs.DirectoryExists(@"@SYSDRIVE@\data\app\missing"));
    }
}
