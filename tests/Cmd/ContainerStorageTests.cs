using System.Linq;
using Braretro.Cmd;
using Braretro.Cmd.Containers;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Cmd;

[Collection("Paths")]
public class ContainerStorageTests
{
    [Fact]
    public void SavedMetaIsFoundByNameAndIdPrefixAndLoadsBack()
    {
        using var tmp = new TempDirectory();
        var saved = Paths.Current;
        Paths.Current = new Paths(tmp.TempPath);
        try
        {
            var storage = new ContainerStorage();
            var meta = new ContainerMeta { Name = "notes", StartupFile = @"C:\app\notes.exe" };
            meta.EnvVariables = new[] { "A=1" };
            storage.Save(meta);
            storage.Save(new ContainerMeta { Name = "other" });

            Assert.Equal(meta.Id, storage.GetMatchingContainer("notes").Value.Id);
            Assert.Equal(meta.Id, storage.GetMatchingContainer(meta.Id.Substring(0, 6)).Value.Id);
            var loaded = storage.Load(meta.Id);
            Assert.Equal("notes", loaded.Name);
            Assert.Equal(@"C:\app\notes.exe", loaded.StartupFile);
            Assert.Equal(new[] { "A=1" }, loaded.EnvVariables);
            Assert.True(storage.GetMatchingContainer("missing").IsFailure);
        }
        finally
        {
            Paths.Current = saved;
        }
    }
}
