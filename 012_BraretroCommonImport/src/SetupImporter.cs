/*
 * Coordinates three importers over one layer: shortcuts, file associations and shell extensions.
 * Each importer is built and runs Discover inside the constructor, so ImportedObjectCount is
 * available as soon as the object exists. Import later runs the three imports in a fixed order,
 * each working on what its own Discover found.
 */
using System;

using PelvaZa.Config;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Import
{
    /// <summary>
    /// It is the responsibility of the client to call Import() in order to do layer modification. Clients may call other methods that do not modify the layer to get a count of the number of imports (Discover() and ImportedObjectCount).
    /// </summary>
    public class SetupImporter
    {
        private readonly Layer _layer;
        private readonly Progress _progress;
        private Func<string, string> _pathConverter;
        private bool _addDefaultStartupFile;
        private ShortcutImporter _shortcuts;
        private FileAssociationImporter _fileAssocs;
        private ShellExtensionImporter _shellExts;

        private IHost _host;
        private Braretro.Common.Logging.LogManager _logger;

        public int ImportedObjectCount
        {
            // Sums the counts found by the three Discover calls made in the constructor; reading
            // it does not run discovery again.
            get { return _shortcuts.DiscoveredCount + _fileAssocs.DiscoveredCount + _shellExts.DiscoveredCount; }
        }

        public SetupImporter(IHost host, Braretro.Common.Logging.LogManager logger, Layer layer, Progress progress, Func<string, string> pathConverter, bool addDefaultStartupFile = true)
        {
            // Only layer and progress are checked; host, logger and pathConverter are passed on to
            // the importers unchecked.
            if (layer == null)
            {
                throw new ArgumentNullException("layer");
            }

            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            _host = host;
            _logger = logger;
            _layer = layer;
            _progress = progress;
            _pathConverter = pathConverter;
            // Passed on to the shortcut import, where it can mark the first startup file that
            // import adds.
            _addDefaultStartupFile = addDefaultStartupFile;

            _shortcuts = new ShortcutImporter(_layer, _host, _logger, _progress, _pathConverter);
            _shortcuts.Discover();
            _fileAssocs = new FileAssociationImporter(_layer, _logger, _progress, _pathConverter);
            _fileAssocs.Discover();
            _shellExts = new ShellExtensionImporter(_layer, _logger, _progress);
            _shellExts.Discover();
        }

        public void Import()
        {
            // Runs in the order shortcuts, file associations, shell extensions.
            _shortcuts.Import(_addDefaultStartupFile);
            _fileAssocs.Import();
            _shellExts.Import();
        }
    }
}
