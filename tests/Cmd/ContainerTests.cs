using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Braretro.Cmd;
using Braretro.Common.Utility;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

/// <summary>
/// A root whose repository holds a VM image, the base image and test/app (empty configurations), with
/// the VM stand-in as the debug runtime; the Hub is a closed port on this machine.
/// </summary>
public class ContainerRoot : IDisposable
{
    static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "braretro.exe");
    readonly TempDirectory _dir = new TempDirectory();
    readonly System.Collections.Generic.List<int> _runs = new System.Collections.Generic.List<int>();

    public string Root => Path.Combine(_dir.TempPath, "Root"); // a root whose path has capitals

    /// <summary>The Hub the verbs talk to; by default a closed port.</summary>
    public string Hub { get; set; } = "http://127.0.0.1:1/";

    public ContainerRoot()
    {
        var svm = Path.Combine(_dir.TempPath, "empty.svm");
        using (var fs = File.Create(svm))
        {
            new ConfigStreamerBinary(new Configuration()).Save(fs);
        }
        foreach (var name in new[] { "xvm:12.0.1", "peltelor/base", "peltelor/clean", "test/app" })
            Run("import svm -n " + name + " \"" + svm + "\"");
        Run("config --debug-vm-path=\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VmRuntime.exe") + "\"");
    }

    public Process Start(string args)
    {
        var info = new ProcessStartInfo("mono", $"\"{ExePath}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["TURBOROOT"] = Root;
        info.EnvironmentVariables["TURBODOMAIN"] = Hub;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["SystemDrive"] = "C:"; // a container's C:\ (Windows sets it)
        return Process.Start(info);
    }

    /// <summary>Output and error of a verb, read on threads of their own (the thread pool is the code's).</summary>
    public static (int Code, string Output) Wait(Process process, string args)
    {
        string output = null, error = null;
        var readers = new[] { new Thread(() => output = process.StandardOutput.ReadToEnd()), new Thread(() => error = process.StandardError.ReadToEnd()) };
        foreach (var reader in readers) reader.Start();
        if (!process.WaitForExit(120000))
        {
            process.Kill();
            Assert.Fail("braretro " + args + " did not end");
        }
        foreach (var reader in readers) reader.Join();
        return (process.ExitCode, output + error);
    }

    public string Run(string args, int expectedCode = 0)
    {
        using var process = Start(args);
        var (code, output) = Wait(process, args);
        Assert.True(code == expectedCode, "braretro " + args + " exited with " + code + ": " + output);
        return output;
    }

    /// <summary>Runs a container in the background (or starts it with another verb) until braretro lists it running.</summary>
    public Process RunContainer(string name, string args = "", string verb = null)
    {
        var process = Start(verb ?? "run -n " + name + " " + args + " test/app");
        _runs.Add(process.Id);
        Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(Run("containers"), name + @"\s.*\srunning"), 30000), "container " + name + " did not start");
        return process;
    }

    public string SandboxOf(string name) =>
        Directory.GetDirectories(Path.Combine(Root, "sandboxes")).Single(d => File.ReadAllText(Path.Combine(d, "meta.json")).Contains("\"name\":\"" + name + "\""));

    public void Dispose()
    {
        // a container a failed test left running ends with its host (the VM stand-in follows it)
        foreach (var pid in _runs)
        {
            try { Process.GetProcessById(pid).Kill(); }
            catch (ArgumentException) { } // ended
        }
        _dir.Dispose();
    }
}

public class ContainerTests : IClassFixture<ContainerRoot>
{
    readonly ContainerRoot _root;

    public ContainerTests(ContainerRoot root) => _root = root;

    [Fact]
    public void RunStartsTheStartupFileThroughTheVmAndLogsShowsWhatItRan()
    {
        using var run = _root.RunContainer("logged", @"""--startup-file=C:\Apps\tool.exe""");
        try
        {
            // the startup file reaches the VM with its drive as a path token
            Assert.Contains(@"The VM stand-in cannot run ""@SYSDRIVE@\Apps\tool.exe"" here", _root.Run("logs logged"));
            var diagnostic = _root.Run("logs --diagnostic logged");
            Assert.Contains("enable: IsContainer", diagnostic);
            // the layers reach the VM by the paths they have, capitals kept
            Assert.Contains("layer: " + Path.Combine(_root.Root, "repo", "images"), diagnostic);
        }
        finally
        {
            _root.Run("stop logged");
        }
        ContainerRoot.Wait(run, "run");
        Assert.Matches(@"logged\s.*\sstopped", _root.Run("containers"));
    }

