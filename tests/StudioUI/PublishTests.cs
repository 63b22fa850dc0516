using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Braretro.Cmd;
using Braretro.Cmd.Images;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Tests.Cmd;
using PelvaZa.Config;
using TelvoVex.Common.Container;
using TelvoVex.UI.Publish;
using Xunit;

namespace Braretro.Tests.StudioUI;

/// <summary>Tests that set Paths.Current or use the import log run on their own.</summary>
[CollectionDefinition("StudioPaths", DisableParallelization = true)]
public class StudioPathsCollection { }

/// <summary>
/// Publish's two destinations, from the point where the build has written the image (the build
/// itself sits behind the licence check and a WPF owner): the local repository and the Hub.
/// </summary>
[Collection("StudioPaths")]
public class PublishTests
{
    /// <summary>An image built from a configuration whose metadata names its repository, and its hash.</summary>
    static (Configuration Config, Publish.ImageMeta Meta, string Path, string Hash) Built(string dir, string ns, string name, string tag)
    {
        var config = new Configuration();
        new Publish.ImageMeta { repoNamespace = ns, repoName = name, tag = tag }.SaveInMeta(config.CustomMetadata);
        var path = Path.Combine(dir, "image.svm");
        using (var fs = File.Create(path))
        {
            new ConfigStreamerBinary(config).Save(fs);
        }
        // As Publish reads them back after the build: the metadata, and the file's hash.
        return (config, Publish.ImageMeta.ExtractFromMeta(config.CustomMetadata), path, Braretro.Cmd.Util.GetHash(path));
    }

    [Fact]
    public void PublishToTheLocalRepositoryListsTheImageUnderItsMetadataName()
    {
        using var tmp = new TempDirectory();
        var root = Path.Combine(tmp.TempPath, "root");
        var saved = Paths.Current;
        Paths.Current = new Paths(root);
        try
        {
            var (_, meta, path, hash) = Built(tmp.TempPath, "acme", "notes", "1.2");

            // Publish's local step.
            ContainerUtil.LocalRepos.ImportSvm(path, new Hash(hash), meta.ToImage(), null);

            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(ContainerUtil.GetSvmPathForImage("acme/notes:1.2")));
            var (code, output) = PullTests.Braretro(root, new Uri("http://127.0.0.1:9/"), "images");
            Assert.True(code == 0 && output.Contains("acme/notes") && output.Contains("1.2"), output);
        }
        finally
        {
            Paths.Current = saved;
        }
    }

    [Fact]
    public void PushToTheHubIsFoundByPull()
    {
        using var tmp = new TempDirectory();
        var hubFolder = Path.Combine(tmp.TempPath, "hub");
        HubServer.HubServer.AddAccount(hubFolder, "users", "alice", "secret");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var hub = new HubServer.HubServer(hubFolder, port);
        var cred = Braretro.Common.Shared.Util.Authenticate(ServiceTopology.GetTopologyFromDomain(hub.Root), "alice", "secret", false, string.Empty, out var denial);
        Assert.True(cred != null, denial);
        var (config, meta, path, hash) = Built(tmp.TempPath, "alice", "notes", "1.2");

        Publish.PushImageToHub(config, meta, cred, hash, path);

        var (code, output) = PullTests.Braretro(Path.Combine(tmp.TempPath, "other"), hub.Root, "pull alice/notes:1.2");
        Assert.True(code == 0, output);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(tmp.TempPath, "other", "repo", "images", hash + ".svm")));
    }
}
