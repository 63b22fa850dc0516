using System;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Utility;

public class LongFileTests
{
    [Fact]
    public void WritesReadsWalksCopiesMovesAndDeletes()
    {
        using var tmp = new TempDirectory();
        var sub = Path.Combine(tmp.TempPath, "a", "b");
        Assert.True(LongFile.CreateDirectory(sub, recursive: true));
        var file = Path.Combine(sub, "one.txt");
        using (var w = new StreamWriter(LongFile.Create(file)))
            w.Write("hello");
        using (var r = new StreamReader(LongFile.OpenRead(file)))
            Assert.Equal("hello", r.ReadToEnd());
        Assert.Equal(5, LongFile.GetFileSize(file));

        LongFile.CopyFile(file, Path.Combine(tmp.TempPath, "two.txt"));
        LongFile.Move(Path.Combine(tmp.TempPath, "two.txt"), Path.Combine(tmp.TempPath, "a", "three.txt"));
        Assert.Equal("hello", LongFile.ReadAllText(Path.Combine(tmp.TempPath, "a", "three.txt")));

        var all = LongFile.GetFiles(tmp.TempPath, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n);
        Assert.Equal(new[] { "one.txt", "three.txt" }, all);
        Assert.Equal(new[] { Path.Combine(tmp.TempPath, "a") }, LongFile.GetDirectories(tmp.TempPath));
        var top = LongFile.GetFilesAndDirectoriesEx(Path.Combine(tmp.TempPath, "a"), "*", SearchOption.TopDirectoryOnly, FileAttributes.Directory);
        Assert.Equal("three.txt", LongFile.GetFileName(top.Single().Path));

        Assert.True(LongFile.DeleteFile(file));
        Assert.False(LongFile.FileExists(file));
        Assert.True(LongFile.DeleteDirectory(Path.Combine(tmp.TempPath, "a")));
        Assert.False(LongFile.FileOrDirectoryExists(sub));
    }

    [Fact]
    public void FileTimesRoundTrip()
    {
        using var tmp = new TempDirectory();
        var file = Path.Combine(tmp.TempPath, "t.bin");
        LongFile.WriteAllText(file, "x");
        var modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        LongFile.SetFileTimes(file, modified, modified, modified);
        LongFile.GetFileTimes(file, out _, out _, out var read);
        Assert.Equal(modified, read);
        using (var stream = LongFile.OpenRead(file))
            LongFile.GetFileTimes(stream.SafeFileHandle, out _, out _, out read);
        Assert.Equal(modified, read);
    }

    [Fact]
    public void NonRecursiveCreateNeedsTheParent()
    {
        using var tmp = new TempDirectory();
        Assert.False(LongFile.CreateDirectory(Path.Combine(tmp.TempPath, "x", "y")));
        Assert.True(LongFile.CreateDirectory(Path.Combine(tmp.TempPath, "x")));
    }

    [Fact]
    public void DeleteOfMissingItemsFollowsTheFlags()
    {
        using var tmp = new TempDirectory();
        var missing = Path.Combine(tmp.TempPath, "gone");
        Assert.True(LongFile.DeleteDirectory(missing, recursive: true, ignoreNotExists: true));
        Assert.False(LongFile.DeleteDirectory(missing, true, false));
        Directory.CreateDirectory(Path.Combine(missing, "inner"));
        Assert.Throws<IOException>(() => LongFile.DeleteDirectory(missing, recursive: false));
        Assert.False(LongFile.DeleteDirectory(missing, recursive: false, throwOnFailure: false));
        Assert.True(LongFile.DeleteFile(Path.Combine(missing, "never-there.txt")));
    }
}
