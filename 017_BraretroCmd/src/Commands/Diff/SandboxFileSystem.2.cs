/*
 * Presents a directory on disk as a tree whose nodes are subdirectories and whose leaves are
 * files, with every returned path relative to the prefix given at construction. Each query
 * combines the prefix with the requested relative path, lists that one directory level, and yields
 * results lazily. Entries whose name ends in ".__deleted__" stand for deleted items, which
 * GetDeletedItems reports under their name without the suffix.
 */
using System.Collections.Generic;
using System.IO;

namespace Braretro.Cmd.Commands.Diff
{
    internal class SandboxFileSystem : Tree
    {
        private string _prefixPath;

        private DirectoryInfo _dirInfo;

        public SandboxFileSystem(string prefixPath)
        {
            _prefixPath = prefixPath;
            _dirInfo = new DirectoryInfo(prefixPath);
        }


        /// <summary>
        /// Marked files and marked directories are treated alike: under path "a", an entry
        /// "b.txt.__deleted__" yields "a\b.txt". GetSubNodes and GetLeaves do not filter on the
        /// suffix, so these marker entries also appear there.
        /// </summary>
        public IEnumerable<string> GetDeletedItems(string path)
        {
            var dirPath = Path.Combine(_prefixPath, path);
            // A missing directory gives an empty sequence instead of an exception; because this is
            // an iterator, the check runs only when enumeration starts.
            if (!Directory.Exists(dirPath))
                yield break;
            var dirInfo = new DirectoryInfo(dirPath);
            foreach (var info in dirInfo.GetFileSystemInfos())
            {
                if (info is DirectoryInfo)
                {
                    if (info.Name.EndsWith(".__deleted__"))
                        yield return Path.Combine(path, info.Name.Substring(0,
                            info.Name.Length - ".__deleted__".Length));
                }
                else if (info is FileInfo)
                {
                    if (info.Name.EndsWith(".__deleted__"))
                        yield return Path.Combine(path,
                            info.Name.Substring(0, info.Name.Length - ".__deleted__".Length));
                }
            }
        }


        public IEnumerable<string> GetSubNodes(string path)
        {
            var dirPath = Path.Combine(_prefixPath, path);
            if (!Directory.Exists(dirPath))
                yield break;
            var dirInfo = new DirectoryInfo(dirPath);
            foreach (var info in dirInfo.GetFileSystemInfos())
            {
                if (info is DirectoryInfo)
                {
                    yield return Path.Combine(path, info.Name);
                }
            }
        }

        /// <summary>
        /// Only files are yielded, each joined onto the caller's relative path.
        /// </summary>
        public IEnumerable<string> GetLeaves(string path)
        {
            var dirPath = Path.Combine(_prefixPath, path);
            if (!Directory.Exists(dirPath))
                yield break;
            var dirInfo = new DirectoryInfo(dirPath);
            foreach (var info in dirInfo.GetFileSystemInfos())
            {
                if (info is FileInfo)
                {
                    yield return Path.Combine(path, info.Name);
                }
            }
        }
    }
}
