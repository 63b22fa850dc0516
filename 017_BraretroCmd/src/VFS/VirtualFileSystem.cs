/*
 * Resolves a sandbox's paths against three sources: the layered virtual filesystems of downloaded
 * images, configured mount points, and the native disk with its sandboxed copies. Create loads the
 * configuration of every flattened image and gathers the filesystems of all their layers. A lookup
 * first tries the mounts, matching on lower-cased path components, and then the deepest virtual
 * directory recorded in any layer. That directory's isolation decides whether the native tree, the
 * sandbox copy or nothing is visible. GetFilesAndDirectories builds a directory listing by
 * combining root, virtual, native, mounted and sandbox entries and then subtracting hidden ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Images;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Properties;
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace Braretro.Cmd.VFS
{
    public class VirtualFileSystem
    {
        /// <summary>
        /// Roaming mods directory derived from the sandbox path; sandboxed copies of paths live
        /// beneath it, and GetVirtualDirectory strips it off again.
        /// </summary>
        readonly string _sandboxFileSystemPath;
        /// <summary>
        /// Layer filesystems in configuration order; later entries override earlier ones for the
        /// same directory in _GetVirtualDirectories.
        /// </summary>
        readonly IEnumerable<VirtualFilesystem> _fileSystems;
        /// <summary>
        /// Mount points are searched in their configured order, and the first prefix match wins.
        /// </summary>
        readonly MountConfig _mountConfig;

        public VirtualFileSystem(string sandBoxPath, IEnumerable<VirtualFilesystem> fileSystems, MountConfig mountConfig)
        {
            _sandboxFileSystemPath = Paths.GetRoamingModsPathFromSandbox(sandBoxPath);
            _fileSystems = fileSystems;
            _mountConfig = mountConfig;
        }

        /// <summary>
        /// Every flattened image must have its configuration file on disk; the first missing one
        /// aborts creation with InvalidOperationException before any filesystem is built.
        /// </summary>
        public static VirtualFileSystem Create(string sandboxDir, MountConfig mountConfig, IEnumerable<DownloadedImages> images)
        {
            var flattenedDownloadedImages = DownloadedImages.Flatten(images);

            var configs = new List<Configuration>();
            foreach (var downloadedImage in flattenedDownloadedImages)
            {
                if (!File.Exists(downloadedImage.Path))
                {
                    throw new InvalidOperationException($"Missing the *.svm or xreg file for: {downloadedImage}. Path tried: {downloadedImage.Path}");
                }

                var config = ConfigurationLoader.GetWithFiles(downloadedImage.Path);
                configs.Add(config);
            }

            // Flattens to one list of the filesystems of every layer of every configuration,
            // keeping image order and then layer order.
            var virtualFilesystems = configs.Select(c => c.Layers.Select(o => o.Filesystem)).SelectMany(x => x).ToList();
            return new VirtualFileSystem(sandboxDir, virtualFilesystems, mountConfig);
        }

        /// <summary>
        /// Maps a path into the sandbox by rewriting it with PathReplacer and appending the result
        /// to the roaming mods directory.
        /// </summary>
        public string GetSandboxedDirectory(string path)
        {
            return Path.Combine(_sandboxFileSystemPath, PathReplacer.ReplacePath(path));
        }

        /// <summary>
        /// Inverse of GetSandboxedDirectory; the culture-sensitive, case-sensitive StartsWith
        /// leaves non-sandbox paths unchanged, while for sandbox paths the root and the separator
        /// after it are cut off before the rest is reverted.
        /// </summary>
        public string GetVirtualDirectory(string path)
        {
            // Skip over the sandbox module stem for sandboxed paths
            if (!path.StartsWith(_sandboxFileSystemPath))
            {
                return path;
            }
            return PathReplacer.RevertPath(path.Substring(_sandboxFileSystemPath.Length + 1));
        }

        /// <summary>
        /// Checks in a fixed order: an existing sandbox copy wins, then a matching mount decides
        /// alone, and otherwise the deepest virtual directory and its isolation decide.
        /// </summary>
        public bool DirectoryExists(string path)
        {
            // First, check if the path simply matches the sandbox directory.
            if (LongFile.DirectoryExists(GetSandboxedDirectory(path)))
            {
                return true;
            }

            var pathComponents = _GetPathComponents(path);

            var mountedPath = _GetMatchingMountedPath(pathComponents);
            if (mountedPath != null)
            {
                return LongFile.DirectoryExists(mountedPath);
            }

            var vDir = _GetVirtualDirectory(path, pathComponents);
            if (vDir == null)
            {
                return false;
            }
            switch (vDir.BestIsolation)
            {
                case VirtualNodeIsolation.WriteCopy:
                case VirtualNodeIsolation.Merge:
                    // Only the matched virtual directory itself is known to exist; for example, a
                    // match at component index 2 with a three-component path gives 2 + 1 == 3 and
                    // true. A deeper path exists only if its native counterpart does.
                    if (vDir.Depth + 1 == pathComponents.Length)
                    {
                        return true;
                    }
                    return LongFile.DirectoryExists(PathReplacer.RevertPath(path));
                case VirtualNodeIsolation.Full:
                    // The sandboxed directory doesn't exist, therefore an isolated directory doesn't exist either
                    return vDir.Depth + 1 == pathComponents.Length;
                case VirtualNodeIsolation.Hide:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Describes how a directory's listing is assembled; null means nothing virtual covers the
        /// path or the path is hidden.
        /// </summary>
        MergedDirectory _GetMergedDirectory(string path)
        {
            var pathComponents = _GetPathComponents(path);

            var mountedPath = _GetMatchingMountedPath(pathComponents);
            if (mountedPath != null)
            {
                // For a mounted path, only the mount's native path and the caller's path are
                // filled in, so listing entries are re-rooted onto the caller's path.
                return new MergedDirectory(null, null, null, mountedPath, path);
            }

            var vDir = _GetVirtualDirectory(path, pathComponents);
            if (vDir == null)
            {
                return null;
            }

            switch (vDir.BestIsolation)
            {
                case VirtualNodeIsolation.WriteCopy:
                case VirtualNodeIsolation.Merge: // The native directory is merged with the virtual ones
                    return new MergedDirectory(vDir.VirtualDirNodes, path, GetSandboxedDirectory(path), null, null);
                case VirtualNodeIsolation.Full: // Isolated; the native directory isn't used
                    return new MergedDirectory(vDir.VirtualDirNodes, null, GetSandboxedDirectory(path), null, null);
                case VirtualNodeIsolation.Hide:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rewrites the path, checks the upper-cased result is a valid root, then lower-cases it
        /// and splits it on either slash, dropping empty pieces; for example, a rewritten path
        /// X:\Windows\\Fonts yields x:, windows and fonts. An invalid root throws
        /// ErrorMsgException.
        /// </summary>
        string[] _GetPathComponents(string path)
        {
            var replacedPath = PathReplacer.ReplacePath(path);
            if (!VirtualFilesystem.IsValidRoot(replacedPath.ToUpper()))
            {
                throw new ErrorMsgException(Resources.Command_InvalidPath1, path);
            }
            replacedPath = replacedPath.ToLowerInvariant();
            return replacedPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A mount matches when its lower-cased target components form a prefix of the path
        /// components. The rest of the path is appended to the reverted mount source; for example,
        /// target A\B with components a, b, c, d gives source\c\d, with the remainder in lower
        /// case.
        /// </summary>
        string _GetMatchingMountedPath(string[] pathComponents)
        {
            foreach (var mountPoint in _mountConfig.Mounts)
            {
                var mountComponents = mountPoint.TargetPath.ToLowerInvariant().Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // A target deeper than the path cannot be its prefix, so it is skipped before
                // comparing.
                if (mountComponents.Length > pathComponents.Length)
                {
                    continue;
                }
                var matched = true;
                for (var i = 0; i < mountComponents.Length; i++)
                {
                    if (pathComponents[i] != mountComponents[i])
                    {
                        matched = false;
                        break;
                    }
                }
                if (!matched)
                {
                    continue;
                }

                var path = string.Join(Path.DirectorySeparatorChar.ToString(), pathComponents, mountComponents.Length, pathComponents.Length - mountComponents.Length);
                path = Path.Combine(PathReplacer.RevertPath(mountPoint.SourcePath), path);
                return path;
            }
            return null;
        }

        /// <summary>
        /// Returns null when no prefix of the path is a recorded virtual directory. Otherwise it
        /// returns the deepest match's isolation and component index; for example, components x:,
        /// a, b with only x:\a recorded give depth 1. The nodes are looked up by the full path.
        /// </summary>
        VirtualDirectory _GetVirtualDirectory(string path, string[] pathComponents)
        {
            var virtualDirs = _GetVirtualDirectories();

            var deepestMatchedDir = -1;
            // This starting value is never used, because no match returns null.
            var deepestMatchIsolation = VirtualNodeIsolation.Full;
            for (int i = 0; i < pathComponents.Length; i++)
            {
                // The prefix is rebuilt one component deeper each round, so the last match found
                // is the deepest. It is joined with backslashes, as the layers' full paths are.
                var subPath = string.Join("\\", pathComponents, 0, i + 1).ToLowerInvariant();
                VirtualNodeIsolation isolation;
                if (virtualDirs.TryGetValue(subPath, out isolation))
                {
                    deepestMatchedDir = i;
                    deepestMatchIsolation = isolation;
                }
            }
            if (deepestMatchedDir < 0)
            {
                return null;
            }

            return new VirtualDirectory(_GetVirtualDirNodes(path), deepestMatchIsolation, deepestMatchedDir);
        }

        /// <summary>
        /// Walks up through parent directories until some filesystem has a node at that level, and
        /// returns the nodes from every filesystem there. Path.GetDirectoryName yields null at a
        /// root, which ends the loop with an empty list.
        /// </summary>
        public List<VirtualDirNode> GetNearestDirNode(string path)
        {
            while (!String.IsNullOrEmpty(path))
            {
                var vDirNodes = new List<VirtualDirNode>();
                foreach (var vfs in _fileSystems)
                {
                    var vDirNode = vfs.GetDir(path, false);
                    if (vDirNode != null)
                    {
                        vDirNodes.Add(vDirNode);
                    }
                }
                if (vDirNodes.Count > 0)
                {
                    return vDirNodes;
                }

                path = Path.GetDirectoryName(path);
            }
            return new List<VirtualDirNode>();
        }

        /// <summary>
        /// Collects the node at the rewritten path from each filesystem that has one, in filesystem
        /// order.
        /// </summary>
        IEnumerable<VirtualDirNode> _GetVirtualDirNodes(string path)
        {
            var replacedPath = PathReplacer.ReplacePath(path);
            var vDirNodes = new List<VirtualDirNode>();
            foreach (var vfs in _fileSystems)
            {
                var vDirNode = vfs.GetDir(replacedPath);
                if (vDirNode != null)
                {
                    vDirNodes.Add(vDirNode);
                }
            }
            return vDirNodes;
        }

        /// <summary>
        /// Maps the lower-cased full path of every directory and root in all layers to its
        /// isolation.
        /// </summary>
        Dictionary<string, VirtualNodeIsolation> _GetVirtualDirectories()
        {
            var virtualDirs = new Dictionary<string, VirtualNodeIsolation>();
            foreach (var fs in _fileSystems)
            {
                foreach (var dNode in fs.Dirs().Concat(fs.Roots))
                {
                    var lcPath = dNode.GetFullPath().ToLowerInvariant();
                    var isolation = dNode.Isolation;
                    VirtualNodeIsolation dummy;
                    // Remove then Add lets a later filesystem's isolation replace an earlier one
                    // for the same path instead of throwing on the duplicate key.
                    if (virtualDirs.TryGetValue(lcPath, out dummy))
                    {
                        virtualDirs.Remove(lcPath);
                    }
                    virtualDirs.Add(lcPath, isolation);
                }
            }
            return virtualDirs;
        }

        public IEnumerable<string> GetFilesAndDirectories(string directoryName, string prefix, bool directoriesOnly = false)
        {
            // Create a regular expression that looks for name entries that match the prefix. The convention is
            // slightly different - * means 'just one level', so the simple .* expression is a bit too greedy;
            // the lazy match catches the regex expression escaping and replaces it with a simpler check
            var regexFromPrefix = new Regex("^" + Regex.Escape(prefix).Replace("\\*", ".+?").Replace("\\?", "."), RegexOptions.IgnoreCase);

            var directory = _GetMergedDirectory(directoryName);
            var union = Enumerable.Empty<string>();
            // With no merged directory the listing is empty, even if a native directory of that
            // name exists.
            if (directory == null)
            {
                return union;
            }

            // Order matters here: Except removes hidden entries only from what has been combined
            // so far, so mounted and sandbox entries added after it stay in the listing.
            if (string.IsNullOrEmpty(directory.MountedNativePath))
            {
                // Virtual entries
                union = union.Union(_GetMatchingRootNodes(directoryName, regexFromPrefix));
                union = union.Union(_GetMatchingVirtualNodes(directoryName, regexFromPrefix, directory.VirtualDirNodes, directoriesOnly));
                // Native results (those that have a virtual counterpart will be overwritten anyway)
                union = union.Union(_GetMatchingNativeItems(prefix, directory.NativePath, directoriesOnly));
                // Isolated virtual entries
                union = union.Except(_GetMatchingHiddenVirtualNodes(directoryName, regexFromPrefix, directory.VirtualDirNodes));
                // Mounted results
                union = union.Union(_GetMatchingMountedItems(directoryName, regexFromPrefix));
                // Sandboxed results (sandboxed versions of virtual entries override the native results)
                union = union.Union(_GetMatchingSandboxItems(prefix, directory.SandboxPath, directoriesOnly));
            }
            else
            {
                // A mounted directory lists only its native source, with each entry re-rooted onto
                // the caller's path.
                union = union.Union(_GetMatchingNativeItems(prefix, directory.MountedNativePath, directory.MountedSandboxPath, directoriesOnly));
            }

            // Duplicates differing only in case collapse to one, but a directory with and without
            // a trailing backslash stays as two strings.
            return union.Distinct(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// For each root under directoryName, takes only the next path component below it. For
        /// example, directoryName X:\ and root X:\Games\Y yield X:\Games\. Roots still containing
        /// '%' after reverting are skipped.
        /// </summary>
        IEnumerable<string> _GetMatchingRootNodes(string directoryName, Regex regexFromPrefix)
        {
            var result = new List<string>();
            foreach (var fs in _fileSystems)
            {
                foreach (var rootNode in fs.Roots)
                {
                    var rootPath = PathReplacer.RevertPath(rootNode.Name);
                    if (rootPath.Contains("%"))
                    {
                        continue;
                    }

                    if (!rootPath.StartsWith(directoryName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    var matchAfterDirectory = rootPath.Substring(directoryName.Length);
                    var firstBackslash = matchAfterDirectory.IndexOf('\\');
                    if (firstBackslash != -1)
                    {
                        matchAfterDirectory = matchAfterDirectory.Substring(0, firstBackslash);
                    }
                    if (!regexFromPrefix.IsMatch(matchAfterDirectory))
                    {
                        continue;
                    }

                    result.Add(Path.Combine(directoryName, _AddTrailingSlash(matchAfterDirectory)));
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the matching children of every virtual node at this directory; containers get a
        /// trailing backslash, and directoriesOnly drops everything that is not a container.
        /// </summary>
        IEnumerable<string> _GetMatchingVirtualNodes(string directoryName, Regex regexFromPrefix, IEnumerable<VirtualDirNode> virtualDirNodes, bool directoriesOnly)
        {
            if (virtualDirNodes == null)
            {
                return Enumerable.Empty<string>();
            }

            var result = new List<string>();
            foreach (var vNode in virtualDirNodes)
            {
                foreach (var child in vNode.GetAllChildren())
                {
                    if (!regexFromPrefix.IsMatch(child.Name))
                    {
                        continue;
                    }

                    // Skip non-directories if this is a "directories only" scenario
                    if (directoriesOnly && !(child is VirtualContainerNode))
                    {
                        continue;
                    }

                    var nodePath = Path.Combine(directoryName, child.Name);
                    if (child is VirtualContainerNode)
                    {
                        nodePath = _AddTrailingSlash(nodePath);
                    }
                    result.Add(nodePath);
                }
            }
            return result;
        }

        /// <summary>
        /// Produces the matching children marked Hide in the same shapes the other sources use, so
        /// that Except can remove them from the listing.
        /// </summary>
        IEnumerable<string> _GetMatchingHiddenVirtualNodes(string directoryName, Regex regexFromPrefix, IEnumerable<VirtualDirNode> virtualDirNodes)
        {
            if (virtualDirNodes == null)
            {
                return Enumerable.Empty<string>();
            }

            var result = new List<string>();
            foreach (var vNode in virtualDirNodes)
            {
                foreach (var child in vNode.GetAllChildren())
                {
                    if (regexFromPrefix.IsMatch(child.Name) && child.Isolation == VirtualNodeIsolation.Hide)
                    {
                        result.Add(Path.Combine(directoryName, child.Name));
                        // The virtual listing gives a directory a trailing backslash, so that form
                        // is subtracted too.
                        if (child is VirtualContainerNode)
                        {
                            result.Add(_AddTrailingSlash(Path.Combine(directoryName, child.Name)));
                        }
                    }
                }
            }
            return result;
        }

        IEnumerable<string> _GetMatchingNativeItems(string prefix, string nativePath, bool directoriesOnly)
        {
            if (nativePath == null)
            {
                return Enumerable.Empty<string>();
            }

            // The prefix gets a trailing '*' so that native names beginning with it are listed.
            return Util.GetFilesAndDirectories(nativePath, prefix + "*", directoriesOnly);
        }

        /// <summary>
        /// Lists the native directory and replaces its leading path with replacementPath. For
        /// example, nativePath D:\src, item D:\src\f.txt and replacementPath X:\m\ give X:\m\f.txt.
        /// No separator is inserted, so replacementPath must end with one.
        /// </summary>
        IEnumerable<string> _GetMatchingNativeItems(string prefix, string nativePath, string replacementPath, bool directoriesOnly)
        {
            if (nativePath == null)
            {
                return Enumerable.Empty<string>();
            }

            var prefixLength = _AddTrailingSlash(nativePath).Length;
            return Util.GetFilesAndDirectories(nativePath, prefix + "*", directoriesOnly)
                .Select(i => replacementPath + i.Substring(prefixLength));
        }

        IEnumerable<string> _GetMatchingMountedItems(string directoryName, Regex regexFromPrefix)
        {
            var result = new List<string>();
            // A trailing backslash is added so a target only matches whole components below the
            // directory.
            var replacedDirectoryName = _AddTrailingSlash(PathReplacer.ReplacePath(directoryName));
            foreach (var mount in _mountConfig.Mounts)
            {
                // The comparison ignores case, as the lower-cased matching used for mounts
                // elsewhere does; being ordinal, it keeps the lengths used below equal.
                if (!mount.TargetPath.StartsWith(replacedDirectoryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var mountComponents = mount.TargetPath;
                // Cuts the target after the first component below the directory; for example,
                // directory X:\a\ and target X:\a\b\c give X:\a\b, and only "b" is tested against
                // the prefix.
                var firstBackslash = mountComponents.IndexOf('\\', replacedDirectoryName.Length);
                if (firstBackslash != -1)
                {
                    mountComponents = mountComponents.Substring(0, firstBackslash);
                }
                if (!regexFromPrefix.IsMatch(mountComponents.Substring(replacedDirectoryName.Length)))
                {
                    continue;
                }

                result.Add(_AddTrailingSlash(PathReplacer.RevertPath(mountComponents)));
            }
            return result;
        }

        IEnumerable<string> _GetMatchingSandboxItems(string prefix, string sandboxPath, bool directoriesOnly)
        {
            if (sandboxPath == null)
            {
                return Enumerable.Empty<string>();
            }

            // Sandbox entries are mapped back to virtual paths so they merge with the entries from
            // the other sources.
            return Util.GetFilesAndDirectories(sandboxPath, prefix + "*", directoriesOnly).Select(d => GetVirtualDirectory(d));
        }

        /// <summary>
        /// Appends a single backslash only when the path does not already end in one, so calling it
        /// twice changes nothing.
        /// </summary>
        string _AddTrailingSlash(string path)
        {
            if (!path.EndsWith("\\"))
            {
                return path + "\\";
            }
            return path;
        }
    }
}
