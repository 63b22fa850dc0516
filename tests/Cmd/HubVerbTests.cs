using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Braretro.Cmd.Ksync;
using Braretro.Common.Utility;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

/// <summary>The verbs that talk to the Hub (and, through ksync.exe, copy to it), run as Main runs them.</summary>
public class HubVerbTests
{
    /// <summary>A Hub stand-in on a free port, serving a fresh folder that knows alice (password "secret", API key "key-alice").</summary>
    private sealed class Hub : IDisposable
    {
        private readonly TempDirectory _dir = new TempDirectory();
        private readonly HubServer.HubServer _server;
        public string Folder => Path.Combine(_dir.TempPath, "hub");

        public Hub()
        {
            HubServer.HubServer.AddAccount(Folder, "users", "alice", "secret");
            HubServer.HubServer.AddAccount(Folder, "api-keys", "key-alice", "alice");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new HubServer.HubServer(Folder, port);
        }

        public Uri Address => _server.Root;

        public string Local(string name) => Path.Combine(_dir.TempPath, name);

        public (int Code, string Output) Run(string root, string args) => PullTests.Braretro(Local(root), _server.Root, args);

        /// <summary>Puts an image (an empty configuration) in the Hub's folder under a tag; returns its hash.</summary>
        public string AddImage(string repoDir, string tag)
        {
            var image = Local(Guid.NewGuid().ToString("N"));
            using (var fs = File.Create(image))
            {
                new ConfigStreamerBinary(new Configuration()).Save(fs);
            }
            string hash;
            using (var sha = SHA256.Create())
            {
                hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(image)).Select(b => b.ToString("x2")));
            }
            var repo = Path.Combine(Folder, repoDir);
            Directory.CreateDirectory(Path.Combine(repo, "images"));
            Directory.CreateDirectory(Path.Combine(repo, "tags"));
            File.Copy(image, Path.Combine(repo, "images", hash + ".svm"), true);
            File.WriteAllText(Path.Combine(repo, "tags", tag), hash);
            return hash;
        }

        public void Dispose()
        {
            _server.Dispose();
            _dir.Dispose();
        }
    }

    [Fact]
    public void LoginChecksThePasswordAndTheApiKeyWithTheHub()
    {
        using var hub = new Hub();
        var (code, output) = hub.Run("a", "login alice wrong");
        Assert.True(code != 0 && output.Contains("Wrong user name or password"), output);
        Assert.False(File.Exists(Path.Combine(hub.Local("a"), "user.json")), output);

        (code, output) = hub.Run("a", "login alice secret");
        Assert.True(code == 0 && output.Contains("Logged in as alice"), output);

        (code, output) = hub.Run("b", "login --api-key=key-alice");
        Assert.True(code == 0 && output.Contains("Logged in as alice"), output);
        (code, output) = hub.Run("c", "login --api-key=key-bob");
        Assert.True(code != 0 && output.Contains("Wrong user name or password"), output);
    }

    [Fact]
    public void LoginWithoutAConsoleAsksForNothingAndIsRefused()
    {
        using var dir = new TempDirectory();
        // input and output are pipes, not a console; the input stays open, so a prompt would wait on it
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "braretro.exe")}\" login")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["TURBOROOT"] = dir.TempPath;
        info.EnvironmentVariables["TURBODOMAIN"] = "http://127.0.0.1:1/";

        var (code, output) = PullTests.Run(info, "braretro login");

        Assert.True(code == 255 && !output.Contains("Login:"), output);
    }

    [Fact]
    public void SearchListsARepositoryThatBothOfItsSearchesFindOnce()
    {
        using var hub = new Hub();
        hub.AddImage("users/alice/repos/tool", "1.0");
        hub.Run("a", "login alice secret");

        var (code, output) = hub.Run("a", "search too");

        Assert.True(code == 0 && Regex.Matches(output, "alice/tool").Count == 1, output);
    }

    [Fact]
    public void VmAndVmsShowTheRuntimeVersionOnTheHub()
    {
        using var hub = new Hub();
        hub.AddImage("global/repos/xvm", "9.1.0.5");
        hub.Run("a", "login alice secret");

        var (code, output) = hub.Run("a", "vm");
        Assert.True(code == 0 && output.Contains("9.1.0.5"), output);
        (code, output) = hub.Run("a", "vms");
        Assert.True(code == 0 && output.Contains("9.1.0.5"), output);
    }

    [Fact]
    public void PullOfAMissingReleaseNamesTheHubAddressAndTheReleasesThere()
    {
        using var hub = new Hub();
        hub.AddImage("users/alice/repos/tool", "1.0");

        var (code, output) = hub.Run("a", "pull alice/tool:9.9");

        Assert.True(code != 0, output);
        Assert.Contains($"Download of alice/tool:9.9 from {hub.Address}users/alice failed. Available releases: 1.0", output);
    }

    [Fact]
    public void PushedImageLandsInTheHubAndPullsBackIntoAnotherRoot()
    {
        using var hub = new Hub();
        var hash = hub.AddImage("users/alice/repos/tool", "1.0");
        hub.Run("a", "login alice secret");
        hub.Run("a", "pull alice/tool");

        var (code, output) = hub.Run("a", "push alice/tool alice/copy:2.0");

        Assert.True(code == 0, output);
        var repo = Path.Combine(hub.Folder, "users", "alice", "repos", "copy");
        Assert.True(File.Exists(Path.Combine(repo, "images", hash + ".svm")), output);
        Assert.Equal(hash, File.ReadAllText(Path.Combine(repo, "tags", "2.0")));
        (code, output) = hub.Run("b", "pull alice/copy:2.0");
        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(hub.Local("b"), "repo", "images", hash + ".svm")), output);
    }

    [Fact]
    public void PushmUploadsTheModelAndRegistersItsRevision()
    {
        using var hub = new Hub();
        hub.AddImage("global/repos/xvm", "9.1.0.5");
        var hash = hub.AddImage("users/alice/repos/tool", "1.0");
        hub.Run("a", "login alice secret");
        hub.Run("a", "pull alice/tool");
        var model = hub.Local("model");
        Directory.CreateDirectory(model);
        foreach (var type in new[] { AssetTypes.AppConfig, AssetTypes.Prefetch, AssetTypes.Model, AssetTypes.ObjectIndex })
        {
            File.WriteAllText(Path.Combine(model, ModelCompiler.GetStreamFilename(type, 0)), type.ToString());
        }

        var (code, output) = hub.Run("a", $"pushm alice/tool \"{model}\"");

        Assert.True(code == 0, output);
        var stream = Path.Combine(hub.Folder, "users", "alice", "repos", "tool", "streams", hash);
        Assert.Equal("0", File.ReadAllText(Path.Combine(stream, "revisions")).Trim());
        Assert.True(File.Exists(Path.Combine(stream, "revs", "0", ModelCompiler.GetStreamFilename(AssetTypes.Prefetch, 0))), output);
    }

    [Fact]
    public void PushrUploadsARecipeThatHarvestBuildsInAContainer()
    {
        using var hub = new Hub();
        hub.AddImage("users/alice/repos/tool", "1.0");
        using var root = new ContainerRoot { Hub = hub.Address.ToString() };
        root.Run("login alice secret");
        var recipe = hub.Local("recipe");
        Directory.CreateDirectory(Path.Combine(recipe, "files"));
        File.WriteAllText(Path.Combine(recipe, "braretro.me"), "cmd echo hi\n");
        File.WriteAllText(Path.Combine(recipe, "files", "data.txt"), "data");

        root.Run($"pushr alice/tool:1.0 \"{recipe}\"");
        Assert.Single(Directory.GetDirectories(Path.Combine(hub.Folder, "users", "alice", "repos", "tool", "recipes")));

        // harvest downloads the recipe and builds it on the clean base image; the VM stand-in can't run
        // the cmd step, so its container runs until it is stopped, and the build goes on to commit.
        using var harvest = root.RunContainer("", verb: "harvest alice/tool:1.0");
        root.Run("stop " + Regex.Match(root.Run("containers"), @"^(\w{8})\s.*\srunning", RegexOptions.Multiline).Groups[1].Value);
        var (code, output) = ContainerRoot.Wait(harvest, "harvest");
        Assert.True(code == 0, output);
        Assert.Contains("Step 0: cmd", output);
        Assert.Contains("Output image: alice/tool:1", output);
        Assert.Matches(@"\salice/tool\s+1\s", root.Run("images"));
    }

    [Fact]
    public void InstalliRegistersADeviceKeyAndInstallsTheImageUntilUninstalli()
    {
        using var hub = new Hub();
        hub.AddImage("users/alice/repos/tool", "1.0");
        hub.Run("a", "login alice secret");

        // the Start-menu shortcut is a .lnk of the Windows shell, which the verb's own option leaves out
        var (code, output) = hub.Run("a", "installi --no-start-menu-shortcuts alice/tool");

        Assert.True(code == 0, output);
        var keys = Directory.GetFiles(Path.Combine(hub.Folder, "accounts", "device-keys"));
        Assert.True(keys.Length == 1, output);
        Assert.Contains("\"user\": \"alice\"", File.ReadAllText(keys[0]));
        Assert.Contains(Path.GetFileNameWithoutExtension(keys[0]), File.ReadAllText(Path.Combine(hub.Local("a"), "device-keys.json")));
        // a second run logs in with the stored (protected) key
        (code, output) = hub.Run("a", "installi --skip-installed --no-start-menu-shortcuts alice/tool");
        Assert.True(code == 0, output);
        (code, output) = hub.Run("a", "installi --no-start-menu-shortcuts alice/tool");
        Assert.True(code != 0 && output.Contains("tool:1 is already in use"), output);
        (code, output) = hub.Run("a", "installed");
        Assert.True(code == 0 && output.Contains("alice/tool"), output);

        (code, output) = hub.Run("a", "uninstalli alice/tool");
        Assert.True(code == 0, output);
        Assert.DoesNotContain("alice/tool", hub.Run("a", "installed").Output);
    }

    [Fact]
    public void SaveUploadsAContainersStateThatContinueRunsAgain()
    {
        using var hub = new Hub();
        using var root = new ContainerRoot { Hub = hub.Address.ToString() };
        root.Run("login alice secret");
        string output, file = Path.Combine("roaming", "modified", "@SYSDRIVE@", "data.txt");
        using (var run = root.RunContainer("saved"))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root.SandboxOf("saved"), file)));
                File.WriteAllText(Path.Combine(root.SandboxOf("saved"), file), "written in the container");
                output = root.Run("save saved");
            }
            finally
            {
                root.Run("stop saved");
            }
            ContainerRoot.Wait(run, "run");
        }
        root.Run("rm saved");

        // the state hash as save prints it
        using var resumed = root.RunContainer("saved", verb: "continue " + Regex.Match(output, @"braretro continue (\w+)").Groups[1].Value);
        try
        {
            Assert.Equal("written in the container", File.ReadAllText(Path.Combine(root.SandboxOf("saved"), file)));
        }
        finally
        {
            root.Run("stop saved");
        }
        ContainerRoot.Wait(resumed, "continue");
    }

    [Fact]
    public void TheSyncChannelSendsEveryCommandQueuedWhileTheToolIsBusy()
    {
        var server = new SyncServer();
        server.StartChannel();
        try
        {
            // the sync tool's side: connects back, answers each command line with "exit 0", the first one slowly
            using var tool = new TcpClient("127.0.0.1", server.Port);
            var reader = new StreamReader(tool.GetStream());
            var writer = new StreamWriter(tool.GetStream()) { AutoFlush = true };
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line == "first") Thread.Sleep(500);
                    writer.WriteLine("exit 0");
                }
            }) { IsBackground = true }.Start();
            while (!server.Connected) Thread.Sleep(10);

            Task<bool> Send(string command) => Task.Run(() => server.QueueAndWait(command, reply => false, 5000));
            var first = Send("first");
            Thread.Sleep(100);
            var second = Send("second");
            var third = Send("third");
            Assert.True(first.Result);
            Assert.True(second.Result);
            Assert.True(third.Result);
        }
        finally
        {
            server.ShutdownChannel();
        }
    }

    [Fact]
    public void HarvestBuildsTheRecipeRevisionOfTheRequestedRelease()
    {
        using var hub = new Hub();
        hub.AddImage("users/alice/repos/tool", "1.0");
        hub.AddImage("users/alice/repos/tool", "2.0");
        // one recipe with a revision for each release, as pushr leaves it when pushed for 1.0 and then 2.0
        var recipe = Path.Combine(hub.Folder, "users", "alice", "repos", "tool", "recipes", new string('c', 64));
        foreach (var (revision, word) in new[] { ("0", "one"), ("1", "two") })
        {
            Directory.CreateDirectory(Path.Combine(recipe, "revs", revision));
            File.WriteAllText(Path.Combine(recipe, "revs", revision, "braretro.me"), "echo " + word + "\n");
        }
        File.WriteAllText(Path.Combine(recipe, "revisions"), "0 1.0\n1 2.0\n");
        using var root = new ContainerRoot { Hub = hub.Address.ToString() };
        root.Run("login alice secret");

        var output = root.Run("harvest alice/tool:1.0");

        Assert.Contains("Step 0: echo one", output);
    }

    [Fact]
    public void ADownloadThatFailsTheHashCheckLeavesNoImageBehind()
    {
        using var hub = new Hub();
        var repo = Path.Combine(hub.Folder, "users", "alice", "repos", "tool");
        var served = hub.AddImage("users/alice/repos/tool", "1.0");
        var hash = new string('a', 64); // not the hash of what the Hub serves
        File.Move(Path.Combine(repo, "images", served + ".svm"), Path.Combine(repo, "images", hash + ".svm"));
        File.WriteAllText(Path.Combine(repo, "tags", "1.0"), hash);
        hub.Run("a", "config --disable-direct-image-download"); // the resuming download
        var (code, output) = hub.Run("a", "pull alice/tool");
        Assert.True(code != 0, output);
        Assert.False(File.Exists(Path.Combine(hub.Local("a"), "repo", "images", hash + ".svm")), output);
    }

    [Fact]
    public void PushWithAnImageAccessKeyInBracesUploadsTheImage()
    {
        using var hub = new Hub();
        var hash = hub.AddImage("users/alice/repos/tool", "1.0");
        hub.Run("a", "login alice secret");
        hub.Run("a", "pull alice/tool");

        // the key goes to the sync tool as a --header value in its command line
        var (code, output) = hub.Run("a", "push --TURBOIMAGEACCESS={3F2504E0-4F89-11D3-9A0C-0305E82C3301} alice/tool alice/copy:2.0");

        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(hub.Folder, "users", "alice", "repos", "copy", "images", hash + ".svm")), output);
    }

    [Fact]
    public void AnRpcVerbEndsWhileTheEventEndpointKeepsAnswering503()
    {
        using var hub = new Hub();
        hub.Run("a", "login alice secret");
        using var events = new Braretro.Tests.Shared.TestHttpServer((ctx, n) => { ctx.Response.StatusCode = 503; ctx.Response.Close(); });

        var (code, output) = PullTests.Braretro(hub.Local("a"), events.Root, "version --format=rpc");

        Assert.True(code == 0, output);
        lock (events.Requests) Assert.Contains(events.Requests, r => r.StartsWith("POST /events/sessions/"));
    }
}
