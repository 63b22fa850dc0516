using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Same as run, except a hub sync is always forced.
    /// </summary>
    public class TryCommand : RunCommand
    {
        public TryCommand()
            : base(
                "try",
                Resources.Try_Command_ShortDescription,
                Resources.Try_Command_LongDescription,
                Resources.Try_Command_AdditionalArguments,
                forceSync: true)
        {
        }
    }
}
