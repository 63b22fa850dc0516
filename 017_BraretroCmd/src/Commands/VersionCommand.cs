/*
 * Implements a command that prints the client version through the output format resource and also
 * returns it in the structured result.
 */
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class VersionCommand : OutputCommand
    {
        public VersionCommand() : base(true)
        {
            IsCommand("version", Resources.Version_Command_ShortDescription);
        }

        // Entry point
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var version = Util.ClientVersion;

            lineOutput.OutputLine(Resources.Version_Command_OutputFormat1, version);
            return new Result { Version = version };
        }
    }
}
