/*
 * Chooses the tree implementation for a TreeType and roots it at the given path. Any type other
 * than FileSystem or Registry throws.
 */
namespace Braretro.Cmd.Commands.Diff
{
    internal static class TreeFactory
    {
        public static Tree CreateTree(TreeType type, string path)
        {
            if (type == TreeType.FileSystem)
            {
                return new SandboxFileSystem(path);
            }
            else if (type == TreeType.Registry)
            {
                return new SandboxRegistry(path);
            }
            else
                throw new System.Exception("Tree type not implemented");
        }
    }
}
