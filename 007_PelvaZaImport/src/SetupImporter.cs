/*
 * Imports shortcuts, file associations and shell extensions from a layer. The constructor builds
 * one importer for each kind and runs its discovery at once, so the counts are known before Import
 * writes anything. Import then runs the three importers in a fixed order. Only the shortcut
 * importer gets the default-startup flag. The layer, the progress reporter and the path converter
 * are shared by the sub-importers.
 */
using System;
using Braretro.Common.Utility;
using PelvaZa.Config;

namespace PelvaZa.Import
{
    /// <summary>
    /// Import legacy setup application metadata including file system overlay, registry overlay, shortcuts, file associations, and shell extensions.
    /// </summary>
    public class SetupImporter
    {
        private readonly Config.Layer _layer;
        private readonly Progress _progress;
        private Func<string, string> _pathConverter;
        private bool _addDefaultStartupFile;

        private ShortcutImporter _shortcuts;
        private FileAssociationImporter _fileAssocs;
        private ShellExtensionImporter _shellExts;
        private IHost _host;

        /// <summary>
        /// Sum of the items found by the three discovery passes that the constructor runs.
        /// </summary>
        public int ImportedObjectCount
        {
            get { return _shortcuts.DiscoveredCount + _fileAssocs.DiscoveredCount + _shellExts.DiscoveredCount; }
        }

        /// <summary>
        /// Only layer and progress are checked. host and pathConverter are passed on as given, even
        /// if null, and are used later when shortcuts are discovered and imported.
        /// </summary>
        public SetupImporter(IHost host, Config.Layer layer, Progress progress, Func<string, string> pathConverter, bool addDefaultStartupFile = true)
        {
            #region Validate Arguments

            if (layer == null)
            {
                throw new ArgumentNullException("layer");
            }
            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            #endregion Validate Arguments

            _host = host;
            _layer = layer;
            _progress = progress;
            _pathConverter = pathConverter;
            _addDefaultStartupFile = addDefaultStartupFile;

            _shortcuts = new ShortcutImporter(_layer, _host, _progress, _pathConverter);
            _shortcuts.Discover();
            _fileAssocs = new FileAssociationImporter(_layer, _progress, _pathConverter);
            _fileAssocs.Discover();
            _shellExts = new ShellExtensionImporter(_layer, _progress);
            _shellExts.Discover();
        }

        /// <summary>
        /// Import legacy setup app metadata in Braretro-compatible format.
        /// </summary>
        public void Import()
        {
            // Shortcuts go first. Only this step receives addDefaultStartupFile, which decides
            // whether a newly created startup file can get the flag when the configuration has
            // none yet.
            _shortcuts.Import(_addDefaultStartupFile);
            _fileAssocs.Import();
            _shellExts.Import();
        }
    }
}
