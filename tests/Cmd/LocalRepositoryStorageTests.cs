using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Braretro.Cmd;
using Braretro.Cmd.Images;
using Braretro.Cmd.Repository;
using Braretro.Common.Utility;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

[Collection("Paths")]
public class LocalRepositoryStorageTests
{
    [Fact]
    public void ReposJsonRoundTripsRepositoriesAndTags()
    {
        using var tmp = new TempDirectory();
        var repo = new LocalRepository("acme", "notes", new LocalRepositoryMeta { Title = "Notes" });
        var tag = new LocalRepositoryTag(Release.Parse("1.2", true).Value);
        tag.Meta = new LocalRepositoryTagMeta("0123abcd", new string[0], System.DateTime.UtcNow);
        repo.Tags.Add(tag);

        using (var storage = new LocalExclusiveStorage(tmp.TempPath, null))
        {
            storage.CreateRepoFilesIf();
            storage.Store(new[] { repo }, null);
        }
        using (var storage = new LocalExclusiveStorage(tmp.TempPath, null))
        {
            var loaded = storage.LoadImages().Single();
            Assert.Equal("acme", loaded.Namespace);
            Assert.Equal("notes", loaded.Name);
            Assert.Equal("Notes", loaded.Meta.Title);
            Assert.Equal("0123abcd", loaded.Tags.Single().Hash.ToString());
        }
    }

    [Fact]
    public void AnUnknownImageSuggestsTheNearestImagesOneALine()
    {
        using var tmp = new TempDirectory();
        var repos = new LocalRepositories(tmp.TempPath, null);
        repos.UpdateImage(Image.Parse("alice/tool:1.0").Value, new Hash(new string('a', 64)), new string[0], System.DateTime.UtcNow, new LocalRepositoryMeta());
        repos.UpdateImage(Image.Parse("alice/tools:2.0").Value, new Hash(new string('b', 64)), new string[0], System.DateTime.UtcNow, new LocalRepositoryMeta());

        var found = repos.GetOneBestMatch("toolx");

        Assert.EndsWith("\nalice/tool:1.0\nalice/tools:2.0\n", found.ErrorMsg);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{\"images\": [\"ab")]
    public void AnExeCacheRecordThatIsNullOrCutOffReadsAsEmpty(string record)
    {
        using var tmp = new TempDirectory();
        File.WriteAllText(Path.Combine(tmp.TempPath, "exe-cache.json"), record);

        var info = new ExecutablesCacheInfo(tmp.TempPath);

        Assert.False(info.ContainsImage(new Hash(new string('a', 64)), false));
    }

    [Fact]
    public void APrecacheWhoseCopyFailsLeavesNoFileUnderTheHashName()
    {
        using var tmp = new TempDirectory();
        var saved = Paths.Current;
        Paths.Current = new Paths(Path.Combine(tmp.TempPath, "root"));
        try
        {
            // an image whose lib.dll data is damaged on disk, so reading it fails partway
            var data = new byte[100000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(tmp.TempPath, "lib.dll"), data);
            var svm = Path.Combine(tmp.TempPath, "lib.svm");
            using (var config = new Configuration())
            {
                config.VirtualMachine.CompressPayload = true;
                var lib = config.Layers.DefaultLayer.Filesystem.GetFile(@"@APPDIR@\lib.dll", true);
                lib.SetSourcePath(Path.Combine(tmp.TempPath, "lib.dll"));
                lib.Precacheable = true;
                using (var fs = File.Create(svm))
                    new ConfigStreamerBinary(config).Save(fs);
            }
            var bytes = File.ReadAllBytes(svm);
            for (int i = bytes.Length / 2; i < bytes.Length / 2 + 400; i++)
                bytes[i] ^= 0xff;
            File.WriteAllBytes(svm, bytes);
            var image = new DownloadedImage(new SvmPath(svm, false), new Hash(new string('c', 64)), Image.Parse("test/lib").Value);
            string cached = Path.Combine(Paths.Current.AssemblyCacheDir, Braretro.Common.Utility.Util.BlobToString(MD5.Create().ComputeHash(data)) + ".dll");

            Assert.ThrowsAny<Exception>(() => AssemblyCache.Precache(image, null));
            Assert.False(File.Exists(cached));
            ExecutablesCache.Precache(image, null);
            Assert.False(File.Exists(cached));
        }
        finally
        {
            Paths.Current = saved;
        }
    }
}
