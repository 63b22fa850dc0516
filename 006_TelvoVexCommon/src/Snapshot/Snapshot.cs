using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Snapshot
{
    /// <summary>
    /// A snapshot of the machine's filesystem, registry and environment variables, taken before and
    /// after an installation; the after snapshot writes the difference into a recipe
    /// configuration. Also where the studio keeps a user's snapshot files and their logs.
    /// </summary>
    public class Snapshot
    {
        public delegate void SnapBeforeDelegate(bool quickSnapshot);
        public delegate void SnapAfterDelegate(string outputDirectory, bool copyFiles);

        public static String RootUserSavePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppSettings.Publisher, AppSettings.ProductName);
            }
        }

        /// <summary>Where the last before snapshot is kept until an after snapshot succeeds.</summary>
        public static String AutoSavedPresnapshotPath
        {
            get { return Path.Combine(RootUserSavePath, "AutoSavedPresnapshot.xml"); }
        }

        public Progress Progress { get; private set; }

        private readonly LogManager _logger;
        private readonly Snapshot _before;
        private readonly Configuration _recipe;
        private readonly FileSnapshot _files;
        private readonly List<ObjectSnapshot> _parts;

        private Snapshot(SnapshotSettings settings, LogManager logger, Snapshot before, Configuration recipe)
        {
            Progress = new Progress();
            _logger = logger;
            _before = before;
            _recipe = recipe;
            _files = new FileSnapshot(settings, logger, Progress);
            _parts = new List<ObjectSnapshot> { _files, new RegistrySnapshot(settings, logger, Progress), new EnvVarSnapshot(logger, Progress) };
        }

        private static SnapshotSettings _LoadSettings(EnvironmentStats envStats, LogManager logger)
        {
            var settings = new SnapshotSettings(logger);
            settings.Load(envStats);
            return settings;
        }

        public static Snapshot GetInitialSnapshotObj(EnvironmentStats envStats, LogManager logger)
        {
            return new Snapshot(_LoadSettings(envStats, logger), logger, null, null);
        }

        public static Snapshot GetFinalSnapshotObj(EnvironmentStats envStats, Snapshot before, Configuration recipe, LogManager logger)
        {
            if (before == null)
            {
                throw new ArgumentNullException("before");
            }
            return new Snapshot(_LoadSettings(envStats, logger), logger, before, recipe);
        }

        /// <summary>
        /// Takes the before snapshot; a quick snapshot compares files by size and time instead of
        /// by content.
        /// </summary>
        public void SnapBefore(bool quickSnapshot)
        {
            _Take(quickSnapshot);
            Progress.End();
        }

        /// <summary>
        /// Takes the after snapshot (in the before snapshot's mode), adds what changed to the
        /// recipe and fills it from the machine; copyFiles copies the files under the output
        /// directory's Files folder, otherwise the recipe points at the machine's files.
        /// </summary>
        public void SnapAfter(string outputDirectory, bool copyFiles)
        {
            _Take(_before._files.QuickSnapshot);
            for (int i = 0; i < _parts.Count; i++)
            {
                _parts[i].ComputeDelta(_before._parts[i], _recipe);
            }

            _recipe.SetConfigurationRootDirPath(outputDirectory);
            var layer = _recipe.Layers.DefaultLayer;
            using (var host = new NativeHost(_logger))
            {
                var populator = new HostPopulator(host);
                foreach (VirtualContainerNode root in layer.Filesystem.Roots.Cast<VirtualContainerNode>().Concat(layer.Registry.Roots.Cast<VirtualContainerNode>()).ToList())
                {
                    string destination = copyFiles && root is VirtualDirNode ? Path.Combine(_recipe.GetFilesPathForLayer(layer.Name), root.Name) : null;
                    if (root is VirtualDirNode)
                    {
                        if (destination != null)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        }
                        populator.PopulateFromHost(root, destination, new CaseInsensativeHashSet(), Progress, 0);
                    }
                    _Populate(populator, root, destination);
                }
                populator.StoreSnapshotSpecialDirectories(_recipe);
            }
            Progress.End();
        }

        /// <summary>
        /// Fills each node below the container from the machine. A fully isolated folder or key
        /// brings its whole contents along, so only the others are walked into.
        /// </summary>
        private void _Populate(HostPopulator populator, VirtualContainerNode parent, string destination)
        {
            foreach (VirtualNode node in parent.GetAllChildren().ToList())
            {
                string nodeDestination = destination != null ? Path.Combine(destination, node.Name) : null;
                populator.PopulateFromHost(node, nodeDestination, new CaseInsensativeHashSet(), Progress, 0);
                var container = node as VirtualContainerNode;
                if (container != null && container.Isolation != VirtualNodeIsolation.Full)
                {
                    _Populate(populator, container, nodeDestination);
                }
            }
        }

        private void _Take(bool quickSnapshot)
        {
            _files.QuickSnapshot = quickSnapshot;
            using (var host = new NativeHost(_logger))
            {
                foreach (var part in _parts)
                {
                    part.TakeSnapshot(host);
                }
            }
        }

        /// <summary>Writes each part of the snapshot under its own element.</summary>
        public static void SaveToXml(Snapshot snapshot, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new XmlTextWriter(path, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                writer.WriteStartElement("Snapshot");
                writer.WriteAttributeString("Quick", XmlConvert.ToString(snapshot._files.QuickSnapshot));
                foreach (var part in snapshot._parts)
                {
                    writer.WriteStartElement(part.GetType().Name);
                    part.SaveToXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    }
}
