/*
 * Finds .lnk files under a layer's shortcut folders and links each one to an MSI shortcut entry
 * and a startup file. Discover walks the virtual folders named by MsiShortcutCollection.SnapTokens
 * and stores the matching file nodes. Import then reads each shortcut from disk and copies its
 * arguments, description, window style and icon into the matching MSI shortcut. It points that
 * shortcut at a startup file, reusing one or adding one. Import only processes nodes that Discover
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using PelvaZa.Config;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import
{
    internal class ShortcutImporter
    {
        private readonly Progress _progress;
        private Func<string, string> _pathConverter;
        private IHost _host;
        private Braretro.Common.Logging.LogManager _logger;

        public int DiscoveredCount
        {
            get { return _shortcutNodes.Count; }
        }

        /// <summary>
        /// Filled by Discover; read by DiscoveredCount and _CreateShortcuts.
        /// </summary>
        private List<VirtualFileNode> _shortcutNodes = new List<VirtualFileNode>();
        private Layer _layer;

        public ShortcutImporter(Layer layer, IHost host, Braretro.Common.Logging.LogManager logger, Progress progress, Func<string, string> pathConverter)
		{
			_progress = progress;
            _logger = logger;
            _host = host;
            _pathConverter = pathConverter;
            _layer = layer;
		}

		public void Discover()
		{
			// Replaces the list instead of appending to it, so calling Discover again does not
			// duplicate nodes.
			_shortcutNodes = new List<VirtualFileNode>();

			foreach (string snapToken in MsiShortcutCollection.SnapTokens)
			{
				VirtualDirNode snapDir = _layer.Filesystem.GetDir(snapToken, false, null);
				if (snapDir != null)
				{
                    _shortcutNodes.AddRange(_FindShortcutsRecursive(snapDir));
				}
			}
		}

        public void Import(bool addDefaultStartupFile)
        {
            _CreateShortcuts(addDefaultStartupFile);
        }

        /// <summary>
        /// Walks breadth-first, using a list as a queue instead of recursing: each pass takes the
        /// first container, collects its .lnk files and appends its child containers to the end.
        /// </summary>
        private static List<VirtualFileNode> _FindShortcutsRecursive(VirtualDirNode parent)
        {
            var shortcuts = new List<VirtualFileNode>();

            var remainingContainers = new List<VirtualContainerNode>();
            remainingContainers.Add(parent);

            while (remainingContainers.Any())
            {
                VirtualContainerNode currentParent = remainingContainers.First();
                remainingContainers.RemoveAt(0);

                foreach (VirtualFileNode file in currentParent.Items)
                {
                    // The extension comparison ignores case, so "App.LNK" matches as well as
                    // "App.lnk".
                    if (String.Compare(Path.GetExtension(file.Name), ".lnk", true) == 0)
                    {
                        shortcuts.Add(file);
                    }
                }

                remainingContainers.AddRange(currentParent.Containers);
            }

            return shortcuts;
        }

		private void _CreateShortcuts(bool addDefaultStartupFile)
		{
			foreach (VirtualFileNode node in _shortcutNodes)
			{
				string fullPath = node.GetFullPath();
                string convertedPath = _pathConverter(fullPath);
                _progress.StartObject(convertedPath);

                // strip off .lnk
                var msiShortcut = _layer.MsiShortcuts.GetNodeFromPath(fullPath.Substring(0, fullPath.Length - 4), true);

                // need to see if the shortcut is expected from the layer
                if (msiShortcut != null && LongFile.FileExists(convertedPath))
				{
                    try
                    {
                        // The node name ends in ".lnk" in some casing, so the lookup above drops
                        // exactly four characters, for example "...\App.lnk" becomes "...\App".
                        // Nodes without an MSI entry or without a file at the converted path are
                        // skipped.
                        using (var shortcut = new ShellLink(convertedPath))
                        {
                            msiShortcut.Folder = false;
                            msiShortcut.Arguments = shortcut.Arguments;
                            msiShortcut.Description = shortcut.Description;
                            msiShortcut.ShowCmd = (short)shortcut.WindowStyle;

                            string iconPath = shortcut.IconRegistryFormat;
                            iconPath = PathReplacer.ReplacePath(iconPath);
                            // The icon location is path-replaced, then converted, then parsed into
                            // a ResourceIcon.
                            iconPath = _pathConverter(iconPath);

                            msiShortcut.ResourceIcon = ResourceIcon.ResourceFromRegistryString(iconPath);
                            string linkTarget = _host.GetMsiShortcutLinkTarget(convertedPath);
                            // The host's target is preferred; the target stored in the link is
                            // used only when the host returns null or empty.
                            if (String.IsNullOrEmpty(linkTarget))
                            {
                                linkTarget = shortcut.TargetPath;
                            }

                            string canonicalPath = PathReplacer.ReplacePath(linkTarget, _layer.Config.VirtualMachine.TargetArchitecture);
                            StartupFile startupFile = _layer.Config.StartupFiles.GetStartupFileFromPath(canonicalPath);
                            // An existing startup file is reused only when its command line equals
                            // the shortcut's path-replaced arguments; otherwise a new one is added
                            // under a unique tag.
                            if (startupFile == null || startupFile.CommandLine != PathReplacer.ReplacePath(shortcut.Arguments))
                            {
                                // The tag is made unique from the target's file name without
                                // extension, for example "app" for "...\app.exe". The last
                                // argument is true only when addDefaultStartupFile is set and the
                                // collection is still empty, so at most the first startup file
                                // added gets it.
                                startupFile = new StartupFile(_layer.Config, canonicalPath, _layer.Config.StartupFiles.CreateUniqueTag(Path.GetFileNameWithoutExtension(canonicalPath)), PathReplacer.ReplacePath(shortcut.Arguments), addDefaultStartupFile && _layer.Config.StartupFiles.Count == 0);
                                _layer.Config.StartupFiles.Add(startupFile);
                            }

                            msiShortcut.Target = startupFile;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one shortcut is logged at ERROR level, and the loop moves
                        // on to the next node.
                        _logger.Trace(Braretro.Common.Logging.LogManager.TraceLevel.ERROR, "Exception while importing msi shortcuts: {0}", e);
                    }
                }
            }
		}
    }
}
