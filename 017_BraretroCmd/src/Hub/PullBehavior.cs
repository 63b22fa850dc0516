/*
 * Names four pull modes: Auto, Always, IfRequired and Never.
 */
namespace Braretro.Cmd.Hub
{
    public enum PullBehavior
    {
        Auto,
        Always,
        IfRequired,
        Never
    }
}
