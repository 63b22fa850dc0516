/*
 * Five kinds of harvested path, from Folder (zero, default) through Layer.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false, Inherit = true)]
    public enum HarvestPathType
    {
        Folder, File, Key, Value, Layer
    }
}
