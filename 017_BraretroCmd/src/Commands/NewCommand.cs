/*
 * Defines the "new" command as a RunCommand with its own help texts: --no-run clears
 * ExecuteContainer and --install sets InstallContainer.
 */
using Braretro.Cmd.Properties;


namespace Braretro.Cmd.Commands
{
    public class NewCommand : RunCommand
    {
        public NewCommand() : base("new", Resources.New_Command_ShortDescription, Resources.New_Command_LongDescription,  Resources.New_Command_AdditionalArguments, true)
        {
            HasOption<string>("no-run", Resources.New_Command_NoRun, ignored => ExecuteContainer = false, requestedValue: false);

            HasOption<string>("install", Resources.New_Command_Install, ignored => InstallContainer = true, requestedValue: false);
        }
    }
}
