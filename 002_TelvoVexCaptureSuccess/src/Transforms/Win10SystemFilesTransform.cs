/*
 * Moves files and registry keys whose names match Windows 10 runtime patterns out of the
 * configuration's unconditioned layers into one new layer limited to versions below Win10.
 * IsNeededForConfig checks only the System32 and SysWOW64 files. DoTransform adds the layer and
 * then runs three searches in turn: the system directories, the WinSxS folders and manifests, and
 * the SideBySide Winners key. Each result goes to a move helper, which rebuilds the node at the
 * same path in the new layer and removes it from its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace TelvoVex.CaptureSuccess.Transforms
{
    /// <summary>
    /// Move windows 10 files needed previous versions of windows to its own layer
    /// </summary>
    public class Win10SystemFilesTransform : ITransform
    {
        /// <summary>
        /// Matches whole file names only, because the pattern is anchored at both ends. For
        /// example, api-ms-win-core-file-l1-1-0.dll and UCRTBASE.DLL match (case is ignored), while
        /// ucrtbased.dll and kernel32.dll do not.
        /// </summary>
        static private Regex _regexSystem32Files = new Regex(
            @"^((api-ms-.+)|(ext-ms-.+)|(ucrtbase))\.dll$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        /// <summary>
        /// The pattern is not anchored, so a match anywhere in a name counts; the escaped dots
        /// match two literal dots.
        /// </summary>
        static private Regex _regexWinSxSNames = new Regex(
            @"(_microsoft-windows-u\.\.rsalcrt)|(_microsoft-windows-mincoreapinamespace_)|(_microsoft-windows-ucrt_)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        public bool IsNeededForConfig(PelvaZa.Config.Configuration config)
        {
            // Returns true as soon as one matching System32 or SysWOW64 file is found; WinSxS
            // folders, manifests and registry keys are not checked here.
            return (_GetSystem32FilesToMove(config).Any());
        }

        public void DoTransform(PelvaZa.Config.Configuration config, out Controls.Page page)
        {
            // No page is produced, so the out value is always null.
            page = null;

            // Move the system files to a new layer so the will be added to any Windows version before Win10, and not after.
            var layer = new PelvaZa.Config.Layer(config);
            layer.Name= "Pre-Win10-System-Files";
            // The OS condition (below Win10) is what keeps the new layer to the older Windows versions.
            layer.Condition = new PelvaZa.Config.LayerOSCondition(PelvaZa.Config.LayerCondition.Operator.Less, PelvaZa.Config.LayerOSCondition.OSValue.Win10);
            // The layer is added before the searches run, but its condition keeps it out of them,
            // since each search looks only at layers with no condition.
            config.Layers.Add(layer);
            // Each search is turned into a list with ToList first, because the moves call
            // RemoveSelf and change the trees that the lazy searches would still be walking.
            _MoveFsNodesToNewLayer(layer, _GetSystem32FilesToMove(config).ToList());
            _MoveFsNodesToNewLayer(layer, _GetWinSxSFilesToMove(config).ToList());
            _MoveRegNodesToNewLayer(layer, _GetSxSKeysToMove(config).ToList());
        }

        /// <summary>
        /// For each file or directory node, finds or creates the same parent path in the target
        /// layer and creates the node there. It then copies the node's members, moves any children
        /// the same way and finally removes the original.
        /// </summary>
        static void _MoveFsNodesToNewLayer(PelvaZa.Config.Layer layer, List<PelvaZa.Config.VirtualNode> nodes)
        {
            foreach (var n in nodes)
            {
                if (!(n is PelvaZa.Config.VirtualDirNode) && !(n is PelvaZa.Config.VirtualFileNode))
                {
                    throw new InvalidOperationException("Invalid node type");
                }

                // can't use parent dir node, since it may be shared between the layers and then would affect the parent layer
                var newParent = layer.Filesystem.GetDir(n.Parent.GetFullPath(), create: true, defaultIsolation: n.Parent.Isolation);
                // wantItem is true for files and false for directories, so the new node is the
                // same kind as the source node.
                var newNode = newParent.GetNode(n.Name, wantItem: n is PelvaZa.Config.VirtualFileNode, createIf: true);
                n.CopyNodeMembers(newNode);

                if (n is PelvaZa.Config.VirtualDirNode dirNode)
                {
                    // Children are moved before the node itself is removed, so each child's Parent
                    // is still this node in the source tree when the child's path is read.
                    _MoveFsNodesToNewLayer(layer, dirNode.GetAllChildren().ToList());
                }

                // remove the node from src layer
                n.RemoveSelf();
            }
        }

        /// <summary>
        /// Follows the same steps as the file system move, but for registry keys and values: values
        /// are created as items and keys as containers.
        /// </summary>
        static void _MoveRegNodesToNewLayer(PelvaZa.Config.Layer layer, List<PelvaZa.Config.VirtualNode> nodes)
        {
            foreach (var n in nodes)
            {
                if (!(n is PelvaZa.Config.VirtualKeyNode) && !(n is PelvaZa.Config.VirtualValueNode))
                {
                    throw new InvalidOperationException("Invalid node type");
                }

                // can't use parent dir node, since it may be shared between the layers and then would affect the parent layer
                var newParent = layer.Registry.GetKey(n.Parent.GetFullPath(), create: true, defaultIsolation: n.Parent.Isolation);
                var newNode = newParent.GetNode(n.Name, wantItem: n is PelvaZa.Config.VirtualValueNode, createIf: true);
                n.CopyNodeMembers(newNode);

                if (n is PelvaZa.Config.VirtualKeyNode keyNode)
                {
                    _MoveRegNodesToNewLayer(layer, keyNode.GetAllChildren().ToList());
                }

                // remove the node from src layer
                n.RemoveSelf();
            }
        }

        /// <summary>
        /// For each unconditioned layer that has a WinSxS directory, yields the direct subfolders
        /// whose names match the WinSxS pattern. It then yields the matching file nodes returned by
        /// GetAllChildren on the Manifests folder.
        /// </summary>
        static IEnumerable<PelvaZa.Config.VirtualNode> _GetWinSxSFilesToMove(PelvaZa.Config.Configuration config)
        {
            // We only search (root) layers
            foreach (var layer in config.Layers.Where(l => l.Condition == null))
            {
                var winsxsDir = layer.Filesystem.GetDir(@"@WINDIR@\WinSxS", create: false);
                if (winsxsDir != null)
                {
                    foreach (PelvaZa.Config.VirtualContainerNode subDir in winsxsDir.Containers.Where(d => _regexWinSxSNames.IsMatch(d.Name)))
                    {
                        yield return subDir;
                    }

                    var manifestDir = winsxsDir.GetDir("Manifests", createIf: false);
                    if (manifestDir != null)
                    {
                        foreach (var f in manifestDir.GetAllChildren()
                            .Where(f => f is PelvaZa.Config.VirtualFileNode)
                            .Where(f => _regexWinSxSNames.IsMatch(f.Name)))
                        {
                            yield return f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields the matching direct subkeys of the SideBySide Winners key from each unconditioned
        /// layer that has that key; layers without it are skipped.
        /// </summary>
        static IEnumerable<PelvaZa.Config.VirtualNode> _GetSxSKeysToMove(PelvaZa.Config.Configuration config)
        {
            // We only search (root) layers
            var keyName = @"@HKLM@\Software\Microsoft\Windows\CurrentVersion\SideBySide\Winners";
            foreach (var layer in config.Layers.Where(l => l.Condition == null))
            {
                var key = layer.Registry.GetKey(keyName, false);
                if (key != null)
                {
                    foreach (PelvaZa.Config.VirtualContainerNode c in key.Containers.Where(d => _regexWinSxSNames.IsMatch(d.Name)))
                    {
                        yield return c;
                    }
                }
            }
        }

        static IEnumerable<PelvaZa.Config.VirtualNode> _GetSystem32FilesToMove(PelvaZa.Config.Configuration config)
        {
            foreach (var l in config.Layers)
            {
                // We only search (root) layers
                if (l.Condition == null)
                {
                    var sys32 = l.Filesystem.GetDir(@"@SYSTEM@", create: false);
                    if (sys32 != null)
                    {
                        var sys32Files = sys32.GetAllChildren();
                        foreach (var node in sys32Files)
                        {
                            var f = node as PelvaZa.Config.VirtualFileNode;
                            if (f != null)
                            {
                                // verify filename matches regex
                                if (_regexSystem32Files.IsMatch(f.Name))
                                {
                                    yield return f;
                                }
                            }
                        }
                    }

                    var sysWow64 = l.Filesystem.GetDir(@"@SYSWOW64@", create: false);
                    if (sysWow64 != null)
                    {
                        var sysWow64Files = sysWow64.GetAllChildren();
                        foreach (var node in sysWow64Files)
                        {
                            var f = node as PelvaZa.Config.VirtualFileNode;
                            if (f != null)
                            {
                                // verify filename matches regex
                                if (_regexSystem32Files.IsMatch(f.Name))
                                {
                                    yield return f;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
