using System;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Snapshot;
using Xunit;

namespace Braretro.Tests.Common;

public class FileSnapshotTests : IDisposable
{
    // Snapshot roots are written with the recipe's folder tokens, as the settings file gives them.
    readonly string _root = @"@APPDATA@\snap-" + Guid.NewGuid().ToString("N");
    readonly string _dir;

    public FileSnapshotTests()
    {
        _dir = PathReplacer.RevertPath(_root);
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    FileSnapshot Snap(SnapshotSettings settings, LogManager logger)
    {
        var snap = new FileSnapshot(settings, logger, new Progress());
        using (var host = new ManagedHost())
        {
            snap.TakeSnapshot(host);
        }
        return snap;
    }

    [Fact]
    public void DeltaOfAFolderHoldsTheChangedAndNewFilesOnly()
    {
        File.WriteAllText(Path.Combine(_dir, "same.txt"), "kept");
        File.WriteAllText(Path.Combine(_dir, "changed.txt"), "before");
        var logger = new LogManager(LogManager.LogMode.None);
        var settings = new SnapshotSettings(logger);
        settings.FileRoots.Add(_root);

        var before = Snap(settings, logger);
        File.WriteAllText(Path.Combine(_dir, "changed.txt"), "after");
        File.WriteAllText(Path.Combine(_dir, "new.txt"), "new");
        var after = Snap(settings, logger);

        var recipe = new Configuration();
        after.ComputeDelta(before, recipe);

        var names = recipe.Layers.DefaultLayer.Filesystem.Files().Select(f => f.Name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "changed.txt", "new.txt" }, names);
    }
}
