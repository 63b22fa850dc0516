using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PelvaZa.Config;

namespace Braretro.Cmd.FileSystem
{
    /// <summary>
    /// The files that the layers of a set of image configurations put in one virtual folder; a
    /// later layer's file replaces an earlier one of the same name.
    /// </summary>
    public class ConfigurationsFileSystem
    {
        private readonly List<VirtualFilesystem> _fileSystems;

        public ConfigurationsFileSystem(IEnumerable<Configuration> configurations)
        {
            _fileSystems = configurations.SelectMany(c => c.Layers.Select(l => l.Filesystem)).ToList();
        }

        /// <summary>Files in the folder (a path as the container sees it) whose names match the '*'/'?' pattern.</summary>
        public IEnumerable<VirtualFileNode> GetFiles(string directory, string pattern)
        {
            var match = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            var files = new Dictionary<string, VirtualFileNode>(StringComparer.OrdinalIgnoreCase);
            string virtualDir = PathReplacer.ReplacePath(directory);
            foreach (VirtualFilesystem fs in _fileSystems)
            {
                VirtualDirNode dir = fs.GetDir(virtualDir);
                if (dir == null)
                    continue;
                foreach (VirtualFileNode file in dir.Items.OfType<VirtualFileNode>().Where(f => match.IsMatch(f.Name)))
                    files[file.Name] = file;
            }
            return files.Values;
        }
    }
}
