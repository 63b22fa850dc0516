/*
 * Numbered from 1, so a zero-initialised value matches no named member.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum Subsystem
    {
        GUI = 1, 
        Console = 2, 
        Inherit = 3
    }
}
