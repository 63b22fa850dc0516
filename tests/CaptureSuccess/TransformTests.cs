using System;
using System.IO;
using System.Linq;
using PelvaZa.Config;
using TelvoVex.CaptureSuccess.Controls;
using TelvoVex.CaptureSuccess.Transforms;
using Xunit;

namespace Braretro.Tests.CaptureSuccess;

[Collection("ImportLog")]
public class TransformTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "capture_" + Guid.NewGuid().ToString("N"));

    public TransformTests() { Directory.CreateDirectory(_dir); }

    public void Dispose() { Directory.Delete(_dir, true); }

    // A capture with one default startup file, backed by a real file on disk.
    Configuration Capture(string startupPath)
    {
        var config = new Configuration();
        string source = Path.Combine(_dir, startupPath.Substring(startupPath.LastIndexOf('\\') + 1));
        File.WriteAllText(source, "MZ");
        config.Layers.DefaultLayer.Filesystem.GetFile(startupPath, true).SetSourcePath(source);
        config.StartupFiles.Add(new StartupFile(config, startupPath, "app", "", true));
        return config;
    }

    [Fact]
    public void Office2010CaptureIsTransformedAndItsPageIsolatesTypelibs()
    {
        var config = Capture(@"@PROGRAMFILESX86@\Microsoft Office\OFFICE14\WINWORD.EXE");
        var reg = config.Layers.DefaultLayer.Registry;
        reg.GetKey(@"@HKLM@\Software\Classes\Typelib\{00020905}\8.5\0\win32", true).GetValue("", true).StringValue =
            @"@PROGRAMFILESX86@\Microsoft Office\OFFICE14\MSWORD.OLB";
        reg.GetKey(@"@HKLM@\Software\Classes\Typelib\{00000000}\1.0", true).GetValue("", true).StringValue = "other";

        Page page = Assert.Single(Transformer.ApplyTransforms(config).ToList());

        Assert.True(config.VirtualMachine.LaunchChildProcsAsUser);
        Assert.Contains(config.VirtualMachine.ChildProcessVirtualization.Exceptions, e => e.Name == "splwow64.exe");
        Assert.Equal(3, page.Children.OfType<RadioButton>().Count());
        page.OnPageComplete(new PageCompleteEventArgs());
        Assert.Equal(VirtualNodeIsolation.WriteCopy, reg.GetKey(@"@HKLM@\Software\Classes\Typelib\{00020905}\8.5").Isolation);
        Assert.NotEqual(VirtualNodeIsolation.WriteCopy, reg.GetKey(@"@HKLM@\Software\Classes\Typelib\{00000000}").Isolation);
    }

    [Fact]
    public void Win10ApiSetFilesMoveToALayerForOlderWindows()
    {
        var config = Capture(@"@APPDIR@\app.exe");
        var fs = config.Layers.DefaultLayer.Filesystem;
        fs.GetFile(@"@SYSTEM@\api-ms-win-core-file-l1-2-0.dll", true);
        fs.GetFile(@"@SYSTEM@\kernel32.dll", true);
        config.Layers.DefaultLayer.Registry.GetKey(
            @"@HKLM@\Software\Microsoft\Windows\CurrentVersion\SideBySide\Winners\x86_microsoft-windows-ucrt_31bf", true);
        var transform = new Win10SystemFilesTransform();
        Assert.True(transform.IsNeededForConfig(config));

        transform.DoTransform(config, out Page page);

        Assert.Null(page);
        Layer moved = config.Layers["Pre-Win10-System-Files"];
        Assert.True(moved.Condition.Test(new EnvironmentStats(null, new Version(6, 1), null)));
        Assert.False(moved.Condition.Test(new EnvironmentStats(null, new Version(10, 0, 19045), null)));
        Assert.NotNull(moved.Filesystem.GetFile(@"@SYSTEM@\api-ms-win-core-file-l1-2-0.dll"));
        Assert.Null(fs.GetFile(@"@SYSTEM@\api-ms-win-core-file-l1-2-0.dll"));
        Assert.NotNull(fs.GetFile(@"@SYSTEM@\kernel32.dll"));
        Assert.NotNull(moved.Registry.GetKey(@"@HKLM@\Software\Microsoft\Windows\CurrentVersion\SideBySide\Winners\x86_microsoft-windows-ucrt_31bf"));
    }

    [Fact]
    public void JDEdwardsCaptureGetsMergedInstallAndIcuucHidingLayer()
    {
        var config = Capture(@"@PROGRAMFILESX86@\JDEdwards\B7\system\Bin32\oexplore.exe");
        config.Layers.DefaultLayer.Filesystem.GetDir(@"@PROGRAMFILESX86@\JDEdwards\B7").Isolation = VirtualNodeIsolation.Full;
        var transform = new JDEdwardsTransform();
        Assert.True(transform.IsNeededForConfig(config));

        transform.DoTransform(config, out Page page);

        Assert.Equal(VirtualNodeIsolation.Merge, config.Layers.DefaultLayer.Filesystem.GetDir(@"@PROGRAMFILESX86@\JDEdwards\B7").Isolation);
        Layer compat = config.Layers["hide-icuuc.dll"];
        Assert.Equal(LayerCondition.Operator.DoesNotExist, compat.Condition.Op);
        Assert.Equal(VirtualNodeIsolation.Hide, compat.Filesystem.GetFile(@"@SYSWOW64@\icuuc.dll").Isolation);
        string saved = Path.Combine(_dir, "jde.xappl");
        config.Save(saved);
        var reloaded = new Configuration();
        reloaded.Load(saved);
        Assert.Equal(LayerCondition.Operator.DoesNotExist, reloaded.Layers["hide-icuuc.dll"].Condition.Op);
    }

    [Fact]
    public void SapLogonBecomesTheDefaultAndNamedObjectsAreShared()
    {
        var config = Capture(@"@PROGRAMFILESX86@\SAP\FrontEnd\SapGui\saplogon.exe");
        config.StartupFiles.First().Default = false;
        var transform = new SAPTransform();
        Assert.True(transform.IsNeededForConfig(config));

        transform.DoTransform(config, out Page page);

        Assert.True(config.StartupFiles.First().Default);
        Assert.False(config.NamedObjectIsolation.Enabled);
        Assert.Contains(config.NamedObjectIsolation.ExceptionList, e => e.Regex == "SAP");
    }

    [Fact]
    public void ExcelResiliencyKeyIsCreatedUnderEachOfficeVersion()
    {
        var config = new Configuration();
        var reg = config.Layers.DefaultLayer.Registry;
        reg.GetKey(@"@HKCU@\Software\Microsoft\Office\14.0", true);
        reg.GetKey(@"@HKCU@\Software\Microsoft\Office\Common", true);
        var transform = new ExcelAddInTransform();
        Assert.True(transform.IsNeededForConfig(config));

        transform.DoTransform(config, out Page page);

        Assert.Equal(VirtualNodeIsolation.Full, reg.GetKey(@"@HKCU@\Software\Microsoft\Office\14.0\Excel\Resiliency").Isolation);
        Assert.Null(reg.GetKey(@"@HKCU@\Software\Microsoft\Office\Common\Excel"));
    }

    [Fact]
    public void ClickToRunStartupFilesAreFlattenedAndFiltered()
    {
        var config = Capture(@"@PROGRAMFILESX86@\Microsoft Office\root\Office16\WINWORD.EXE");
        config.StartupFiles.Add(new StartupFile(config, @"@PROGRAMFILESX86@\Microsoft Office\root\Office16\SETLANG.EXE", "setlang", "", false));
        config.Layers.DefaultLayer.Registry.GetKey(@"@HKLM@\Software\Microsoft\Office\16.0\Word", true);
        config.Save(Path.Combine(_dir, "o365.xappl"));
        var transform = new Office365ImportTransform();

        transform.DoTransform(config, out Page page);

        StartupFile word = Assert.Single(config.StartupFiles);
        Assert.Equal(@"@PROGRAMFILESX86@\Microsoft Office\Office16\WINWORD.EXE", word.FullPath);
        Assert.False(word.Default);
        Assert.Contains(config.NamedObjectIsolation.ExceptionList, e => e.Regex == "clicktorun_pipeline16");
        Assert.Equal(VirtualNodeIsolation.WriteCopy, config.Layers.DefaultLayer.Registry.GetKey(@"@HKLM@\Software\Microsoft\Office\16.0\Word").Isolation);
    }
}
