using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Repository;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Cmd;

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
}
