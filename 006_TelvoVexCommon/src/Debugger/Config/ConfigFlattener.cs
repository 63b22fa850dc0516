/*
 * Merges every unconditional, non-default layer of a configuration file into its default layer,
 * then saves the result over the same file. Flatten walks the layers from last to first. For each
 * one, _MergeLayers copies filesystem and registry nodes, shortcuts and the layer's other
 * collections into the default layer, then removes the source layer from the configuration.
 */
using System.Collections.Generic;
using System.Linq;
using PelvaZa.Config;

namespace TelvoVex.Common.Debugger.Config {
    public class ConfigFlattener {
        private string _configPath;

        public ConfigFlattener(string configPath) {
            _configPath = configPath;
        }

        public void Flatten() {
            using (var config = new Configuration()) {
                config.Load(_configPath);
                // The layers are copied to a list before iterating, because _MergeLayers removes
                // layers from config.Layers during the loop.
                var layers = config.Layers.ToList();
                layers.Reverse();
                foreach (var layer in layers) {
                    // Layers with a condition are kept separate, and the default layer is the
                    // merge target, so neither is merged.
                    if (layer == config.Layers.DefaultLayer || layer.Condition != null)
                        continue;

                    _MergeLayers(layer, config.Layers.DefaultLayer);
                }
                config.Save(_configPath);
            }
        }

        private void _MergeLayers(Layer sourceLayer, Layer destLayer) {
            _MergeSubsystemNodes(sourceLayer.Filesystem, destLayer.Filesystem);
            _MergeSubsystemNodes(sourceLayer.Registry, destLayer.Registry);

            foreach (var el in sourceLayer.EnvironmentVariables) {
                destLayer.EnvironmentVariables.Add(el);
            }

            foreach (var el in sourceLayer.EnvironmentVariablesEx) {
                destLayer.EnvironmentVariablesEx.Add(el);
            }

            destLayer.DefaultPrograms.AddRange(sourceLayer.DefaultPrograms);

            destLayer.Extensions.AddRange(sourceLayer.Extensions);

            _MergeShortcuts(sourceLayer.Shortcuts, destLayer.Shortcuts);

            foreach (var el in sourceLayer.ProgIds) {
                destLayer.ProgIds.Add(el);
            }

            foreach (var el in sourceLayer.ObjectMaps) {
                destLayer.ObjectMaps.Add(el);
            }

            foreach (var el in sourceLayer.PortMaps) {
                destLayer.PortMaps.Add(el);
            }

            foreach (var el in sourceLayer.Services) {
                destLayer.Services.Add(el);
            }

            destLayer.ShellExtensions.AddRange(sourceLayer.ShellExtensions);

            // The source layer is removed only after all of its content has been copied into the
            // destination.
            sourceLayer.Config.Layers.Remove(sourceLayer);
        }

        /// <summary>
        /// Walks the source shortcuts breadth-first, handling parents before children. Each
        /// shortcut's members are copied onto the destination node found at the same full path.
        /// </summary>
        private static void _MergeShortcuts(ShortcutCollection source, ShortcutCollection dest) {
            var sourcesList = new List<Shortcut>();
            sourcesList.AddRange(source);
            while (sourcesList.Any()) {
                var src = sourcesList[0];
                sourcesList.RemoveAt(0);
                sourcesList.AddRange(src.Children);
                var dst = dest.GetNodeFromPath(src.GetFullPath(), true);
                src.CopyMembers(dst);
            }
        }

        private static void _MergeSubsystemNodes(VirtualSubsystem source, VirtualSubsystem dest) {
            // Each root is cast to VirtualContainerNode, so a root of any other type raises
            // InvalidCastException.
            foreach (VirtualContainerNode node in source.GetRoots()) {
                var childrenList = new List<VirtualNode>();
                childrenList.AddRange(node.GetAllChildren());
                // Breadth-first walk: container children are queued, so a parent is handled before
                // its descendants.
                while (childrenList.Any()) {
                    var src = childrenList[0];
                    childrenList.RemoveAt(0);
                    var srcCont = src as VirtualContainerNode;
                    if (srcCont != null) {
                        childrenList.AddRange(srcCont.GetAllChildren());
                    }

                    // A node that is not a container is treated as a file. The destination node is
                    // looked up by full path with the source node's isolation.
                    var isFile = (srcCont == null);
                    var dst = dest.GetNode(
                        src.GetFullPath(),
                        isFile,
                        true,
                        src.Isolation);
                    src.CopyNodeMembers(dst);
                }
            }
        }
    } 
}
