using System;
using System.IO;
using System.Linq;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Config;

public class ConfigurationTests : IDisposable
{
    // A hand-written project: two layers (the second with an OS condition), files with sources,
    // registry keys and values, and one startup file.
    const string Xappl = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Configuration version=""10.18"">
  <StartupFiles>
    <StartupFile node=""@APPDIR@\app.exe"" tag=""app"" commandLine=""-run"" default=""True"" architecture=""AnyCpu"" />
  </StartupFiles>
  <Layers>
    <Layer name=""Default"">
      <Filesystem>
        <Directory name=""@APPDIR@"" isolation=""Full"" noSync=""False"">
          <File name=""app.exe"" isolation=""Full"" source=""{0}"" />
          <Directory name=""data"" isolation=""WriteCopy"" noSync=""False"">
            <File name=""readme.txt"" isolation=""Merge"" source=""{1}"" />
          </Directory>
        </Directory>
      </Filesystem>
      <Registry>
        <Key name=""@HKLM@"" isolation=""Merge"" noSync=""False"">
          <Key name=""Software"" isolation=""Merge"" noSync=""False"">
            <Key name=""Braretro"" isolation=""Full"" noSync=""False"">
              <Value name=""Mode"" isolation=""Full"" type=""String"" value=""fast"" />
              <Value name=""Count"" isolation=""Full"" type=""DWORD"" value=""7"" />
            </Key>
          </Key>
        </Key>
      </Registry>
    </Layer>
    <Layer name=""Win10"">
      <Condition variable=""OS"" operator=""GreaterEqual"" value=""Win10"" />
      <Filesystem>
        <Directory name=""@SYSTEM@"" isolation=""Merge"" noSync=""False"">
          <File name=""extra.dll"" isolation=""Full"" source=""{2}"" />
        </Directory>
      </Filesystem>
    </Layer>
  </Layers>
</Configuration>";

    readonly string _dir = Path.Combine(Path.GetTempPath(), "cfgtest_" + Guid.NewGuid().ToString("N"));

