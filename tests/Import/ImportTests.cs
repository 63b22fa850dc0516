using System;
using System.IO;
using System.IO.Compression;
using PelvaZa.Config;
using PelvaZa.Import;
using Xunit;

namespace Braretro.Tests.Import;

// ImportLog is one log for the process: the tests that import run one at a time.
[Collection("ImportLog")]
public class ImportTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));
    private readonly string _src;
    private readonly string _out;

    public ImportTests()
    {
        _src = Path.Combine(_dir, "src");
        _out = Path.Combine(_dir, "out");
        Directory.CreateDirectory(_src);
        Directory.CreateDirectory(_out);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private string Write(string relativePath, string text)
    {
        string path = Path.Combine(_src, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ThinAppProjectFolderIsImported()
    {
        string package = Write("Package.ini",
            "[BuildOptions]\r\nCapturedUsingVersion=4.7.3\r\n\r\n" +
            "[Acme.exe]\r\nSource=%ProgramFilesDir%\\Acme.exe\r\nVersion.Title=Acme\r\n");
        Write(Path.Combine("%ProgramFilesDir%", "Acme.exe"), "MZ");
        Write("HKEY_LOCAL_MACHINE.txt",
            "isolation_full HKEY_LOCAL_MACHINE\\Software\\Acme\r\n" +
            "  Value=Name\r\n  REG_SZ=Hello#00\r\n" +
            "  Value=Count\r\n  REG_DWORD=#2a 00 00 00\r\n\r\n");
        Assert.True(ImportThinstall.Verify(package));

        using (var config = new Configuration())
        {
            Assert.True(ImportThinstall.DoImport(config, package, _out, null), ImportLog.GetFinalLog());

            Layer layer = config.Layers.DefaultLayer;
            VirtualFileNode exe = layer.Filesystem.GetFile(@"@PROGRAMFILESX86@\Acme.exe", false);
            Assert.NotNull(exe);
            Assert.Equal("MZ", File.ReadAllText(exe.SourcePath));

            VirtualKeyNode key = layer.Registry.GetKey(@"@HKLM@\Software\Acme", false);
            Assert.Equal("Hello", key.GetValue("Name", false).StringValue);
            Assert.Equal(42u, key.GetValue("Count", false).UInt32Value);

            StartupFile startup = config.StartupFiles.GetStartupFileFromPath(@"@PROGRAMFILESX86@\Acme.exe");
            Assert.NotNull(startup);
            Assert.Equal("Acme", config.StandardMetadata.Title);
            Assert.True(File.Exists(Path.Combine(_out, "Import.xappl")));
        }
    }

    [Fact]
    public void AxtFileIsImported()
    {
        Write("acme.exe", "MZ");
        string axt = Write("acme.axt",
            "AXT_FILE 3.1\r\n" +
            "[File Copy]\r\nSource=%SOURCE_PATH%/acme.exe\r\nTarget=%*PROGRAMFILES%/acme.exe\r\n\r\n" +
            "[Registry Value Create]\r\nKey=HKEY_LOCAL_MACHINE\\Software\\Acme\r\nName=Level\r\nType=dword\r\nValue=0x10\r\n\r\n" +
            "[Shortcut Add]\r\nLink File Path=%*PROGRAMS%\\Acme.lnk\r\nEXE Path=%*PROGRAMFILES%\\acme.exe\r\nCommand-Line=/start\r\n\r\n");
        Assert.True(ImportAxt.Verify(axt));

        using (var config = new Configuration())
        {
            Assert.True(ImportAxt.DoImport(config, axt, _out, null), ImportLog.GetFinalLog());

            Layer layer = config.Layers.DefaultLayer;
            VirtualFileNode exe = layer.Filesystem.GetFile(@"@PROGRAMFILESX86@\acme.exe", false);
            Assert.NotNull(exe);
            Assert.Equal("MZ", File.ReadAllText(exe.SourcePath));

            VirtualKeyNode key = layer.Registry.GetKey(@"@HKLM@\Software\Acme", false);
            Assert.Equal(16u, key.GetValue("Level", false).UInt32Value);

            StartupFile startup = config.StartupFiles.GetStartupFileFromPath(@"@PROGRAMFILESX86@\acme.exe");
            Assert.NotNull(startup);
            Shortcut shortcut = layer.Shortcuts.GetNodeFromPath(@"@PROGRAMS@\Acme.lnk", false);
            Assert.Same(startup, shortcut.Target);
            Assert.Equal("/start", shortcut.Arguments);
        }
    }

    [Fact]
    public void ThinAppEntryWithCommandLineButNoSourceIsSkipped()
    {
        string package = Write("Package.ini",
            "[BuildOptions]\r\nCapturedUsingVersion=4.7.3\r\n\r\n" +
            "[Acme.exe]\r\nSource=%ProgramFilesDir%\\Acme.exe\r\n\r\n" +
            "[Acme Tool]\r\nCommandLine=\"%ProgramFilesDir%\\Acme.exe\" /tool\r\n");
        Write(Path.Combine("%ProgramFilesDir%", "Acme.exe"), "MZ");

        using (var config = new Configuration())
        {
            Assert.True(ImportThinstall.DoImport(config, package, _out, null), ImportLog.GetFinalLog());
            Assert.NotNull(config.StartupFiles.GetStartupFileFromPath(@"@PROGRAMFILESX86@\Acme.exe"));
        }
    }

    [Fact]
    public void AppVPackageWithFolderEntriesIsImported()
    {
        string package = Path.Combine(_src, "Acme.appv");
        using (var zip = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
        {
            zip.CreateEntry("Root/");
            zip.CreateEntry("Root/VFS/");
            zip.CreateEntry("Root/VFS/ProgramFilesX86/");
            foreach (var entry in new[]
            {
                new[] { "AppxManifest.xml", "<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\" />" },
                new[] { "FilesystemMetadata.xml", "<Metadata xmlns=\"http://schemas.microsoft.com/appv/2010/FilesystemMetadata\"><Filesystem Root=\"C:\\Program Files\\Acme\" /></Metadata>" },
                new[] { "Root/VFS/ProgramFilesX86/Acme.exe", "MZ" },
            })
            {
                using (var writer = new StreamWriter(zip.CreateEntry(entry[0]).Open()))
                {
                    writer.Write(entry[1]);
                }
            }
        }

        using (var config = new Configuration())
        {
            Assert.True(ImportAppV.DoImport(config, package, _out, null), ImportLog.GetFinalLog());
            VirtualFileNode exe = config.Layers.DefaultLayer.Filesystem.GetFile(@"@PROGRAMFILESX86@\Acme.exe", false);
            Assert.NotNull(exe);
            Assert.Equal("MZ", File.ReadAllText(exe.SourcePath));
            Assert.False(Directory.Exists(Path.Combine(_out, "Acme.tmp")));
        }
    }

    [Fact]
    public void AppVPackagesImportedOneAfterTheOtherEachUseTheirOwnRoot()
    {
        foreach (string name in new[] { "Acme", "Bolt" })
        {
            string package = Path.Combine(_src, name + ".appv");
            using (var zip = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
            {
                foreach (var entry in new[]
                {
                    new[] { "AppxManifest.xml", "<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\"><appv:Applications><appv:Application Id=\"" + name + "\"><appv:Target>[{AppVPackageRoot}]\\" + name + ".exe</appv:Target></appv:Application></appv:Applications></Package>" },
                    new[] { "FilesystemMetadata.xml", "<Metadata xmlns=\"http://schemas.microsoft.com/appv/2010/FilesystemMetadata\"><Filesystem Root=\"C:\\Program Files\\" + name + "\" /></Metadata>" },
                })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entry[0]).Open()))
                    {
                        writer.Write(entry[1]);
                    }
                }
            }

            using (var config = new Configuration())
            {
                Assert.True(ImportAppV.DoImport(config, package, Directory.CreateDirectory(Path.Combine(_out, name)).FullName, null), ImportLog.GetFinalLog());
                Assert.EndsWith(@"Program Files\" + name + @"\" + name + ".exe", Assert.Single(config.StartupFiles).FullPath);
            }
        }
    }

    [Fact]
    public void AxtMultiStringValueIsSplitOnWholeBytes()
    {
        string axt = Write("acme.axt",
            "AXT_FILE 3.1\r\n" +
            "[Registry Value Create]\r\nKey=HKEY_LOCAL_MACHINE\\Software\\Acme\r\nName=List\r\nType=multi string\r\n" +
            "Value=54 4F 50 00 41 00 00 00\r\n\r\n");

        using (var config = new Configuration())
        {
            Assert.True(ImportAxt.DoImport(config, axt, _out, null), ImportLog.GetFinalLog());

            string[] list = config.Layers.DefaultLayer.Registry.GetKey(@"@HKLM@\Software\Acme", false).GetValue("List", false).StringArrayValue;
            Assert.Equal("TOP", list[0]);
            Assert.Equal("A", list[1]);
        }
    }

    [Fact]
    public void AxtRegistryRootInLowercaseIsImported()
    {
        string axt = Write("acme.axt",
            "AXT_FILE 3.1\r\n" +
            "[Registry Value Create]\r\nKey=hkey_local_machine\\Software\\Acme\r\nName=Level\r\nType=dword\r\nValue=0x10\r\n\r\n");

        using (var config = new Configuration())
        {
            Assert.True(ImportAxt.DoImport(config, axt, _out, null), ImportLog.GetFinalLog());
            Assert.Equal(16u, config.Layers.DefaultLayer.Registry.GetKey(@"@HKLM@\Software\Acme", false).GetValue("Level", false).UInt32Value);
        }
    }

    [Fact]
    public void AxtFileCopyFromOutsideTheScriptFolderIsRefused()
    {
        File.WriteAllText(Path.Combine(_dir, "secret.txt"), "x");
        string axt = Write("acme.axt",
            "AXT_FILE 3.1\r\n" +
            "[File Copy]\r\nSource=%SOURCE_PATH%/../secret.txt\r\nTarget=%*PROGRAMFILES%/secret.txt\r\n\r\n");

        using (var config = new Configuration())
        {
            Assert.True(ImportAxt.DoImport(config, axt, _out, null));
            Assert.Null(config.Layers.DefaultLayer.Filesystem.GetFile(@"@PROGRAMFILESX86@\secret.txt", false));
            Assert.Contains("Invalid property: Source", ImportLog.GetFinalLog());
        }
    }

    [Fact]
    public void AxtLineOutsideASectionFailsTheImport()
    {
        string axt = Write("bad.axt", "AXT_FILE 3.1\r\nnot a section\r\n");

        using (var config = new Configuration())
        {
            Assert.False(ImportAxt.DoImport(config, axt, _out, null));
            Assert.Contains("Invalid section: not a section", ImportLog.GetFinalLog());
        }
    }

    [Fact]
    public void AxtVersionMustMatchExactly()
    {
        Assert.False(ImportAxt.Verify(Write("v.axt", "AXT_FILE 3.10\r\n")));
        Assert.Contains("3.10", ImportLog.GetFinalLog());
    }

    [Fact]
    public void LogMessageWithoutArgumentsKeepsItsBraces()
    {
        ImportLog.Reset();
        ImportLog.LogWarning("set {x}");
        ImportLog.LogError("{0} failed", "step");

        string log = ImportLog.GetFinalLog();
        Assert.Contains("set {x}", log);
        Assert.Contains("step failed", log);
        Assert.Contains("1 warning(s) and 1 error(s)", log);
    }
}
