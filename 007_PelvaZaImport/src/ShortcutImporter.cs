/*
 * Finds .lnk files under each shortcut root of a layer's virtual filesystem and turns each one
 * into a configured shortcut whose target is a startup file. Discover must run before Import,
 * because Import walks only the list that Discover filled. For each link, the real file is read
 * through the path converter. Its target, arguments, icon and working directory are rewritten into
 * token form, and a matching startup file is reused or created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Braretro.Common.Utility;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Import;

namespace PelvaZa.Import
{
    internal class ShortcutImporter
    {
        private readonly Layer _layer;
        private readonly Progress _progress;
        private Func<string, string> _pathConverter;
        private IHost _host;

        /// <summary>
        /// Number of .lnk nodes from the last Discover call. It is zero until Discover runs.
        /// </summary>
        public int DiscoveredCount { get { return _shortcutNodes.Count; } }

        private List<VirtualFileNode> _shortcutNodes = new List<VirtualFileNode>();

        public ShortcutImporter(Layer layer, IHost host, Progress progress, Func<string, string> pathConverter)
        {
            _progress = progress;
            _host = host;
            _pathConverter = pathConverter;
            _layer = layer;
        }

        public void Discover()
        {
            // A new list replaces the old one rather than adding to it, so a second Discover call
            // does not add duplicates.
            _shortcutNodes = new List<VirtualFileNode>();
            foreach (string shortcutToken in ShortcutCollection.SnapTokens)
            {
                // A null result means this root is not in the layer, and it is skipped.
                VirtualDirNode rootFolder = _layer.Filesystem.GetDir(shortcutToken, false, null);
                if (rootFolder != null)
                {
                    _shortcutNodes.AddRange(_FindShortcutsRecursive(rootFolder));
                }
            }
        }

        public void Import(bool addDefaultStartupFile)
        {
            _CreateShortcuts(addDefaultStartupFile);
        }

        /// <summary>
        /// Walks the tree breadth-first, using the list as a queue. Each container's files are
        /// checked first, then its subcontainers are added to the end. The extension test ignores
        /// case, so "App.LNK" matches.
        /// </summary>
        private static List<VirtualFileNode> _FindShortcutsRecursive(VirtualDirNode parent)
        {
            List<VirtualFileNode> fileList = new List<VirtualFileNode>();
            List<VirtualContainerNode> containersToDo = new List<VirtualContainerNode>();
            containersToDo.Add(parent);
            while (containersToDo.Any())
            {
                VirtualContainerNode currNode = containersToDo.First();
                containersToDo.RemoveAt(0);

                foreach (VirtualFileNode vfn in currNode.Items)
                {
                    if (String.Compare(Path.GetExtension(vfn.Name), ".lnk", true) == 0)
                    {
                        fileList.Add(vfn);
                    }
                }

                containersToDo.AddRange(currNode.Containers);
            }

            return fileList;
        }

        private void _CreateShortcuts(bool addDefaultStartupFile)
        {
            foreach (VirtualFileNode node in _shortcutNodes)
            {
                string tokenPath = node.GetFullPath();
                string path = _pathConverter(tokenPath);

                _progress.StartObject(path);
                // Drops the last four characters, which are the ".lnk" extension that discovery
                // guarantees. So a token path ending in "\App.lnk" names the shortcut node ending
                // in "\App".
                Shortcut shortcut = _layer.Shortcuts.GetNodeFromPath(tokenPath.Substring(0, tokenPath.Length - 4), true);

                // Links with no shortcut node, or with no real file at the converted path, are
                // skipped quietly after StartObject has been reported.
                if (shortcut != null && LongFile.FileExists(path))
                {
                    try
                    {
                        using (ShellLink link = new ShellLink(path))
                        {
                            shortcut.Folder = false;
                            shortcut.Arguments = link.Arguments;
                            shortcut.Description = link.Description;
                            shortcut.ShowCmd = (short)link.WindowStyle;
                            string linkDir = link.WorkingDirectory;

                            shortcut.WorkingDirectory = PathReplacer.ReplacePath(linkDir);

                            string icon = _pathConverter(PathReplacer.ReplacePath(link.IconRegistryFormat));
                            shortcut.ResourceIcon = ResourceIcon.ResourceFromRegistryString(icon);

                            // The host's resolution comes first. The link's own TargetPath is used
                            // only when the host returns null or an empty string.
                            string target = _host.GetShortcutLinkTarget(path);
                            if (String.IsNullOrEmpty(target))
                            {
                                target = link.TargetPath;
                            }

                            string startupTag = null;
                            StartupFile startupFile = null;

                            // Look for existing startup file.
                            if (String.IsNullOrEmpty(target))
                            {
                                // This is thrown inside the try, so a link without a target is
                                // only traced and the loop goes on. The properties already set
                                // above stay on the shortcut.
                                throw new Exception(String.Format("Cannot create shortcut for '{0}' since it does not have a valid target", path));
                            }

                            startupTag = PathReplacer.ReplacePath(target, _layer.Config.VirtualMachine.TargetArchitecture);
                            startupFile = _layer.Config.StartupFiles.GetStartupFileFromPath(startupTag);

                            // An existing startup file for the same target is reused only if its
                            // command line equals the link's token-replaced arguments. Otherwise a
                            // new one is added, with a unique tag built from the target's file
                            // name and AnyCpu architecture. Its boolean argument is true only when
                            // addDefaultStartupFile is set and the list is still empty, so only
                            // the first file created into an empty list gets it.
                            if (startupFile == null || startupFile.CommandLine != PathReplacer.ReplacePath(link.Arguments))
                            {
                                startupFile = new StartupFile(_layer.Config, startupTag, _layer.Config.StartupFiles.CreateUniqueTag(Path.GetFileNameWithoutExtension(startupTag)), PathReplacer.ReplacePath(link.Arguments), addDefaultStartupFile && _layer.Config.StartupFiles.Count == 0, TargetArchitecture.AnyCpu);
                                _layer.Config.StartupFiles.Add(startupFile);
                            }

                            shortcut.Target = startupFile;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one link is written to the trace, and the loop continues
                        // with the next link.
                        Trace.WriteLine(string.Format("Exception while importing msi shortcuts: {0}", ex));
                    }
                }
            }
        }
    }
}