    public ConfigurationTests() { Directory.CreateDirectory(_dir); }

    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    string WriteFile(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    Configuration LoadSample()
    {
        string xappl = WriteFile("sample.xappl", string.Format(Xappl,
            WriteFile("app.bin", "MZ-app"), WriteFile("readme.txt", "hello"), WriteFile("extra.bin", "extra")));
        var config = new Configuration();
        config.Load(xappl);
        return config;
    }

    static void AssertSample(Configuration config)
    {
        Assert.Equal(new[] { "Default", "Win10" }, config.Layers.Select(l => l.Name).ToArray());
        Layer def = config.Layers["Default"];
        Assert.Equal("MZ-app", new StreamReader(def.Filesystem.GetFile(@"@APPDIR@\app.exe").CreateStream()).ReadToEnd());
        Assert.Equal(VirtualNodeIsolation.WriteCopy, def.Filesystem.GetDir(@"@APPDIR@\data").Isolation);
        Assert.Equal("hello", new StreamReader(def.Filesystem.GetFile(@"@APPDIR@\data\readme.txt").CreateStream()).ReadToEnd());
        Assert.Equal("fast", def.Registry.GetVal(@"@HKLM@\Software\Braretro\Mode").RegValue.ValueText);
        Assert.Equal(7u, def.Registry.GetVal(@"@HKLM@\Software\Braretro\Count").RegValue.UInt32Value);
        Layer win10 = config.Layers["Win10"];
        Assert.Equal("Win10", win10.Condition.Value);
        Assert.NotNull(win10.Filesystem.GetFile(@"@SYSTEM@\extra.dll"));
        StartupFile startup = config.StartupFiles.Single();
        Assert.Equal(@"@APPDIR@\app.exe", startup.FullPath);
        Assert.Equal("-run", startup.CommandLine);
        Assert.True(startup.Default);
    }

    [Fact]
    public void HandWrittenXapplLoadsAndSavesAndReloadsEqual()
    {
        Configuration config = LoadSample();
        AssertSample(config);

        string saved = Path.Combine(_dir, "saved.xappl");
        config.Save(saved);
        var reloaded = new Configuration();
        reloaded.Load(saved);

        AssertSample(reloaded);
        string savedAgain = Path.Combine(_dir, "saved2.xappl");
        reloaded.Save(savedAgain);
        Assert.Equal(File.ReadAllText(saved), File.ReadAllText(savedAgain));
    }

    [Fact]
    public void ConfigurationStreamsToBinaryAndBack()
    {
        Configuration config = LoadSample();
        using (var stm = new MemoryStream())
        {
            new ConfigStreamerBinary(config).Save(stm);
            stm.Position = 0;
            Configuration back = ConfigStreamerBinary.GetPackageConfig(stm, false, true);
            AssertSample(back);
        }
    }

    [Fact]
    public void XapplFromNewerFormatIsRefused()
    {
        string path = WriteFile("newer.xappl", "<?xml version=\"1.0\"?><Configuration version=\"11.0\"><Layers /></Configuration>");
        Assert.Throws<InvalidConfigException>(() => new Configuration().Load(path));
    }

    [Fact]
    public void UnixModeOnRegistryKeyIsRefused()
    {
        string path = WriteFile("bad.xappl", "<?xml version=\"1.0\"?><Configuration version=\"10.18\"><Layers><Layer name=\"Default\"><Registry>"
            + "<Key name=\"@HKLM@\" isolation=\"Merge\" noSync=\"False\"><Key name=\"A\" isolation=\"Full\" noSync=\"False\" unixMode=\"644\" /></Key>"
            + "</Registry></Layer></Layers></Configuration>");
        var ex = Assert.Throws<InvalidConfigException>(() => new Configuration().Load(path));
        Assert.IsType<InvalidDataException>(ex.InnerException);
    }

    [Fact]
    public void TruncatedBinaryConfigurationIsReportedCorrupt()
    {
        Configuration config = LoadSample();
        using (var stm = new MemoryStream())
        {
            new ConfigStreamerBinary(config).Save(stm);
            // The header's checksum range runs past the cut, which once looped forever.
            var cut = new MemoryStream(stm.ToArray(), 0, 64);
            Assert.Throws<InvalidDataException>(() => ConfigStreamerBinary.GetPackageConfig(cut, false, true));
        }
    }

    [Fact]
    public void ClearedIsolationOptionsSurviveSaveAndLoad()
    {
        string path = Path.Combine(_dir, "options.xappl");
        using (var config = new Configuration())
        {
            config.Output.BraretroExeOutputOptions.IsoOptions = BraretroExeOutputOptions.IsolationOption.None;
            config.Save(path);
        }
        using (var loaded = new Configuration())
        {
            loaded.Load(path);
            Assert.Equal(BraretroExeOutputOptions.IsolationOption.None, loaded.Output.BraretroExeOutputOptions.IsoOptions);
        }
    }

    [Fact]
    public void ShimTypesSurviveSaveAndLoad()
    {
        string path = Path.Combine(_dir, "shims.xappl");
        using (var config = new Configuration())
        {
            config.StartupShims.Add(@"@APPDIR@\__Xenocode\user.dll", "", OSArchitecture.x64, Shim.ShimType.User);
            config.StartupShims.Add(@"@APPDIR@\__Xenocode\script.dll", @"C:\start.cmd|false", OSArchitecture.x64, Shim.ShimType.Script);
            config.ShutdownShims.Add(@"@APPDIR@\__Xenocode\ad.dll", "App;corp;Admins", OSArchitecture.x64, Shim.ShimType.ActiveDirectory);
            config.Save(path);
        }
        using (var loaded = new Configuration())
        {
            loaded.Load(path);
            Assert.Equal(new[] { Shim.ShimType.Script, Shim.ShimType.User }, loaded.StartupShims.OrderBy(s => s.SourcePath).Select(s => s.Type).ToArray());
            Assert.Equal(Shim.ShimType.ActiveDirectory, loaded.ShutdownShims.Single().Type);
        }
    }

    [Fact]
    public void Sandbox20DeletionReachesLowerLayer()
    {
        Configuration config = LoadSample();
        string sandbox = Path.Combine(_dir, "sandbox");
        Directory.CreateDirectory(Path.Combine(sandbox, "META", "@SYSTEM@"));
        File.WriteAllText(Path.Combine(sandbox, "META", "@SYSTEM@", "extra.dll.__deleted__"), "");
        using (var bw = new BinaryWriter(File.Create(Path.Combine(sandbox, XSandbox.XSandboxName))))
        {
            bw.Write(XSandbox.XSandboxSignature);
            bw.Write(2);
            bw.Write(0);
        }

        Assert.True(SandboxMerge.Merge(sandbox, config, false));
        Assert.Null(config.Layers["Win10"].Filesystem.GetFile(@"@SYSTEM@\extra.dll"));
    }

    static string LayerXappl(string layerContent) =>
        "<?xml version=\"1.0\"?><Configuration version=\"10.18\"><Layers><Layer name=\"Default\">"
        + layerContent + "</Layer></Layers></Configuration>";

    [Fact]
    public void CompactServicesLoadWithAllTheirSubCollections()
    {
        const string attrs = "commandLine=\"s.exe\" friendlyName=\"S\" description=\"\" objectName=\"\" keepAlive=\"false\" start=\"AutoLoad\" type=\"16\" errorControl=\"1\"";
        string path = WriteFile("services.xappl", LayerXappl("<Services>"
            + "<Service name=\"one\" " + attrs + "><Dependencies><Dependency name=\"rpc\"/></Dependencies><RequiredPrivileges><Privilege name=\"SeDebug\"/></RequiredPrivileges></Service>"
            + "<Service name=\"two\" " + attrs + "><Dependencies><Dependency name=\"one\"/></Dependencies></Service>"
            + "</Services>"));
        var config = new Configuration();
        config.Load(path);

        Service[] services = config.Layers["Default"].Services.ToArray();
        Assert.Equal(new[] { "one", "two" }, services.Select(s => s.Name).ToArray());
        Assert.Equal("rpc", services[0].Dependencies.Single().Name);
        Assert.Equal("SeDebug", services[0].Privileges.Single().Name);
        Assert.Equal("one", services[1].Dependencies.Single().Name);
    }

    [Fact]
    public void BoolConditionWithClosedLeafChildrenKeepsBothChildren()
    {
        string path = WriteFile("condition.xappl", LayerXappl("<Condition variable=\"BOOL\" operator=\"OR\">"
            + "<Condition variable=\"OS\" operator=\"Equal\" value=\"Win7\"></Condition>"
            + "<Condition variable=\"OS\" operator=\"Equal\" value=\"Win8\"></Condition>"
            + "</Condition>"));
        var config = new Configuration();
        config.Load(path);

        var condition = Assert.IsType<LayerBoolCondition>(config.Layers["Default"].Condition);
        Assert.Equal(new[] { "Win7", "Win8" }, condition.Conditions.Select(c => c.Value).ToArray());
    }

    [Fact]
    public void OrLayerNamingAnOsWithNoLayerTakesAParent()
    {
        string path = WriteFile("oslayers.xappl", "<?xml version=\"1.0\"?><Configuration version=\"10.18\"><Layers><Layer name=\"Default\" />"
            + "<Layer name=\"Win7\"><Condition variable=\"BOOL\" operator=\"OR\">"
            + "<Condition variable=\"OS\" operator=\"Equal\" value=\"Win7\"></Condition>"
            + "<Condition variable=\"OS\" operator=\"Equal\" value=\"Vista\"></Condition>"
            + "<Condition variable=\"OS\" operator=\"Equal\" value=\"Win8\"></Condition>"
            + "</Condition></Layer><Layer name=\"Vista\" />"
            + "<Layer name=\"Win10\"><Condition variable=\"OS\" operator=\"Equal\" value=\"Win10\" /></Layer></Layers></Configuration>");
        var config = new Configuration();
        config.Load(path);
        Layer win7 = config.Layers["Win7"], win10 = config.Layers["Win10"];

        OSHelper.SetInheritLayer(config.Layers, win7, win10);

        Assert.Null(win7.Condition);
        var condition = Assert.IsType<LayerBoolCondition>(win10.Condition);
        Assert.Equal(new[] { "Win10", "Vista", "Win7" }, condition.Conditions.Select(c => c.Value).ToArray());
        Assert.Same(win10, OSHelper.GetInheritLayer(config.Layers, win7));
    }

    [Fact]
    public void MergingOsConfigsKeepsEachLayersOwnFileContent()
    {
        var osConfigs = new System.Collections.Generic.Dictionary<LayerOSCondition.OSValue, string>();
        foreach (var os in new[] { LayerOSCondition.OSValue.Win7, LayerOSCondition.OSValue.Win10 })
        {
            osConfigs[os] = WriteFile(os + ".xappl", LayerXappl("<Filesystem><Directory name=\"@APPDIR@\" isolation=\"Full\" noSync=\"False\">"
                + "<File name=\"app.exe\" isolation=\"Full\" source=\"" + WriteFile(os + ".bin", "built for " + os) + "\" /></Directory></Filesystem>"));
        }
        var common = new Configuration();
        common.SetConfigurationRootDirPath(Path.Combine(_dir, "merged"));
        // MoveFiles makes only the last folder level, so the layers' folders exist beforehand.
        foreach (string layer in new[] { "Default", "Default_Win7", "Default_Win10" })
            Directory.CreateDirectory(Path.Combine(_dir, "merged", "Files", layer, "@APPDIR@"));

        Merger.MergeOperatingSystems(new Braretro.Common.Utility.Progress(), common, osConfigs,
            new System.Collections.Generic.Dictionary<LayerOSCondition.OSValue, System.Collections.Generic.List<LayerOSCondition.OSValue>>());

        string[] contents = common.Layers.Skip(1)
            .Select(l => File.ReadAllText(l.Filesystem.GetFile(@"@APPDIR@\app.exe").SourcePath)).OrderBy(t => t).ToArray();
        Assert.Equal(new[] { "built for Win10", "built for Win7" }, contents);
    }

    [Fact]
    public void MergedPathKeepsSearchOrder()
    {
        Assert.Equal(@"C:\Tools;C:\App\bin;C:\Windows;C:\Extra",
            EnvironmentVariable.MergePaths(@"C:\Tools;C:\App\bin;C:\Windows", @"c:\app\bin;C:\Extra"));
    }

    [Fact]
    public void RetargetedShortcutLeavesItsOldStartupFile()
    {
        Configuration config = LoadSample();
        StartupFile first = config.StartupFiles.Single();
        var second = new StartupFile(config, @"@APPDIR@\data\readme.txt", "readme", "", false);
        var shortcut = new Shortcut(config.Layers["Default"], null) { Filename = "App", Target = first };

        shortcut.Target = second;

        // A stale entry here made first.ClearReferences() loop forever.
        Assert.DoesNotContain(shortcut, first.Shortcuts);
        Assert.Contains(shortcut, second.Shortcuts);
    }
}
