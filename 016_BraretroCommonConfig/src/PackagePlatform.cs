/*
 * Package platforms x86 (zero, default), x64, or any of them.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum PackagePlatform 
    {
        x86, x64, any
    }
}
