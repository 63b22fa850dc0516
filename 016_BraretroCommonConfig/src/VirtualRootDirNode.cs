/*
 * Root directory of a virtual filesystem: the filesystem itself is passed as parent, together with
 * name, isolation and no-sync flag.
 */
namespace Braretro.Common.Config
{
    using PelvaZa.Core.Images.PE;
    using Braretro.Common.Utility;

    public class VirtualRootDirNode : VirtualDirNode
    {
        // ctor from a enumerated item type
        internal VirtualRootDirNode(VirtualFilesystem filesystem, string name, VirtualNodeIsolation isolation, bool noSync = false)
            : base(filesystem.Config, filesystem, name, isolation, noSync)
        {
        }
    }
}
