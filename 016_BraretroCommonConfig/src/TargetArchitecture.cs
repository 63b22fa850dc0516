/*
 * Target CPUs x86 (zero, default), x64 and AnyCpu.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum TargetArchitecture
    {
        x86, x64, AnyCpu
    }
}
