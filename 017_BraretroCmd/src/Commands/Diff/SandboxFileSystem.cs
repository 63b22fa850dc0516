/*
 * Exposes a folder on disk as a Tree, returning files, sub-folders and deletion markers below a
 * given path as paths relative to the folder root, so each result can be passed back in as the
 * next path.
 */
using System.Collections.Generic;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands.Diff
{
    class SandboxFileSystem : Tree
    {
        private string _prefixPath;

        public SandboxFileSystem(string prefixPath)
        {
            // The trailing backslash makes each Substring below drop the separator too, so results
            // have no leading backslash.
            _prefixPath = prefixPath.EndsWith("\\") ? prefixPath :  prefixPath + "\\";
        }

        public IEnumerable<string> GetDeletedItems(string path)
        {
            foreach (var file in LongFile.GetFiles(System.IO.Path.Combine(_prefixPath, path), "*.__deleted__"))
            {
                if (file.StartsWith(_prefixPath))
                {
                    // Strips both the prefix and the marker suffix: with prefix "C:\sb\",
                    // "C:\sb\d\f.txt.__deleted__" yields "d\f.txt".
                    yield return file.Substring(_prefixPath.Length, file.Length - ".__deleted__".Length - _prefixPath.Length);
                }
            }
        }

        public IEnumerable<string> GetSubNodes(string path)
        {
            foreach (var subNode in LongFile.GetDirectories(System.IO.Path.Combine(_prefixPath, path)))
            {
                if (subNode.StartsWith(_prefixPath))
                {
                    yield return subNode.Substring(_prefixPath.Length);
                }
            }
        }

        public IEnumerable<string> GetLeaves(string path)
        {
            foreach (var leaf in LongFile.GetFiles(System.IO.Path.Combine(_prefixPath, path)))
            {
                if (leaf.StartsWith(_prefixPath))
                {
                    yield return leaf.Substring(_prefixPath.Length);
                }
            }
        }
    }
}