    [Fact]
    public void NetstatShowsTheRoutesAndHostsTheContainerWasStartedWith()
    {
        using var run = _root.RunContainer("routed", "--route-add=tcp://8080:80 --route-add=udp://5353:53 --hosts=db:10.0.0.5");
        try
        {
            var netstat = _root.Run("netstat routed");
            Assert.Matches(@"(?m)^8080:80$", netstat);
            Assert.Matches(@"(?m)^5353:53/udp$", netstat);
            Assert.Contains("10.0.0.5 -> db", netstat);
        }
        finally
        {
            _root.Run("stop routed");
        }
        ContainerRoot.Wait(run, "run");
    }

    [Fact]
    public void RunDetachedHandsAWindowsPathArgumentOnWhole()
    {
        // the detached process is the one that runs the container; its parent ends at once
        using var run = _root.RunContainer("detached", verb: @"run -d -n detached ""--startup-file=C:\Apps\tool.exe"" test/app");
        try
        {
            Assert.Contains(@"The VM stand-in cannot run ""@SYSDRIVE@\Apps\tool.exe"" here", _root.Run("logs detached"));
        }
        finally
        {
            _root.Run("stop detached");
        }
    }

    [Fact]
    public void TwoRunningContainersAreListedAndSuspendResumeAndStopReachTheirSessions()
    {
        using var first = _root.RunContainer("first");
        using var second = _root.RunContainer("second");
        try
        {
            var listed = _root.Run("containers");
            Assert.Matches(@"first\s.*\srunning", listed);
            Assert.Matches(@"second\s.*\srunning", listed);
            _root.Run("suspend first");
            Assert.Matches(@"first\s.*\spaused", _root.Run("containers"));
            _root.Run("resume first");
            Assert.Matches(@"first\s.*\srunning", _root.Run("containers"));
        }
        finally
        {
            _root.Run("stop first");
            _root.Run("stop second");
        }
        ContainerRoot.Wait(first, "run");
        ContainerRoot.Wait(second, "run");
        Assert.Contains("The container is not running", _root.Run("stop first", 255));
    }

    [Fact]
    public void ForkOfARunningContainerCopiesItsSandbox()
    {
        using var run = _root.RunContainer("forked");
        string sandbox = _root.SandboxOf("forked"), id = Path.GetFileName(sandbox);
        string file = Path.Combine("roaming", "modified", "@SYSDRIVE@", "data.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(sandbox, file)));
            File.WriteAllText(Path.Combine(sandbox, file), "written in the container");
            var fork = Regex.Match(_root.Run("fork " + id), @"forked#([0-9a-f]{8})").Groups[1].Value;
            var forkSandbox = Directory.GetDirectories(Path.Combine(_root.Root, "sandboxes"), fork + "*").Single();
            Assert.Equal("written in the container", File.ReadAllText(Path.Combine(forkSandbox, file)));
            Assert.Matches(fork + @"\s+forked\s.*\sstopped", _root.Run("containers"));
        }
        finally
        {
            _root.Run("stop " + id);
        }
        ContainerRoot.Wait(run, "run");
    }

