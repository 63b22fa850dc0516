/*
 * Base for objects that resolve paths against a current directory. GetFullPath strips surrounding
 * quotes and resolves drive-relative, rooted and relative paths against CurrentPath. Subclasses
 * decide how the current directory is read and changed and what Enter and Leave do.
 */
using System;
using System.IO;
using System.Linq;

namespace Braretro.Cmd.PathContext
{
    public abstract class PathContextInterface
    {
        /// <summary>
        /// Example with current path C:\work: "\tmp" gives C:\tmp, a quoted "a b" gives C:\work\a
        /// b, and D:\x is returned unchanged. With no current path the result is null, even for
        /// rooted input.
        /// </summary>
        public string GetFullPath(string path)
        {
            var currentPath = CurrentPath();
            if (string.IsNullOrWhiteSpace(currentPath)) return null;
            path = _NormalizePath(path);
            if (path.StartsWith("\\")) // "partial rooted" path, ref http://ss64.com/nt/syntax-filenames.html
                return Path.Combine(Path.GetPathRoot(currentPath), path.Substring(1));
            if (Path.IsPathRooted(path) || string.IsNullOrWhiteSpace(currentPath))
                return path;
            return Path.Combine(currentPath, path);
        }

        /// <summary>
        /// Removes leading and trailing " characters from the path.
        /// </summary>
        static string _NormalizePath(string path)
        {
            // Every quote in a leading or trailing run is removed, not just one pair; quotes
            // inside the path stay.
            return path.TrimStart(new[] { '"' }).TrimEnd(new[] { '"' });
        }

        public abstract string CurrentPath();
        public abstract Return ChangePath(string newPath);
        public abstract void Enter();
        public abstract void Leave();
    }
}
