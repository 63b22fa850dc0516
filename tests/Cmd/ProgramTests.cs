using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd;
using Braretro.Cmd.BraretroScript;
using Braretro.Cmd.Commands;
using Xunit;
using ScriptOutputCommand = Braretro.Cmd.BraretroScript.OutputCommand;

namespace Braretro.Tests.Cmd;

public class ProgramTests
{
    [Fact]
    public void VersionVerbRunsThroughExecutorAsMainDoes()
    {
        var executor = new Executor(new ApplicationFactory(), CommandFactory.Get(), false);

        Assert.Equal(0, executor.Execute(new[] { "version" }));
        Assert.Equal(Util.ClientVersion, executor.Output.Single().Result.Version);
    }

    [Fact]
    public void UnknownVerbExitsWith9009()
    {
        var executor = new Executor(new ApplicationFactory(), CommandFactory.Get(), false);

        Assert.Equal(9009, executor.Execute(new[] { "versoin" }));
    }

    [Fact]
    public void BuildScriptIsParsedIntoItsCommands()
    {
        var parsed = new List<Command>();
        var parser = new Parser(new List<string> { "app=notepad" });
        parser.CommandParsed += (cmd, usingImages) => { parsed.Add(cmd); return Return.Success<CommandResult>(null); };

        var ret = parser.Parse("env PATH=C:\\%app%\ncmd echo hello\nworkdir C:\\work\n");

        Assert.True(ret.IsSuccess);
        Assert.Equal(new[] { typeof(EnvCommand), typeof(ScriptOutputCommand), typeof(WorkDirCommand) }, parsed.Select(c => c.GetType()));
        Assert.Equal("C:\\notepad", ((EnvCommand)parsed[0]).Value);
        Assert.Equal("echo", ((ScriptOutputCommand)parsed[1]).Cmd.Command);
    }
}
