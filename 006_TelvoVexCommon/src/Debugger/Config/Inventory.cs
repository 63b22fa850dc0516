/*
 * Lists the files found across all layers of a configuration, optionally with file versions and an
 * extension filter. It can write that list as a report or as a batch script of xcopy commands.
 * Create builds the list, with paths deduplicated ignoring case, and is the only way to get an
 * instance because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using PelvaZa.Config;

namespace TelvoVex.Common.Debugger.Config {
    public class Inventory {
        private List<InventoryItem> _items;

        private Inventory() {
        }

        private class InventoryItem {
            public string Path { get; private set; }
            public List<Version> Versions { get; private set; }

            public InventoryItem(string path) {
                Path = path;
                Versions = new List<Version>();
            }
        }

        public static Inventory Create(Configuration config, bool includeVersion = false, string[] fileExtsToInclude = null) {
            // Configurations loaded from a binary file are rejected before any scanning.
            if (config.LoadedFromBinary) {
                throw new InvalidOperationException("Binary configs are not supported. Export and load from xappl.");
            }

            // The same path in several layers maps to a single item, because keys are compared
            // ignoring case.
            var itemMap = new Dictionary<string, InventoryItem>(StringComparer.OrdinalIgnoreCase);
            if (fileExtsToInclude == null)
                fileExtsToInclude = new string[] {};

            // Path.GetExtension includes the leading dot, so filter entries must look like ".dll".
            // An empty filter keeps all files.
            var fileExtsToIncludeSet = new HashSet<string>(fileExtsToInclude, StringComparer.OrdinalIgnoreCase);
            foreach (var layer in config.Layers) {
                var files = layer.Filesystem.Files();
                if (fileExtsToIncludeSet.Any()) {
                    files = files.Where(n => fileExtsToIncludeSet.Contains(Path.GetExtension(n.Name)));
                }

                foreach (var file in files) {
                    var fileName = file.GetFullPath();
                    InventoryItem item;
                    if (!itemMap.TryGetValue(fileName, out item)) {
                        item = new InventoryItem(fileName);
                        itemMap.Add(fileName, item);
                    }

                    if (includeVersion) {
                        // A file whose version lookup raises ArgumentException is still listed,
                        // just without a version. A path found in several layers can collect
                        // several versions.
                        try {
                            item.Versions.Add(LongFile.GetFileVersion(file.SourcePath));
                        }
                        catch (ArgumentException) {
                        }
                    }
                }
            }

            return new Inventory() { _items = itemMap.Values.ToList() };
        }

        public void WriteReport(string path) {
            using (var w = new StreamWriter(path)) {
                // Each line is the lower-cased path, followed by ": v1, v2" when versions were
                // collected.
                foreach (var item in _items.OrderBy(i => i.Path)) {
                    w.Write(item.Path.ToLowerInvariant());
                    if (item.Versions.Any()) {
                        w.Write(": {0}", string.Join(", ", item.Versions));
                    }

                    w.WriteLine();
                }
            }
        }

        public void CreateCopyScript(string path) {
            using (var w = new StreamWriter(path)) {
                // The script stores its first command-line argument as the destination root.
                w.WriteLine("set destDir=%1");
                foreach (var item in _items.OrderBy(i => i.Path)) {
                    var dir = Path.GetDirectoryName(item.Path);
                    // Each file is copied into a subfolder of the destination named after the
                    // directory part of its stored path. The trailing backslash together with /i
                    // makes xcopy treat the target as a folder.
                    w.WriteLine("xcopy /h /i /y \"{0}\" \"%destDir%\\{1}\\\"",
                        PathReplacer.RevertPath(item.Path, false),
                        dir);
                }
            }
        }
    }
}
