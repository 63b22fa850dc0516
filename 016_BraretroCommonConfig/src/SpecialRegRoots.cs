/*
 * Registry roots, numbered in declaration order from Root as zero.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum SpecialRegRoots
    {
        Root, ClassesRoot, CurrentUser, LocalMachine, Users
    }
}
