using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Same as run, except a new container is always made.
    /// </summary>
    public class TryCommand : RunCommand
    {
        public TryCommand()
            : base(
                "try",
                Resources.Try_Command_ShortDescription,
                Resources.Try_Command_LongDescription,
                Resources.Try_Command_AdditionalArguments,
                alwaysNew: true)
        {
        }
    }
}
