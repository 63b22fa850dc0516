/*
 * Four isolation modes for a virtual node; Merge is zero and the default.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum VirtualNodeIsolation
    {
        Merge, WriteCopy, Full, Hide
    }
}
