using System;
using System.IO;
using Braretro.Common.Utility;
using Microsoft.Win32;
using PelvaZa.Config;
using TelvoVex.Common;
using Xunit;

namespace Braretro.Tests.Common;

// Folder tokens resolve to nothing off Windows: the test points them at a folder of its own for
// the whole process, so nothing else runs meanwhile.
[CollectionDefinition("PathMappings", DisableParallelization = true)]
public class PathMappingsCollection { }

[Collection("PathMappings")]
public class ConfigExporterTests : IDisposable
{
    // A layer for this host (a file, a key with two values) and one whose condition this host
    // does not meet.
    const string Xappl = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Configuration version=""10.18"">
  <Layers>
    <Layer name=""Default"">
      <Filesystem>
        <Directory name=""@APPDATA@"" isolation=""Merge"" noSync=""False"">
          <File name=""app.txt"" isolation=""Full"" source=""{0}"" />
        </Directory>
      </Filesystem>
      <Registry>
        <Key name=""@HKCU@"" isolation=""Merge"" noSync=""False"">
          <Key name=""Software"" isolation=""Merge"" noSync=""False"">
            <Key name=""{1}"" isolation=""Full"" noSync=""False"">
              <Value name=""Mode"" isolation=""Full"" type=""String"" value=""fast"" />
              <Value name=""Count"" isolation=""Full"" type=""DWORD"" value=""7"" />
            </Key>
          </Key>
        </Key>
      </Registry>
    </Layer>
    <Layer name=""OnlyXP"">
      <Condition variable=""OS"" operator=""Equal"" value=""WinXP"" />
      <Filesystem>
        <Directory name=""@APPDATA@"" isolation=""Merge"" noSync=""False"">
          <File name=""xp.txt"" isolation=""Full"" source=""{0}"" />
        </Directory>
      </Filesystem>
    </Layer>
  </Layers>
</Configuration>";

    readonly string _dir = Path.Combine(Path.GetTempPath(), "export_" + Guid.NewGuid().ToString("N"));
    readonly string _name = "export-" + Guid.NewGuid().ToString("N");

    public ConfigExporterTests()
    {
        Directory.CreateDirectory(_dir);
        PathReplacer.AssignEnvironmentMappings(Path.Combine(_dir, "host"), EnvironmentStats.FromHost());
    }

    public void Dispose()
    {
        PathReplacer.RevertEnvironmentMappings();
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _name, false);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void ExportsTheLayersThatMeetThisHost()
    {
        string source = Path.Combine(_dir, "app.bin");
        File.WriteAllText(source, "exported");
        string target = PathReplacer.RevertPath(PathReplacer.TokenAppData);
        string xappl = Path.Combine(_dir, "export.xappl");
        File.WriteAllText(xappl, string.Format(Xappl, source, _name));
        var config = new Configuration();
        config.Load(xappl);
        var status = new Progress();

        // Service installs (none here) and the privilege calls are Windows's; the rest runs here.
        ConfigExporter.Export(config, status);

        Assert.False(status.Exception);
        Assert.True(status.Ended);
        Assert.Equal("exported", File.ReadAllText(Path.Combine(target, "app.txt")));
        Assert.False(File.Exists(Path.Combine(target, "xp.txt")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + _name))
        {
            Assert.Equal("fast", key.GetValue("Mode"));
            Assert.Equal(7, key.GetValue("Count"));
            Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Count"));
        }
    }
}