    [Fact]
    public void CopyIntoAContainerThenCommitMakesAnImageOfItAndRevertDropsIt()
    {
        using (var run = _root.RunContainer("committed"))
        {
            _root.Run("stop committed");
            ContainerRoot.Wait(run, "run");
        }
        using var dir = new TempDirectory();
        File.WriteAllText(Path.Combine(dir.TempPath, "notes.txt"), "kept");
        _root.Run("cp \"" + Path.Combine(dir.TempPath, "notes.txt") + "\" \"committed:C:\\data\\notes.txt\"");
        string file = Path.Combine(_root.SandboxOf("committed"), "roaming", "modified", "@SYSDRIVE@", "data", "notes.txt");
        Assert.Equal("kept", File.ReadAllText(file));

        _root.Run("commit committed test/notes");
        var hash = Regex.Match(_root.Run("images"), @"([0-9a-f]{8})\s+test/notes").Groups[1].Value;
        var image = Directory.GetFiles(Path.Combine(_root.Root, "repo", "images"), hash + "*.svm").Single();
        var files = ConfigurationLoader.GetFull(image).Layers.SelectMany(l => l.Filesystem.Files()).ToList();
        Assert.Contains(files, f => f.Name == "notes.txt");

        _root.Run("revert committed");
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void RmRemovesAContainerAndGcTheOlderForks()
    {
        using (var run = _root.RunContainer("removed"))
        {
            _root.Run("stop removed");
            ContainerRoot.Wait(run, "run");
        }
        _root.Run("fork removed");
        _root.Run("fork removed");
        Assert.Equal(3, Regex.Matches(_root.Run("containers"), @"^\S+\s+removed\s", RegexOptions.Multiline).Count);

        var gc = _root.Run("gc --days=0");
        Assert.Single(Regex.Matches(_root.Run("containers"), @"^\S+\s+removed\s", RegexOptions.Multiline));
        Assert.Contains("removed#", gc);

        _root.Run("rm removed");
        Assert.DoesNotMatch(@"\sremoved\s", _root.Run("containers"));
    }

    [Fact]
    public void InstallMarksTheContainerInstalledUntilUninstall()
    {
        using (var run = _root.RunContainer("installed"))
        {
            _root.Run("stop installed");
            ContainerRoot.Wait(run, "run");
        }
        _root.Run("install --no-start-menu-shortcuts installed");
        Assert.Contains("\"installed\":true", File.ReadAllText(Path.Combine(_root.SandboxOf("installed"), "meta.json")));
        _root.Run("uninstall installed");
        Assert.Contains("not installed", _root.Run("uninstall installed", 255));
    }

    [Fact]
    public void ProfileRunsTheImageAndWritesItsTranscript()
    {
        using var dir = new TempDirectory();
        var output = _root.Run("profile test/app \"" + dir.TempPath + "\"");
        var transcript = Directory.GetFiles(dir.TempPath, "t*_0.xt").Single();
        Assert.Contains(transcript, output);
    }

    [Fact]
    public void AForkWhoseImagesCannotBeHadLeavesItsRunningSourceRunning()
    {
        using var run = _root.RunContainer("unforked");
        try
        {
            Assert.Contains("Download of nosuch/image", _root.Run("fork --images=nosuch/image unforked", 255));
            Assert.Matches(@"unforked\s.*\srunning", _root.Run("containers"));
        }
        finally
        {
            _root.Run("stop unforked");
        }
        ContainerRoot.Wait(run, "run");
    }

    [Fact]
    public void CopyiOfAStoredHashKeepsAnExistingNameUnlessOverwriteIsGiven()
    {
        _root.Run("copyi test/app test/named");
        var hash = Regex.Match(_root.Run("images"), @"([0-9a-f]{8})\s+test/named").Groups[1].Value;
        var images = Path.Combine(_root.Root, "repo", "images");
        var stored = new string('a', 64); // image data that no name points at
        File.Copy(Directory.GetFiles(images, hash + "*.svm").Single(), Path.Combine(images, stored + ".svm"));

        Assert.Contains("already exists", _root.Run("copyi gone/app#" + stored + " test/named", 255));
        Assert.Matches(hash + @"\s+test/named", _root.Run("images"));
        _root.Run("copyi --overwrite gone/app#" + stored + " test/named");
        Assert.Matches(@"aaaaaaaa\s+test/named", _root.Run("images"));
    }

    [Fact]
    public void ATrustedSourceGivenTwiceToConfigTakesTheLastAction()
    {
        _root.Run("config --add-trusted-source=http://twice.example/ --block-trusted-source=http://twice.example/");

        Assert.Matches(@"Blocked sources:\s+http://twice\.example", _root.Run("config"));
    }

    [Fact]
    public void ConfigStoresTheAssemblyCacheStateItIsGiven()
    {
        Assert.Contains("Assembly cache: Enabled", _root.Run("config --enable=AssemblyCache"));
        Assert.Contains("Assembly cache: Disabled", _root.Run("config --disable=AssemblyCache"));
        Assert.Contains("Assembly cache: Disabled", _root.Run("config"));
    }

    [Fact]
    public void CopyiOfAFullHashThatSeveralNamesShareCopiesTheImage()
    {
        var hash = Regex.Match(_root.Run("images"), @"([0-9a-f]{8})\s+test/app").Groups[1].Value;
        var full = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(_root.Root, "repo", "images"), hash + "*.svm").Single());

        _root.Run("copyi " + full + " test/byhash"); // peltelor/base, peltelor/clean and test/app hold it
        Assert.Matches(hash + @"\s+test/byhash", _root.Run("images"));
    }
}
