/*
 * Names three workspace application kinds: Windows, Web and Host.
 */
namespace Braretro.Cmd.Workspaces
{
    public enum WorkspaceApplicationType
    {
        Windows,
        Web,
        Host
    }
}
