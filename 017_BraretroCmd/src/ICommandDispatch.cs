namespace Braretro.Cmd.BraretroScript
{
    /// <summary>
    /// Runs a script command for an importer, as the script engine runs its own commands.
    /// </summary>
    public interface ICommandDispatch
    {
        Return<CommandResult> Invoke(OutputCommand command);
    }
}
