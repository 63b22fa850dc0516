/*
 * A virtual directory at the top of a filesystem, belonging to the filesystem's layer.
 */
namespace PelvaZa.Config
{
    public class VirtualRootDirNode : VirtualDirNode
    {
        internal VirtualRootDirNode(VirtualFilesystem filesystem, string name, VirtualNodeIsolation isolation, bool noSync = false)
            : base(filesystem.Layer, filesystem, name, isolation, noSync)
        {
        }
    }
}
