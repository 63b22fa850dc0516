using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Braretro.Cmd;
using Braretro.Common.Utility;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

// Executable images: `build` of an application configuration and `export --type=exe`, both through
// braretro.exe, whose .config names the VM runtime stand-in (VmRuntimePath).
public class ExecutableImageTests : IDisposable
{
    private static readonly string TestsDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly byte[] Runtime = File.ReadAllBytes(Path.Combine(TestsDir, "VmRuntime.exe"));
    private readonly TempDirectory _dir = new TempDirectory();

    public void Dispose() => _dir.Dispose();

    private string In(params string[] parts) => Path.Combine(new[] { _dir.TempPath }.Concat(parts).ToArray());

    private (int Code, string Output) Braretro(string args)
    {
        // A copy of braretro.exe with the setting in its .config; MONO_PATH finds its assemblies.
        string exe = In("client", "braretro.exe");
        if (!File.Exists(exe))
        {
            Directory.CreateDirectory(In("client"));
            File.Copy(Path.Combine(TestsDir, "braretro.exe"), exe);
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(TestsDir, "braretro.exe.config")).Replace("<configuration>",
                "<configuration><appSettings><add key=\"VmRuntimePath\" value=\"" + Path.Combine(TestsDir, "VmRuntime.exe") + "\" /></appSettings>"));
        }
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        listener.Stop();
        var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dir.TempPath };
        info.EnvironmentVariables["MONO_PATH"] = TestsDir;
        info.EnvironmentVariables["TURBOROOT"] = In("root");
        // the setup cache (Exporter.SetupLayerCache) is under the temp folder
        info.EnvironmentVariables["TMPDIR"] = In("tmp");
        // No hub here; the setup program's download goes to a proxy on a closed local port, so its
        // fixed address is never called and the download fails at once, as offline.
        info.EnvironmentVariables["TURBODOMAIN"] = closed;
        info.EnvironmentVariables["http_proxy"] = info.EnvironmentVariables["https_proxy"] = closed;
        return PullTests.Run(info, "braretro " + args);
    }

    private string Svm(string name, string title)
    {
        File.WriteAllText(In(name + ".txt"), title);
        string path = In(name + ".svm");
        using var config = new Configuration();
        config.StandardMetadata.Title = title;
        config.Layers.DefaultLayer.Filesystem.GetFile(@"@APPDIR@\" + name + ".txt", true).SetSourcePath(In(name + ".txt"));
        using (var fs = File.Create(path))
            new ConfigStreamerBinary(config).Save(fs);
        return path;
    }

    private static void AssertStartsWithTheRuntime(string file)
    {
        var bytes = File.ReadAllBytes(file);
        Assert.True(bytes.Length > Runtime.Length);
        Assert.Equal(Runtime, bytes.Take(Runtime.Length));
    }

    [Fact]
    public void BuildOfAnApplicationWritesTheRuntimeThenItsConfiguration()
    {
        string xappl = In("hello.xappl");
        Guid id;
        File.WriteAllText(In("hello.txt"), "hello");
        using (var config = new Configuration())
        {
            config.ProjectType = ProjectTypeEnum.Application;
            config.StandardMetadata.Title = "Hello";
            config.Layers.DefaultLayer.Filesystem.GetFile(@"@APPDIR@\hello.txt", true).SetSourcePath(In("hello.txt"));
            config.Save(xappl);
            id = config.ConfigId;
        }

        var (code, output) = Braretro("build --name=alice/hello:1.0 \"" + xappl + "\"");

        Assert.True(code == 0, output);
        string image = Directory.GetFiles(In("root", "repo", "images"), "*.svm").Single();
        AssertStartsWithTheRuntime(image);
        using var read = ConfigurationLoader.GetFull(image);
        Assert.Equal(id, read.ConfigId);
        Assert.Equal("Hello", read.StandardMetadata.Title);
        Assert.NotNull(read.Layers.DefaultLayer.Filesystem.GetFile(@"@APPDIR@\hello.txt", false));
    }

    [Fact]
    public void ExportAsExeBuildsTheInstallerOnTheCachedSetupProgram()
    {
        foreach (var (name, file) in new[] { ("xvm:19.0.2", Svm("vm", "vm")), ("peltelor/base", Svm("base", "base")), ("alice/tool:2.1", Svm("tool", "Tool")) })
        {
            var (imported, text) = Braretro("import svm \"" + file + "\" --name=" + name);
            Assert.True(imported == 0, text);
        }
        string hash;
        using (var sha = SHA256.Create())
            hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(In("tool.svm"))).Select(b => b.ToString("x2")));
        string exported = In("out", "tool.exe");

        // nothing to download, nothing cached
        var (failed, message) = Braretro("export --type=exe alice/tool \"" + exported + "\"");
        Assert.NotEqual(0, failed);
        Assert.Contains("Couldn't download setup file", message);

        Directory.CreateDirectory(In("tmp", "BraretroExeBase"));
        File.Copy(Path.Combine(TestsDir, "BraretroSetup", "braretro-setup.exe"), In("tmp", "BraretroExeBase", "braretro-setup.exe"));
        var (code, output) = Braretro("export --type=exe alice/tool \"" + exported + "\"");

        Assert.True(code == 0, output);
        AssertStartsWithTheRuntime(exported);
        using var read = ConfigurationLoader.GetFull(exported);
        using var tool = ConfigurationLoader.GetFull(In("tool.svm"));
        Assert.Equal(tool.ConfigId, read.ConfigId);
        Assert.Equal("Tool", read.StandardMetadata.Title);
        Assert.NotNull(read.Layers.DefaultLayer.Filesystem.GetFile(@"@APPDIR@\images\" + hash + ".svm", false));
        Assert.NotNull(read.Layers.DefaultLayer.Filesystem.GetFile(@"@APPDIR@\after-install-commands.txt", false));
        var setup = read.StartupFiles.GetDefaultFile();
        Assert.Equal(@"@APPDIR@\braretro-setup.exe", setup.FullPath);
        Assert.Contains("--app-title=Tool", setup.CommandLine);
    }

    [Fact]
    public void TheSetupProgramIsKeptWhenItsServerSendsNoLength()
    {
        var setup = new byte[] { 1, 2, 3, 4, 5 };
        using var server = new Braretro.Tests.Shared.TestHttpServer((ctx, n) =>
        {
            ctx.Response.SendChunked = true; // no Content-Length
            ctx.Response.OutputStream.Write(setup, 0, setup.Length);
            ctx.Response.Close();
        });

        var file = DownloadSetupLayer.GetLatest(new Uri(server.Root, "braretro-setup.exe"), In("cache"));

        Assert.Equal(setup, File.ReadAllBytes(file));
    }
}
