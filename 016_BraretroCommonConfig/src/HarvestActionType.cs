/*
 * Three kinds of harvested change: Add, Delete and Change, with Add as default zero.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false, Inherit = true)]
    public enum HarvestActionType
    {
        Add,
        Delete,
        Change
    }
}
