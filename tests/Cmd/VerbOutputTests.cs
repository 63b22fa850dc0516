using System.IO;
using Braretro.Cmd;
using Braretro.Cmd.Commands;
using ManyConsole;
using Xunit;

namespace Braretro.Tests.Cmd;

public class VerbOutputTests
{
    [Fact]
    public void VersionVerbReportsTheClientVersionInItsJsonOutput()
    {
        var version = new VersionCommand();
        var ret = ConsoleCommandDispatcher.DispatchCommand(new ApplicationFactory(), new ConsoleCommand[] { version },
            new[] { "version", "--format=json" }, TextWriter.Null, 80);

        Assert.Equal(0, ret.ExitCode);
        Assert.Equal(Util.ClientVersion, version.Output.Result.Version);
    }

    [Fact]
    public void UnsupportedFormatFailsBeforeTheVerbRuns()
    {
        var version = new VersionCommand();
        var ret = ConsoleCommandDispatcher.DispatchCommand(new ApplicationFactory(), new ConsoleCommand[] { version },
            new[] { "version", "--format=xml" }, TextWriter.Null, 80);

        Assert.Equal(-1, ret.ExitCode);
        Assert.Null(version.Output);
    }
}
