using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Braretro.Common.Utility;
using Microsoft.Win32;
using PelvaZa.Config;
using TelvoVex.Common.Snapshot;
using Xunit;

namespace Braretro.Tests.StudioUI;

public class SnapshotTests
{
    // The snapshot classes find their settings and the scanner (payload/x64) from the program's
    // entry assembly, which a test runner lacks: the capture runs in a domain whose entry assembly
    // is a program copied into app/bin (the scanner's, which without "server" only prints its
    // usage), with the test's own settings beside it. Off Windows the
    // recipe's folder tokens resolve to nothing: there they stand for folders under host/.
    [Fact]
    public void AFileAndAValueAddedBetweenBeforeAndAfterAreInTheConfiguration()
    {
        using var tmp = new TempDirectory();
        var name = "snap-" + Guid.NewGuid().ToString("N");
        var key = @"Software\" + name;
        try
        {
            var host = Path.Combine(tmp.TempPath, "host");
            Directory.CreateDirectory(Path.Combine(host, "@APPDATA@", name));
            var bin = Path.Combine(tmp.TempPath, "app", "bin");
            var payload = Path.Combine(tmp.TempPath, "app", "payload", "x64");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(payload);
            var scanner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "payload", "x64", "SnapshotScanner.exe");
            File.Copy(scanner, Path.Combine(payload, "SnapshotScanner.exe"));
            File.Copy(scanner, Path.Combine(bin, "Program.exe"));
            File.WriteAllText(Path.Combine(bin, "SnapshotSettings_21.xml"),
                $"<SnapshotSettings><Filesystem><Root path=\"@APPDATA@\\{name}\" /></Filesystem>" +
                $"<Registry><Root path=\"@HKCU@\\{key}\" /></Registry></SnapshotSettings>");
            var output = Path.Combine(tmp.TempPath, "out");
            Directory.CreateDirectory(output);

            // The domain is left to the process's end: unloading a domain can crash Mono.
            var domain = AppDomain.CreateDomain("studio", null, AppDomain.CurrentDomain.SetupInformation);
            domain.ExecuteAssembly(Path.Combine(bin, "Program.exe"));
            domain.SetData("host", host);
            domain.SetData("watched", Path.Combine(host, "@APPDATA@", name));
            domain.SetData("key", key);
            domain.SetData("output", output);
            domain.DoCallBack(Capture);
            Assert.Equal(new[] { "added.txt" }, (string[])domain.GetData("files"));
            Assert.Equal(new[] { "added" }, (string[])domain.GetData("values"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(output, "Files", "Default", "@APPDATA@", name, "added.txt")));
            Assert.Contains("added.txt", File.ReadAllText(Path.Combine(output, "Snapshot.xappl")));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }
    }

    // As SnapshotControl takes it: before, then after into the project's configuration, saved.
    static void Capture()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            PathReplacer.AssignEnvironmentMappings((string)AppDomain.CurrentDomain.GetData("host"), EnvironmentStats.FromHost());
        var watched = (string)AppDomain.CurrentDomain.GetData("watched");
        var key = (string)AppDomain.CurrentDomain.GetData("key");
        var output = (string)AppDomain.CurrentDomain.GetData("output");
        File.WriteAllText(Path.Combine(watched, "kept.txt"), "old");
        using (var k = Registry.CurrentUser.CreateSubKey(key))
            k.SetValue("kept", "old");
        using var logger = new TelvoVex.Common.Logging.LogManager(TelvoVex.Common.Logging.LogManager.LogMode.None);
        var before = Snapshot.GetInitialSnapshotObj(EnvironmentStats.FromHost(), logger);
        before.SnapBefore(true);
        File.WriteAllText(Path.Combine(watched, "added.txt"), "new");
        using (var k = Registry.CurrentUser.CreateSubKey(key))
            k.SetValue("added", "new");
        var config = new Configuration();
        var after = Snapshot.GetFinalSnapshotObj(EnvironmentStats.FromHost(), before, config, logger);
        after.SnapAfter(output, true);
        config.Save(Path.Combine(output, "Snapshot.xappl"));
        var layer = config.Layers.DefaultLayer;
        AppDomain.CurrentDomain.SetData("files", layer.Filesystem.Files().Select(f => f.Name).ToArray());
        AppDomain.CurrentDomain.SetData("values", layer.Registry.GetKey(@"@HKCU@\" + key).Items.Select(v => v.Name).ToArray());
    }
}
