using System.IO;
using Braretro.Cmd;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Cmd;

[Collection("Paths")]
public class TrustedSourcesTests
{
    [Fact]
    public void TheMachineWideFileIsTheParentAndSavesGoToThePerUserFile()
    {
        using var tmp = new TempDirectory();
        var saved = Paths.Current;
        var machine = Path.Combine(tmp.TempPath, "machine");
        Directory.CreateDirectory(machine);
        Paths.Current = new Paths(Path.Combine(tmp.TempPath, "user"));
        Directory.CreateDirectory(Paths.Current.RootDir);
        Paths.SetAllUsersSharedStorageOverride(machine);
        try
        {
            var admin = new TrustedSources();
            admin.Block("https://shared.example");
            admin.Save(Paths.Current.TrustedSourcesFile(allUsers: true));
            var user = new TrustedSources();
            user.Trust("https://shared.example");
            user.Save(Paths.Current.TrustedSourcesFile(allUsers: false));

            Assert.True(TrustedSources.Load(Settings.CompositionMode.Override).IsBlocked("https://shared.example"));
            var inherited = TrustedSources.Load(Settings.CompositionMode.Inherit);
            Assert.True(inherited.IsTrusted("https://shared.example"));

            inherited.Trust("https://own.example");
            inherited.Save();
            Assert.Contains("own.example", File.ReadAllText(Paths.Current.TrustedSourcesFile(allUsers: false)));
            Assert.DoesNotContain("own.example", File.ReadAllText(Paths.Current.TrustedSourcesFile(allUsers: true)));
        }
        finally
        {
            Paths.SetAllUsersSharedStorageOverride(null);
            Paths.Current = saved;
        }
    }

    [Fact]
    public void AnAtSignOutsideTheLoginFallsThroughToTheWildcard()
    {
        var sources = new TrustedSources();
        Assert.True(sources.IsTrusted("https://user:pw@vendor.example"));
        Assert.False(sources.IsTrusted("https://other.example/a@b"));
        Assert.False(sources.IsBlocked("https://other.example/?mail=a@b"));

        sources.Block(TrustedSources.Wildcard);
        Assert.True(sources.IsBlocked("https://other.example/a@b"));
    }
}
