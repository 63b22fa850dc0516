/*
 * Package categories, numbered in declaration order; Diagnostics is zero and the default.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum PackageType
    {
        Diagnostics, DotNetRuntime, JavaRuntime, DirectX, UserDefined, Internal, Prefab, Other,
    }
}
