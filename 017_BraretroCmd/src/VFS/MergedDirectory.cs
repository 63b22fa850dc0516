using System.Collections.Generic;
using PelvaZa.Config;

namespace Braretro.Cmd.VFS
{
    /// <summary>
    /// Where a directory's entries come from when listed: the layers' nodes, the native folder
    /// (null when isolation hides it), the sandbox copy, or a mount's source folder listed under
    /// the requested path.
    /// </summary>
    internal class MergedDirectory
    {
        public readonly IEnumerable<VirtualDirNode> VirtualDirNodes;
        public readonly string NativePath;
        public readonly string SandboxPath;
        public readonly string MountedNativePath;
        public readonly string MountedSandboxPath;

        public MergedDirectory(IEnumerable<VirtualDirNode> virtualDirNodes, string nativePath, string sandboxPath,
            string mountedNativePath, string mountedSandboxPath)
        {
            VirtualDirNodes = virtualDirNodes;
            NativePath = nativePath;
            SandboxPath = sandboxPath;
            MountedNativePath = mountedNativePath;
            MountedSandboxPath = mountedSandboxPath;
        }
    }

    /// <summary>
    /// The layers' nodes for a path, with the isolation of its deepest known prefix and that
    /// prefix's depth (component index).
    /// </summary>
    internal class VirtualDirectory
    {
        public readonly IEnumerable<VirtualDirNode> VirtualDirNodes;
        public readonly VirtualNodeIsolation BestIsolation;
        public readonly int Depth;

        public VirtualDirectory(IEnumerable<VirtualDirNode> virtualDirNodes, VirtualNodeIsolation bestIsolation, int depth)
        {
            VirtualDirNodes = virtualDirNodes;
            BestIsolation = bestIsolation;
            Depth = depth;
        }
    }
}
