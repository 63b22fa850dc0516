using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Braretro.Common.Utility;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

public class PullTests
{
    private static readonly string ExePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "braretro.exe");

    internal static (int Code, string Output) Braretro(string root, System.Uri hub, string args)
    {
        var info = new ProcessStartInfo("mono", $"\"{ExePath}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["TURBOROOT"] = root;
        info.EnvironmentVariables["TURBODOMAIN"] = hub.ToString();
        return Run(info, "braretro " + args);
    }

    // Runs a program to its end (within a time limit) and gives its exit code and output.
    internal static (int Code, string Output) Run(ProcessStartInfo info, string what)
    {
        using var process = Process.Start(info);
        // Read on threads of their own: the thread pool is kept for the code under test.
        string output = null, error = null;
        var readers = new[] { new Thread(() => output = process.StandardOutput.ReadToEnd()), new Thread(() => error = process.StandardError.ReadToEnd()) };
        foreach (var reader in readers) reader.Start();
        if (!process.WaitForExit(120000))
        {
            process.Kill();
            Assert.Fail(what + " did not end");
        }
        foreach (var reader in readers) reader.Join();
        return (process.ExitCode, output + error);
    }

    [Fact]
    public void PullDownloadsAnImageFromTheHubIntoTheLocalRepository()
    {
        using var dir = new TempDirectory();
        var image = Path.Combine(dir.TempPath, "image.svm");
        using (var fs = File.Create(image))
        {
            new ConfigStreamerBinary(new Configuration()).Save(fs);
        }
        string hash;
        using (var sha = SHA256.Create())
        {
            hash = string.Concat(System.Array.ConvertAll(sha.ComputeHash(File.ReadAllBytes(image)), b => b.ToString("x2")));
        }
        var repo = Path.Combine(dir.TempPath, "hub", "users", "alice", "repos", "tool");
        Directory.CreateDirectory(Path.Combine(repo, "images"));
        Directory.CreateDirectory(Path.Combine(repo, "tags"));
        File.Move(image, Path.Combine(repo, "images", hash + ".svm"));
        File.WriteAllText(Path.Combine(repo, "tags", "1.0"), hash);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = Path.Combine(dir.TempPath, "client");

        using (var hub = new HubServer.HubServer(Path.Combine(dir.TempPath, "hub"), port))
        {
            var (code, output) = Braretro(root, hub.Root, "pull alice/tool");
            Assert.True(code == 0, output);
            Assert.True(File.Exists(Path.Combine(root, "repo", "images", hash + ".svm")), output);
            var (listed, images) = Braretro(root, hub.Root, "images");
            Assert.True(listed == 0, images);
            Assert.Matches(hash.Substring(0, 8) + @"\s+alice/tool\s+1\.0", images);
        }
    }
}
