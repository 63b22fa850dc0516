/*
 * Compares two configuration files layer by layer and reports which filesystem and registry nodes
 * exist in only one of them, plus nodes present in both whose isolation, hide or read-only
 * settings differ. Compare loads both files, then _CompareLayers pairs the layers by position. For
 * each pair, _GetPaths turns the registry and filesystem subsystems into lists sorted by
 * lower-cased full path, and _CompareLists merges each pair of lists in one pass. _CollapsePaths
 * then drops entries whose parent is already reported. Write renders the resulting Result as plain
 * text, with errors first and then four sections per layer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PelvaZa.Config;
using System.Linq;
using System.IO;

namespace TelvoVex.Common.Debugger.Config {
    public static class Comparer {
        /// <summary>
        /// Results of one comparison; Errors collects reasons the comparison stopped or skipped a
        /// layer, and LayerResults holds one entry per layer pair whose names matched.
        /// </summary>
        public class Result {
            public string Config1;
            public string Config2;
            public List<LayerResult> LayerResults;
            public List<string> Errors;

            public Result() {
                LayerResults = new List<LayerResult>();
                Errors = new List<string>();
            }

            /// <summary>
            /// Creates the layer entry and appends it to LayerResults, so layers appear in the
            /// report in comparison order.
            /// </summary>
            public LayerResult AddLayerResult(string layerName) {
                var layerResult = new LayerResult(layerName);
                LayerResults.Add(layerResult);
                return layerResult;
            }
        }

        public class LayerResult {
            public string LayerName;
            public List<PathResult> NewRegistry;
            public List<PathResult> RemovedRegistry;
            public List<PathResult> NewFileSystem;
            public List<PathResult> RemovedFileSystem;

            /// <summary>
            /// The four lists start empty, and _CompareLayers replaces them with the collapsed
            /// comparison output.
            /// </summary>
            public LayerResult(string layerName) {
                LayerName = layerName;
                NewRegistry = new List<PathResult>();
                RemovedRegistry = new List<PathResult>();
                NewFileSystem = new List<PathResult>();
                RemovedFileSystem = new List<PathResult>();
            }

            public bool HasDiffs {
                get {
                    return NewFileSystem.Any()
                        || RemovedFileSystem.Any()
                        || NewRegistry.Any()
                        || RemovedRegistry.Any();
                }
            }
        }

        /// <summary>
        /// One reported node, identified by its full path. Equality and hashing both use FullPath
        /// with ordinal, case-sensitive comparison.
        /// </summary>
        public class PathResult {
            public string ParentPath;
            public string Name;
            public string FullPath {
                get;
                private set;
            }

            public PathResult(string parentPath, string name) {
                ParentPath = parentPath;
                Name = name;
                // For example, parent "C:\x" and name "y" give "C:\x\y".
                FullPath = ParentPath + "\\" + Name;
            }

            /// <summary>
            /// The node must have a parent, because its parent's full path is read directly.
            /// </summary>
            public static PathResult Create(VirtualNode n) {
                return new PathResult(n.Parent.GetFullPath(), n.Name);
            }

            public override string ToString() {
                return FullPath;
            }

            public override bool Equals(object obj) {
                var otherObj = obj as PathResult;
                if (otherObj == null)
                    return false;

                return FullPath.Equals(otherObj.FullPath);
            }

            public override int GetHashCode() {
                return FullPath.GetHashCode();
            }
        }

        public class PathResultSettings {
            public VirtualNodeIsolation Isolation;
            public bool Hide;
            public bool ReadOnly;

            public PathResultSettings(VirtualNode n) {
                Isolation = n.Isolation;
                Hide = n.Hide;
                ReadOnly = n.ReadOnly;
            }
        }

        /// <summary>
        /// A node that exists in both configs with different settings. _CompareLists places it in
        /// the "new" list of config2, and _CollapsePaths never uses it to hide its children.
        /// </summary>
        public class PathResultSettingsDiff : PathResult {
            public PathResultSettings Settings1;
            public PathResultSettings Settings2;

            public PathResultSettingsDiff(string parentPath, string name)
                : base(parentPath, name) {

            }

            public static PathResultSettingsDiff Create(VirtualNode n1, VirtualNode n2) {
                // The paths are matched ignoring case, but the reported path and casing come from
                // n1.
                if (!n1.GetFullPath().Equals(n2.GetFullPath(), StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("The nodes must match");

                return new PathResultSettingsDiff(n1.Parent.GetFullPath(), n1.Name) { 
                    Settings1 = new PathResultSettings(n1),
                    Settings2 = new PathResultSettings(n2)
                };
            }

            public static bool CompareNodeSettings(VirtualNode n1, VirtualNode n2) {
                return n1.Isolation == n2.Isolation &&
                    n1.Hide == n2.Hide &&
                    n1.ReadOnly == n2.ReadOnly;
            }

            /// <summary>
            /// Only settings that differ are appended, for example "C:\x\y, read-only False !=
            /// True".
            /// </summary>
            public override string ToString() {
                var sb = new StringBuilder();
                sb.Append(base.ToString());
                if (Settings1.Isolation != Settings2.Isolation)
                    sb.AppendFormat(", iso {0} != {1}", Settings1.Isolation, Settings2.Isolation);

                if (Settings1.ReadOnly != Settings2.ReadOnly)
                    sb.AppendFormat(", read-only {0} != {1}", Settings1.ReadOnly, Settings2.ReadOnly);

                if (Settings1.Hide != Settings2.Hide)
                    sb.AppendFormat(", hidden {0} != {1}", Settings1.Hide, Settings2.Hide);

                return sb.ToString();
            }
        }

        public static void Write(Result res, TextWriter writer) {
            // The bar starts with a newline, so each heading is followed by a line of 60 plus
            // signs. It contains no braces, so appending it to a format string leaves the {0}
            // placeholder intact.
            var bar = "\n" + new string('+', 60);
            writer.WriteLine("Config1: " + res.Config1);
            writer.WriteLine("Config2: " + res.Config2);
            writer.WriteLine();
            writer.WriteLine("NOTE: This only compares existance of files and registry keys. This doesn't compare registry values or file contents.");
            writer.WriteLine();


            // Errors are printed before the layer sections; sections with empty lists are skipped
            // entirely.
            if (res.Errors.Any()) {
                writer.WriteLine("Errors:" + bar);
                res.Errors.ForEach(l => writer.WriteLine(l));
                writer.WriteLine();
            }

            foreach (var layerRes in res.LayerResults) {
                if (layerRes.NewFileSystem.Any()) {
                    writer.WriteLine("New filesystem entries in config2 in {0} layer:" + bar, layerRes.LayerName);
                    layerRes.NewFileSystem.ForEach(l => writer.WriteLine(l));
                    writer.WriteLine();
                }
                if (layerRes.RemovedFileSystem.Any()) {
                    writer.WriteLine("Removed filesystem entries from config1 in {0} layer:" + bar, layerRes.LayerName);
                    layerRes.RemovedFileSystem.ForEach(l => writer.WriteLine(l));
                    writer.WriteLine();
                }
                if (layerRes.NewRegistry.Any()) {
                    writer.WriteLine("New registry entries in config2 in {0} layer:" + bar, layerRes.LayerName);
                    layerRes.NewRegistry.ForEach(l => writer.WriteLine(l));
                    writer.WriteLine();
                }
                if (layerRes.RemovedRegistry.Any()) {
                    writer.WriteLine("Removed registry entries from config1 in {0} layer:" + bar, layerRes.LayerName);
                    layerRes.RemovedRegistry.ForEach(l => writer.WriteLine(l));
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Returns a Result even on failure: problems are recorded in Errors rather than thrown.
        /// </summary>
        public static Result Compare(string configPath1, string configPath2) {
            var res = new Result();
            res.Config1 = configPath1;
            res.Config2 = configPath2;
            // Both configurations are disposed when the block ends, including on the early return.
            using (var config1 = new Configuration())
            using (var config2 = new Configuration()) {
                config1.Load(configPath1);
                config2.Load(configPath2);

                // With mismatched target architectures no layers are compared, so LayerResults
                // stays empty and only the error is reported.
                if (config1.VirtualMachine.TargetArchitecture != config2.VirtualMachine.TargetArchitecture) {
                    res.Errors.Add("Cannot compare configs: incompatible target architecture");
                    return res;
                }

                _CompareLayers(res, config1, config2);
            }
            return res;
        }

        private static void _CompareLayers(Result res, Configuration config1, Configuration config2) {
            // Layers are filtered the same way on both sides before comparing, so the positional
            // pairing below lines up.
            var layers1 = _FilterLayers(config1.Layers);
            var layers2 = _FilterLayers(config2.Layers);

            // A differing layer count aborts the whole comparison, because layers are matched by
            // index rather than by name.
            if (layers1.Length != layers2.Length) {
                res.Errors.Add("Cannot compare configs: different number of layers");
                return;
            }

            for (int i = 0; i < layers1.Length; i++ ) {
                var layer1 = layers1[i];
                var layer2 = layers2[i];
                // A name mismatch at one index only skips that pair; later pairs are still
                // compared.
                if (layer1.Name != layer2.Name) {
                    res.Errors.Add(string.Format("Layer '{0}' != '{1}'", layer1.Name, layer2.Name));
                    continue;
                }

                var layerRes = res.AddLayerResult(layer1.Name);

                var r1 = _GetPaths(layer1.Registry);
                var r2 = _GetPaths(layer2.Registry);
                List<PathResult> addedInConfig1, addedInConfig2;
                // Nodes found only in config1 are reported as removed, and nodes found only in
                // config2 (plus settings differences) are reported as new.
                _CompareLists(r1, r2, out addedInConfig1, out addedInConfig2);
                layerRes.RemovedRegistry = _CollapsePaths(addedInConfig1);
                layerRes.NewRegistry = _CollapsePaths(addedInConfig2);

                var f1 = _GetPaths(layer1.Filesystem);
                var f2 = _GetPaths(layer2.Filesystem);
                _CompareLists(f1, f2, out addedInConfig1, out addedInConfig2);
                layerRes.RemovedFileSystem = _CollapsePaths(addedInConfig1);
                layerRes.NewFileSystem = _CollapsePaths(addedInConfig2);
            }
        }

        /// <summary>
        /// Excludes any layer named "garrario", compared ignoring case.
        /// </summary>
        private static Layer[] _FilterLayers(Layers layers) {
            return layers.Where(l => !l.Name.Equals("garrario", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        private static List<VirtualNode> _GetPaths(VirtualSubsystem subsystem) {
            // Sorting by lower-cased full path is what _CompareLists relies on. It uses the same
            // ToLower-then-CompareTo ordering, so the merge walks both lists consistently.
            return _FlattenList(subsystem.All()).OrderBy(n => n.GetFullPath().ToLower()).ToList();
        }

        /// <summary>
        /// Only container nodes contribute, through GetAllChildren; the top-level nodes themselves
        /// never appear, and non-container top-level nodes are dropped.
        /// </summary>
        private static IEnumerable<VirtualNode> _FlattenList(IEnumerable<VirtualNode> list) {
            return list.SelectMany(r => {
                var cont = r as VirtualContainerNode;
                if (cont != null)
                    return cont.GetAllChildren();
                else
                    return new List<VirtualNode>();
            });
        }

        /// <summary>
        /// Compares sorted lists and calculates the differences - the nodes that aren't present in both lists.
        /// The lists are expected to be sorted by full path case insensitive.
        /// </summary>
        /// <param name="nodesFromConfig1">Nodes from list 1.</param>
        /// <param name="nodesFromConfig2">Nodes from list 2</param>
        /// <param name="addedInConfig1">The missing nodes in list 2.</param>
        /// <param name="addedInConfig2">The missing nodes in list 1.</param>
        private static void _CompareLists(List<VirtualNode> nodesFromConfig1, List<VirtualNode> nodesFromConfig2, out List<PathResult> addedInConfig1, out List<PathResult> addedInConfig2) {
            addedInConfig1 = new List<PathResult>();
            addedInConfig2 = new List<PathResult>();

            int i, j;
            // This is a merge-join over two sorted lists. For example, list1 [a, b] and list2 [b,
            // c]: a < b puts a in addedInConfig1; b == b advances both after a settings check;
            // list1 then runs out, so the tail loop adds c to addedInConfig2.
            for (i = 0, j = 0; i < nodesFromConfig1.Count && j < nodesFromConfig2.Count; ) {
                int cmp = nodesFromConfig1[i].GetFullPath().ToLower().CompareTo(nodesFromConfig2[j].GetFullPath().ToLower());
                if (cmp == 0) {
                    if (!PathResultSettingsDiff.CompareNodeSettings(nodesFromConfig1[i], nodesFromConfig2[j])) {
                        addedInConfig2.Add(PathResultSettingsDiff.Create(nodesFromConfig1[i], nodesFromConfig2[j]));
                    }
                    ++i; ++j;
                }
                else if (cmp < 0) {
                    addedInConfig1.Add(PathResult.Create(nodesFromConfig1[i]));
                    ++i;
                }
                else if (cmp > 0) {
                    addedInConfig2.Add(PathResult.Create(nodesFromConfig2[j]));
                    ++j;
                }
            }

            // At most one of the two tail loops adds anything, because the main loop ends only
            // when one list is exhausted.
            while (j < nodesFromConfig2.Count) {
                addedInConfig2.Add(PathResult.Create(nodesFromConfig2[j]));
                ++j;
            }

            for (; i < nodesFromConfig1.Count; ++i) {
                addedInConfig1.Add(PathResult.Create(nodesFromConfig1[i]));
            }
        }

        /// <summary>
        /// Expects input in sorted path order, so parents come before their descendants. Each
        /// non-settings entry's path goes into the set, and an entry is kept only if its parent
        /// path is not already in the set. For example, "R\a", "R\a\b" and "R\a\b\c" collapse to
        /// "R\a". "R\a\b" is dropped but still added to the set, so "R\a\b\c" is dropped as well.
        /// </summary>
        private static List<PathResult> _CollapsePaths(List<PathResult> list) {
            var res = new List<PathResult>();
            var parentPathSet = new HashSet<string>();
            foreach (var el in list) {
                if (!(el is PathResultSettingsDiff))
                    parentPathSet.Add(el.FullPath);

                if (!parentPathSet.Contains(el.ParentPath))
                    res.Add(el);
            }
            return res;
        }
    }
}
