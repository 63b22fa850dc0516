/*
 * Moves files and registry keys that match system-DLL and side-by-side name patterns out of
 * unconditional layers into a new layer named Pre-Win10-System-Files, whose condition is OS equal
 * to Win81. CheckFor only looks for matching files under System32 and SysWOW64. Once it triggers,
 * DoProcessing also moves matching WinSxS folders, manifest files and SideBySide Winners keys.
 * Each move resolves the parent path in the new layer with the parent's isolation, copies the
 * node's members into a same-named node there, moves any children recursively and then removes the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot {
    public static class Win10SystemFiles {
        /// <summary>
        /// Anchored and case-insensitive: names starting with api-ms- or ext-ms-, or exactly
        /// ucrtbase, followed by .dll. For example, api-ms-win-core-file-l1-1-0.dll matches, but
        /// ucrtbased.dll does not.
        /// </summary>
        private static Regex _regexSystem32Files = new Regex(@"^((api-ms-.+)|(ext-ms-.+)|(ucrtbase))\.dll$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Unanchored, so a name matches if any of the three fragments appears anywhere in it; the
        /// doubled dots are escaped literal dots.
        /// </summary>
        private static Regex _regexWinSxSNames = new Regex(@"(_microsoft-windows-u\.\.rsalcrt)|(_microsoft-windows-mincoreapinamespace_)|(_microsoft-windows-ucrt_)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool CheckFor(Configuration config) {
            return _GetSystem32FilesToMove(config).Any();
        }

        public static WizardPageControl DoProcessing(PostSnapConfigWizard wizard) {
            // Create a new layer
            var layer = new Layer(wizard.App.Config);
            layer.Name = "Pre-Win10-System-Files";
            layer.Condition = new LayerOSCondition(LayerCondition.Operator.Equal, LayerOSCondition.OSValue.Win81);
            // The layer is added before the scans run, but every scan visits only layers whose
            // Condition is null, so this conditional layer is never treated as a source.
            wizard.App.Config.Layers.Add(layer);

            // Each query is turned into a list before moving starts, because the moves remove
            // nodes from the trees the lazy iterators walk.
            _MoveFsNodesToNewLayer(layer, _GetSystem32FilesToMove(wizard.App.Config).ToList());
            _MoveFsNodesToNewLayer(layer, _GetWinSxSFilesToMove(wizard.App.Config).ToList());
            _MoveRegNodesToNewLayer(layer, _GetSxSKeysToMove(wizard.App.Config).ToList());
            return null;
        }

        private static void _MoveFsNodesToNewLayer(Layer layer, List<VirtualNode> nodes) {
            foreach (var node in nodes) {
                if (!(node is VirtualDirNode) &&
                    !(node is VirtualFileNode)) {
                    throw new InvalidOperationException("Invalid node type");
                }

                // Resolves the source parent's full path in the new layer, passing the parent's
                // isolation, and then gets the node with the same name and kind, treating it as a
                // file when the source is a file node.
                var dup = ((VirtualContainerNode)layer.Filesystem.GetDir(node.Parent.GetFullPath(), true, node.Parent.Isolation)).GetNode(node.Name, node is VirtualFileNode, true);
                node.CopyNodeMembers(dup);

                var dir = node as VirtualDirNode;
                // Children go through the same routine before the directory is removed, so they
                // are placed under the matching path in the new layer.
                if (dir != null) {
                    _MoveFsNodesToNewLayer(layer, dir.GetAllChildren().ToList());
                }
                node.RemoveSelf();
            }

        }

        /// <summary>
        /// Registry counterpart of the file routine: keys and values follow the same resolve, copy,
        /// recurse, remove order, and any other node type throws InvalidOperationException.
        /// </summary>
        private static void _MoveRegNodesToNewLayer(Layer layer, List<VirtualNode> nodes) {
            foreach (var node in nodes) {
                if (!(node is VirtualKeyNode) &&
                    !(node is VirtualValueNode)) {
                    throw new InvalidOperationException("Invalid node type");
                }

                var dup = ((VirtualContainerNode)layer.Registry.GetKey(node.Parent.GetFullPath(), true, node.Parent.Isolation)).GetNode(node.Name, node is VirtualValueNode, true);
                node.CopyNodeMembers(dup);

                var key = node as VirtualKeyNode;
                if (key != null) {
                    _MoveRegNodesToNewLayer(layer, key.GetAllChildren().ToList());
                }
                node.RemoveSelf();
            }
        }

        /// <summary>
        /// Lazily yields the direct WinSxS subfolders whose names match. It also yields file nodes
        /// from the Manifests folder's GetAllChildren whose names match.
        /// </summary>
        private static IEnumerable<VirtualNode> _GetWinSxSFilesToMove(Configuration config) {
            foreach (var layer in config.Layers.Where(l => l.Condition == null)) {
                var winsxsDir = layer.Filesystem.GetDir(@"@WINDIR@\WinSxS");
                if (winsxsDir != null) {
                    foreach (var dir in winsxsDir.Containers.Where(d => _regexWinSxSNames.IsMatch(d.Name))) {
                        yield return dir;
                    }

                    var manDir = winsxsDir.GetDir("Manifests");
                    if (manDir != null)
                    foreach (var file in manDir.GetAllChildren().Where(f => f is VirtualFileNode).Where(f => _regexWinSxSNames.IsMatch(f.Name))) {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        /// Only direct subkeys of Winners are tested against the name pattern; each one is then
        /// moved together with its whole subtree.
        /// </summary>
        private static IEnumerable<VirtualNode> _GetSxSKeysToMove(Configuration config) {
            foreach (var layer in config.Layers.Where(l => l.Condition == null)) {
                var key = layer.Registry.GetKey(@"@HKLM@\Software\Microsoft\Windows\CurrentVersion\SideBySide\Winners");
                if (key != null) {
                    foreach (var subKey in key.Containers.Where(d => _regexWinSxSNames.IsMatch(d.Name))) {
                        yield return subKey;
                    }
                }
            }
        }

        private static IEnumerable<VirtualNode> _GetSystem32FilesToMove(Configuration config) {

            foreach (var layer in config.Layers) {
                if (layer.Condition == null) {
                    var dir = layer.Filesystem.GetDir("@SYSTEM@");
                    if (dir != null)
                    foreach (var child in dir.GetAllChildren()) {
                        var file = child as VirtualFileNode;
                        if (file != null && _regexSystem32Files.IsMatch(file.Name)) {
                            yield return file;
                        }
                    }

                    dir = layer.Filesystem.GetDir("@SYSWOW64@");
                    if (dir != null)
                    foreach (var child in dir.GetAllChildren()) {
                        var file = child as VirtualFileNode;
                        if (file != null && _regexSystem32Files.IsMatch(file.Name)) {
                            yield return file;
                        }
                    }
                }
            }
        }
    }
}
