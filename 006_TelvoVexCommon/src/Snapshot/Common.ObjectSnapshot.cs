using System;
using System.Collections.Generic;
using System.Diagnostics;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Snapshot
{
    /// <summary>
    /// Base class for one kind of snapshot. A "before" instance and an "after" instance are
    /// compared by ComputeDelta to fill in the recipe.
    /// </summary>
    public abstract class ObjectSnapshot
    {
        protected SnapshotSettings Settings { get; private set; }
        protected LogManager Logger { get; private set; }
        protected Progress Progress { get; private set; }

        public ObjectSnapshot( SnapshotSettings settings, LogManager logger, Progress progress )
        {
            Settings = settings;
            Logger = logger;
            Progress = progress;
        }

        /// <summary>
        /// Save to xml.
        /// </summary>
        public abstract void SaveToXml( System.Xml.XmlTextWriter writer );

        /// <summary>
        /// Load from XML file.
        /// </summary>
        public abstract void LoadFromXml( System.Xml.XmlTextReader reader );

        public abstract void TakeSnapshot( IHost host );

        public abstract void ComputeDelta( ObjectSnapshot originalSnapshot, Configuration recipe );

        #region Protected Members

        /// <summary>
        /// Creates the recipe node for an item whose parent node is already in the map.
        /// </summary>
        protected delegate VirtualNode AddSnapshotItemToConfig( SnapshotItem item, IDictionary<SnapshotItem, VirtualNode> seenItems, bool isolate );

        /// <summary>
        /// AddSnapItemDiffToRecipe adds the filesystem path to the config if it does not exist.  
        /// When adding a node/item we also need to add all the parent nodes up to the recipe root, as needed, 
        /// so we do this recursively.  Adding returns a true if a parent node is already isolated.
        /// </summary>
        protected bool AddSnapItemDiffToRecipe( SnapshotItem item, SnapshotItemCollection collectionSrc, IDictionary<SnapshotItem, VirtualNode> dict, bool isolate, AddSnapshotItemToConfig funcAddItem )
        {
            Logger.Trace( LogManager.TraceLevel.Debug, "Adding snapshot item '{0}' with iso {1}", item.FullPath, isolate );
            Progress.CheckAbort();
            // Items without a parent are roots; they are never added and do not count as isolated.
            if ( item.Parent == null )
            {
                Logger.Trace( LogManager.TraceLevel.Debug, "Excluding '{0}' as it is a root", item.FullPath );
                return false;
            }
            if ( dict.ContainsKey( item ) )
            {
                bool iso = dict[ item ].Isolation == VirtualNodeIsolation.Full;
                // A node that is already mapped cannot later be asked to become isolated; that
                // request throws instead.
                if ( isolate && !iso )
                {
                    throw new Exception( string.Format( "Mismatched isolation for: {0}", item.FullPath ) );
                }
                return iso;
            }
            else
            {
                // Parents are resolved first and never forced to be isolated. An isolated ancestor
                // already covers this item, so no node is added for it.
                if ( AddSnapItemDiffToRecipe( item.Parent, collectionSrc, dict, false, funcAddItem ) )
                {
                    Logger.Trace( LogManager.TraceLevel.Debug, "Isolated parent already added for '{0}'", item.FullPath );
                    return true;
                }
                // The item is isolated when the caller asks for it or when the settings mark its
                // path as an all-or-nothing root.
                var node = funcAddItem( item, dict, isolate || Settings.IsAllOrNothingRoot( item.FullPath, item.IsContainer ) );
                dict[ item ] = node;
                return node.Isolation == VirtualNodeIsolation.Full;
            }
        }
        #endregion
    }
}
