/*
 * Discover gathers shell extensions from three classes roots: the HKCR key and the machine and
 * user Software\Classes keys. From each root it takes context-menu handlers under
 * *\shellex\ContextMenuHandlers, resolved through that root's CLSID InProcServer32 key to a DLL
 * path, and menu items under *\shell that have both display text and a command. Import then adds
 * every gathered entry to the layer in that order. Nothing is de-duplicated, so an entry found
 * under more than one root is added once per root.
 */
using System;
using System.Collections.Generic;

using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Import
{
    class ShellExtensionImporter
    {
        private readonly Progress _progress;

        private LogManager _logger;
        private Layer _layer;

        /// <summary>
        /// Counts entries gathered by the last Discover, before Import adds them.
        /// </summary>
        public int DiscoveredCount { get { return _shellExts.Count; } }
        private List<ShellExtension> _shellExts = new List<ShellExtension>();

        public ShellExtensionImporter(Layer layer, LogManager logger, Progress progress)
        {
            _layer = layer;
            _logger = logger;
            _progress = progress;
        }
        
        public void Discover()
        {
            _shellExts = new List<ShellExtension>();
            // A root missing from the layer is passed as null and yields an empty list.
            _shellExts.AddRange(_GetContextMenuHandlers(_layer.Registry.GetKey("@HKCR@")));
            _shellExts.AddRange(_GetContextMenuHandlers(_layer.Registry.GetKey("@HKLM@\\Software\\Classes")));
            _shellExts.AddRange(_GetContextMenuHandlers(_layer.Registry.GetKey("@HKCU@\\Software\\Classes")));

            _shellExts.AddRange(_GetContextMenuItems(_layer.Registry.GetKey("@HKCR@")));
            _shellExts.AddRange(_GetContextMenuItems(_layer.Registry.GetKey("@HKLM@\\Software\\Classes")));
            _shellExts.AddRange(_GetContextMenuItems(_layer.Registry.GetKey("@HKCU@\\Software\\Classes")));
        }

        private List<ShellExtension> _GetContextMenuHandlers(VirtualKeyNode classesNode)
        {
            var exts = new List<ShellExtension>();

            if (classesNode != null)
            {
                var nodeContextMenu = classesNode.GetKey(@"*\shellex\ContextMenuHandlers");
                if (nodeContextMenu != null)
                {
                    foreach (var child in nodeContextMenu.Containers)
                    {
                        // Each handler subkey's default value holds the CLSID; handlers without
                        // one are skipped.
                        var clsId = ((VirtualKeyNode)child).GetDefaultValue();
                        if (!string.IsNullOrEmpty(clsId))
                        {
                            // The CLSID is looked up in the same classes root as the handler, so a
                            // handler whose CLSID is registered only in another root is dropped.
                            var serverNode = classesNode.GetKey(@"CLSID\" + clsId + @"\InProcServer32");
                            if (serverNode != null)
                            {
                                var dllPath = serverNode.GetDefaultValue();
                                var item = ShellExtension.CreateContextMenuHandler(_layer.Config, clsId, dllPath, null);

                                exts.Add(item);
                            }
                        }
                    }
                }
            }

            return exts;
        }

        private List<ShellExtension> _GetContextMenuItems(VirtualKeyNode classesNode)
        {
            var exts = new List<ShellExtension>();

            if (classesNode != null)
            {
                var nodeContextMenu = classesNode.GetKey(@"*\shell");
                if (nodeContextMenu != null)
                {
                    foreach (VirtualKeyNode child in nodeContextMenu.Containers)
                    {
                        // The verb key's default value is the menu text; items without it are
                        // logged and skipped.
                        var name = child.GetDefaultValue();
                        if (string.IsNullOrEmpty(name))
                        {
                            _logger.Trace(LogManager.TraceLevel.Verbose, 
                                "Context menu item '{0}' was skipped because it did not have a description string", 
                                child.GetFullPath());
                        }
                        else
                        {
                            var icon = child.GetStringValue("icon");

                            var nodeCommand = child.GetKey("command");
                            // A missing command key counts as an empty command, so one check
                            // covers both cases.
                            var command = nodeCommand != null ? nodeCommand.GetDefaultValue() : string.Empty;

                            if (string.IsNullOrEmpty(command))
                            {
                                _logger.Trace(LogManager.TraceLevel.Verbose,
                                    "Context menu item '{0}' was skipped because it did not have a command string",
                                    child.GetFullPath());
                            }
                            else
                            {
                                var item = ShellExtension.CreateContextMenuItem(_layer.Config, name, command, icon);

                                exts.Add(item);
                            }
                        }
                    }
                }
            }

            return exts;
        }

        /// <summary>
        /// Must follow Discover; on a fresh instance the list is empty and nothing is added.
        /// </summary>
        public void Import()
        {
            foreach (ShellExtension ext in _shellExts)
            {
                _progress.StartObject(ext.DllPath);
                _layer.ShellExtensions.Add(ext);
            }
        }
    }
}
