/*
 * Keeps an ordered list of MsiShortcut nodes and, through each node's own Children collection,
 * forms the shortcut tree of a Configuration. A collection whose owner is null is the root. Load
 * and GetNodeFromPath index the root's slots 0 to 2 directly for the Desktop, Programs Menu and
 * SendTo folders, so that list must already hold three entries before either is called. Load and
 * Save recurse through MsiShortcut.Load and Save. CreateCopy deep-copies the tree into another
 * configuration, and Sort orders every level with folders first.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public sealed class MsiShortcutCollection : IEnumerable<MsiShortcut>
    {
        /// <summary>
        /// Shortcuts is the top path segment that GetFullPath adds and GetNodeFromPath accepts. The
        /// other three are the root folders' file names, matched by Load and by path lookup.
        /// </summary>
        public const string Shortcuts            = "Shortcuts";
        public const string Desktop              = "Desktop";
        public const string ProgramsMenu         = "Programs Menu";
        public const string SendTo               = "SendTo";

        /// <summary>
        /// These are the fixed positions of the three root folders in the root list. Load
        /// overwrites these slots rather than appending, so the slots must already exist.
        /// </summary>
        private const int DesktopIndex = 0;
        private const int ProgramsMenuIndex = 1;
        private const int SendToIndex = 2;

        ///<summary>
        /// The list of shortcuts in this colleciton.
        ///</summary>
        readonly List<MsiShortcut> _listShortcuts = new List<MsiShortcut>( );

        ///<summary>
        /// The configuration this MsiShortcut belongs to.
        ///</summary>
        private Configuration _config;
        ///<summary>
        /// The configuration this MsiShortcut belongs to.
        ///</summary>
        public Configuration Config
        {
            get { return _config; }
        }

        /// <summary>
        /// Null for the root collection; otherwise the folder whose Children this is.
        /// GetNodeFromPath uses it to decide whether the first segment must name a root folder.
        /// </summary>
        private MsiShortcut _owner;
        public MsiShortcut Owner
        {
            get { return _owner; }
        }

        ///<summary>
        /// Initializes a new MsiShortcutCollection.
        ///</summary>
        public MsiShortcutCollection( Configuration config, MsiShortcut owner )
        {
            _config = config;
            _owner = owner;
        }

        ///<summary>
        /// Gets or sets the element at the specified index.
        ///</summary>
        public MsiShortcut this[int iIndex]
        {
            get { return _listShortcuts[iIndex]; }
            // The setter replaces the entry without calling MarkChanged and without touching the
            // new item's Parent.
            set { _listShortcuts[iIndex] = value; }
        }

        ///<summary>
        /// Adds an element to the end of the MsiShortcutCollection.
        ///</summary>
        public void Add( MsiShortcut item )
        {
            _config.MarkChanged( );
            _listShortcuts.Add( item );
        }

        public void AddRange( IEnumerable<MsiShortcut> collection )
        {
            _config.MarkChanged( );
            _listShortcuts.AddRange( collection );
        }

        ///<summary>
        /// Removes all elements from the MsiShortcutCollection.
        ///</summary>
        public void Clear( )
        {
            // Marks the configuration changed only when something was actually removed.
            if ( _listShortcuts.Count > 0 )
            {
                _listShortcuts.Clear( );

                _config.MarkChanged( );
            }
        }

        ///<summary>
        /// Determines whether an element is in the MsiShortcutCollection.
        ///</summary>
        public bool Contains( MsiShortcut item )
        {
            return _listShortcuts.Contains( item );
        }

        ///<summary>
        /// Gets the number of elements contained in the MsiShortcutCollection.
        ///</summary>
        public int Count
        {
            get { return _listShortcuts.Count; }
        }

        ///<summary>
        /// Inserts an element into the MsiShortcutCollection at the specified index.
        ///</summary>
        public void Insert( int index, MsiShortcut item )
        {
            _listShortcuts.Insert( index, item );
            _config.MarkChanged( );
        }

        ///<summary>
        /// Removes the first occurrence of a specific object from the MsiShortcutCollection.
        ///</summary>
        public bool Remove( MsiShortcut item )
        {
            // Marks the configuration changed even when the item was not in the list and false is
            // returned.
            _config.MarkChanged( );
            return _listShortcuts.Remove( item );
        }

        ///<summary>
        /// How many of those sub dirs?
        ///</summary>
        public int CountSubDirs
        {
            get
            {
                int iNumSubDirs = 0;

                foreach ( MsiShortcut shortcutChild in this )
                {
                    if ( shortcutChild.Folder )
                    {
                        ++iNumSubDirs;
                    }
                }

                return iNumSubDirs;
            }
        }

        ///<summary>
        /// How many of those files?
        ///</summary>
        public int CountShortcuts
        {
            get
            {
                // Shortcuts are counted as every child that is not a folder; for example, 5
                // children of which 2 are folders gives 3.
                return Count - CountSubDirs;
            }
        }

        ///<summary>
        /// Remove empty folders from the collection.
        ///</summary>
        public void ClearEmptyFolders( )
        {
            // Removals are collected first and applied after the loop, because removing from the
            // list while enumerating it would make the enumerator throw.
            List<MsiShortcut> RemoveNodes = new List<MsiShortcut>( );
            foreach ( MsiShortcut Node in this )
            {
                if ( Node.Folder )
                {
                    // Children are cleaned before the emptiness test, so a folder that holds only
                    // empty folders is removed too. For example, A holding only an empty B loses
                    // B, is then empty, and goes as well.
                    Node.Children.ClearEmptyFolders( );

                    if ( Node.Children.Count == 0 )
                        RemoveNodes.Add( Node );
                }
            }
            foreach ( MsiShortcut Node in RemoveNodes )
                Remove( Node );
        }

        /// <summary>
        /// These are the same placeholder tokens that GetNodeFromPath accepts as a first segment,
        /// each pair mapping to one root folder.
        /// </summary>
        public static readonly List<string> SnapTokens = new List<string>( new[] {
            "@DESKTOP@",
            "@DESKTOPCOMMON@",
            "@PROGRAMS@",
            "@PROGRAMSCOMMON@",
            "@SENDTO@",
            "@SENDTOCOMMON@" } );

        public MsiShortcut GetNodeFromPath( string sFullPath, bool fCreate )
        {
            // Empty segments are dropped, so leading, trailing and doubled backslashes are
            // ignored. For a non-root collection an empty path gives no segments and returns the
            // owner itself.
            string[] paths = sFullPath.Split( new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries );
            // note: we can add folders to anything, but at least a root desktop path must exist

            int iFirstPath = 0;
            // In a non-root collection the walk starts at the owner folder, and every segment is a
            // child name.
            MsiShortcut startPath = _owner;

            // test if this is the root folder:

            if ( startPath == null )
            {
                // For the root, the first segment selects one of the three root folders, either by
                // token or by folder name; any other first segment returns null.
                switch ( paths[0] )
                {
                    case "@DESKTOP@":
                    case "@DESKTOPCOMMON@":
                    case Desktop:
                        startPath = _listShortcuts[DesktopIndex];
                        iFirstPath = 1;
                        break;

                    case "@PROGRAMS@":
                    case "@PROGRAMSCOMMON@":
                    case ProgramsMenu:
                        startPath = _listShortcuts[ProgramsMenuIndex];
                        iFirstPath = 1;
                        break;

                    case "@SENDTO@":
                    case "@SENDTOCOMMON@":
                    case SendTo:
                        startPath = _listShortcuts[SendToIndex];
                        iFirstPath = 1;
                        break;

                    // The Shortcuts prefix needs a second segment naming a root folder, so the
                    // walk then begins at index 2. For example, Shortcuts\Desktop\Games starts at
                    // the Desktop folder and looks up Games.
                    case Shortcuts:
                        if ( paths.Length <= 1 )
                        {
                            return null;
                        }

                        iFirstPath = 2;
                        
                        switch ( paths[1] )
                        {
                            case Desktop:
                                startPath = _listShortcuts[DesktopIndex];
                                break;

                            case ProgramsMenu:
                                startPath = _listShortcuts[ProgramsMenuIndex];
                                break;

                            case SendTo:
                                startPath = _listShortcuts[SendToIndex];
                                break;

                            default:
                                return null;
                        }
                        break;
                    
                    default:
                        return null;
                }
            }

            // get the parent-path

            if ( paths.Length == iFirstPath )
            {
                // The path names only the start folder, for example Desktop alone.
                return startPath;
            }

            MsiShortcut currentShortcut = startPath;

            for ( int i = iFirstPath; i < paths.Length; i++ )
            {
                bool fFound = false;

                // Names compare case-insensitively. A match on the last segment is returned
                // whether it is a folder or a shortcut. A matching non-folder in the middle is
                // passed over, and the search goes on among later siblings.
                for ( int iCurPos = 0; iCurPos < currentShortcut.Children.Count; iCurPos++ )
                {
                    MsiShortcut currentSub = currentShortcut.Children[iCurPos];

                    if ( string.Compare( paths[i], currentSub.Filename, true ) != 0 )
                    {
                        continue;
                    }

                    if ( i == paths.Length - 1 ) // last path
                    {
                        return currentSub;
                    }

                    if ( currentSub.Folder )
                    {
                        currentShortcut = currentSub;
                        fFound = true;
                        break;
                    }
                }

                // With fCreate, each missing segment becomes a new folder under the current one,
                // including the last segment. For example, Desktop\A\B with only A present creates
                // folder B inside A and returns it. Without fCreate a missing segment gives null.
                if ( !fFound ) // path can't be found
                {
                    if ( fCreate )
                    {
                        MsiShortcut sub = new MsiShortcut( _config, currentShortcut );
                        sub.Filename = paths[i];
                        sub.Folder = true;

                        currentShortcut.Children.Add( sub );

                        currentShortcut = sub;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            // Reached only after the last segment was created as a new folder.
            return currentShortcut;
        }

        public MsiShortcutCollection CreateCopy( Configuration config )
        {
            // The copy gets a null owner, so in the target configuration it acts as a root
            // collection.
            return _CreateCopy( config, null );
        }

        private MsiShortcutCollection _CreateCopy( Configuration config, MsiShortcut newParent )
        {
            MsiShortcutCollection copy = new MsiShortcutCollection( config, newParent );

            foreach ( MsiShortcut shortcut in this )
            {
                // Each node is rebuilt with the new configuration and parent, its fields are
                // copied by CopyMembers, and its children are copied recursively with the new node
                // as their parent. CopyMembers keeps the same Target, so the copy is also listed
                // in that startup file's Shortcuts.
                MsiShortcut toAdd = new MsiShortcut( config, newParent );

                shortcut.CopyMembers( toAdd );

                toAdd.Children.AddRange( shortcut.Children._CreateCopy( config, toAdd ) );

                copy.Add( toAdd );
            }

            return copy;
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order, yielding each node before its descendants.
        /// Enumeration is lazy and runs over the live lists.
        /// </summary>
        public IEnumerable<MsiShortcut> GetAllShortcuts( )
        {
            foreach ( MsiShortcut shortcut in this )
            {
                yield return shortcut;

                foreach ( MsiShortcut shortcutChild in shortcut.Children.GetAllShortcuts( ) )
                {
                    yield return shortcutChild;
                }
            }
        }

        /// <summary>
        /// Reads child elements until the enclosing end tag. In a child collection each loaded node
        /// is appended. In the root (parent null) only nodes named Desktop, Programs Menu or SendTo
        /// are kept, each written into its fixed slot; nodes with other names are dropped.
        /// </summary>
        public void Load( XmlTextReader reader, MsiShortcut parent )
        {
            // parse within element:

            if ( !reader.IsEmptyElement )
            {
                while ( reader.Read( ) )
                {
                    if ( reader.NodeType == XmlNodeType.Element )
                    {
                        // MsiShortcut.Load consumes the node's whole subtree, so the next Read
                        // continues after it, and the first EndElement seen here belongs to this
                        // collection's element.
                        MsiShortcut shortcut = new MsiShortcut( _config, parent );

                        shortcut.Load( reader, "" );

                        if ( parent != null )
                        {
                            // Add calls MarkChanged, so loading a non-root collection marks the
                            // configuration changed. The root slot assignments below do not.
                            Add( shortcut );
                        }
                        // get the special folders
                        else if( shortcut.Filename == Desktop )
                        {
                            _listShortcuts[DesktopIndex] = shortcut;
                        }
                        else if( shortcut.Filename == ProgramsMenu )
                        {
                            _listShortcuts[ProgramsMenuIndex] = shortcut;
                        }
                        else if ( shortcut.Filename == SendTo )
                        {
                            _listShortcuts[SendToIndex] = shortcut;
                        }
                    }
                    else if ( reader.NodeType == XmlNodeType.EndElement )
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes each node in list order, and folder nodes write their own children, so the caller
        /// supplies only the surrounding element.
        /// </summary>
        public void Save( XmlTextWriter writer )
        {
            foreach ( MsiShortcut shortcut in this )
            {
                shortcut.Save( writer );
            }
        }

        /// <summary>
        /// Folders sort before shortcuts, and within each group names compare ordinally ignoring
        /// case. For example, folder Zeta precedes shortcut Alpha, and shortcut apple precedes
        /// shortcut Banana.
        /// </summary>
        private class SortComparer : IComparer<MsiShortcut>
        {
            public int Compare( MsiShortcut x, MsiShortcut y )
            {
                if ( x.Folder && !y.Folder )
                    return -1;
                else if ( !x.Folder && y.Folder )
                    return 1;
                else
                    return StringComparer.OrdinalIgnoreCase.Compare( x.Filename, y.Filename );
            }
        }

        internal void Sort( )
        {
            // This does not call MarkChanged. Each node then sorts its own children, so the whole
            // subtree ends up ordered.
            _listShortcuts.Sort( new SortComparer( ) );

            foreach ( MsiShortcut shortcut in this )
            {
                shortcut.Sort( );
            }

        }

        #region IEnumerable<MsiShortcut> Members

        public IEnumerator< MsiShortcut > GetEnumerator( )
        {
            return _listShortcuts.GetEnumerator( );
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator( )
        {
            return _listShortcuts.GetEnumerator( );
        }

        #endregion
    }
}
