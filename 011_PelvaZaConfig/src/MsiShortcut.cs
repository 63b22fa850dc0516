using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using PelvaZa.Core.Images.Icon;
using PelvaZa.Config.Properties;

namespace PelvaZa.Config
{
    /// <summary>
    /// Represents one desktop shortcut through all desktops. It can either represent a folder or a shortcut.
    /// </summary>
    public class MsiShortcut
    {
        ///<summary>
        /// The configuration this MsiShortcut belongs to.
        ///</summary>
        private Configuration _config;
        ///<summary>
        /// The configuration object for the MsiShortcut.
        ///</summary>
        public Configuration Config
        {
            get { return _config; }
        }

        ///<summary>
        /// The filename displayed in the dekstop; This member can change.
        ///</summary>
        private string _sFilename;
        ///<summary>
        /// The filename displayed in the dekstop; This member can change.
        ///</summary>
        public string Filename
        {
            get { return _sFilename; }
            set
            {
                // The change is recorded before the new name is stored; assigning the current
                // value records nothing.
                if (value != _sFilename)
                {
                    _config.MarkChanged( );
                    _sFilename = value;
                }
            }
        }

        ///<summary>
        /// The startup file this MsiShortcut refers to.
        ///</summary>
        private StartupFile _target;
        ///<summary>
        /// The startup file this MsiShortcut refers to.
        ///</summary>
        public StartupFile Target
        {
            get { return _target; }
            set
            {
                // Reference comparison: assigning the same StartupFile again neither marks a
                // change nor re-registers the shortcut.
                if (value != _target)
                {
                    _config.MarkChanged( );
                    if ( _target != null )
                    {
                        _target.Shortcuts.Remove( this );
                    }
                    _target = value;
                    // Unlinks from the old target's list, then registers this shortcut in the new
                    // target's list.
                    _AddSelfToTarget( );
                }
            }
        }

        ///<summary>
        /// Arguments to pass to the target executable.
        ///</summary>
        private string _sArguments;
        ///<summary>
        /// Arguments to pass to the target executable.
        ///</summary>
        public string Arguments
        {
            get { return _sArguments; }
            set
            {
                if (value != _sArguments)
                {
                    _config.MarkChanged( );
                    _sArguments = value;
                }
            }
        }

        ///<summary>
        /// Specifies the the initial size of the path, that is, the state as which the target executable will start.
        ///</summary>
        private short _wShowCmd;
        ///<summary>
        /// Specifies the the initial size of the path, that is, the state as which the target executable will start.
        ///</summary>
        public short ShowCmd
        {
            get { return _wShowCmd; }
            set
            {
                // Valid saved values are 1, 3 and 7; Load rejects any other, but this setter does
                // not check.
                if (value != _wShowCmd)
                {
                    _config.MarkChanged( );
                    _wShowCmd = value;
                }
            }
        }

        ///<summary>
        /// Specifies the description, displayed by the shortcut.
        ///</summary>
        private string _sDescription;
        ///<summary>
        /// Specifies the description, displayed by the shortcut.
        ///</summary>
        public string Description
        {
            get { return _sDescription; }
            set
            {
                if (value != _sDescription)
                {
                    _config.MarkChanged( );
                    _sDescription = value;
                }
            }
        }

        ///<summary>
        /// Either an icon resource from a file on the harddrive or in stream format.
        ///</summary>
        private ResourceIcon _resourceIcon;
        ///<summary>
        /// Either an icon resource from a file on the harddrive or in stream format.
        ///</summary>
        public ResourceIcon ResourceIcon
        {
            get { return _resourceIcon; }
            set
            {
                if (value != _resourceIcon)
                {
                    _config.MarkChanged( );
                    _resourceIcon = value;
                }
            }
        }

        ///<summary>
        /// Children of this shortcut (for folders only).
        ///</summary>
        private MsiShortcutCollection _alChildren;
        ///<summary>
        /// Children of this shortcut (for folders only).
        ///</summary>
        public MsiShortcutCollection Children
        {
            get { return _alChildren; }
        }

        private bool _fFolder;
        ///<summary>
        /// Determines whether this is a folder.
        ///</summary>
        public bool Folder
        {
            get { return _fFolder; }
            set
            {
                if (value != _fFolder)
                {
                    _config.MarkChanged( );
                    _fFolder = value;
                }
            }
        }

        ///<summary>
        /// True, when the folder contains some non-folders, false otherwise.
        ///</summary>
        public bool Shortcuts
        {
            // Only direct children count; a folder whose shortcuts sit in subfolders reports
            // false.
            get
            {
                if (Folder)
                {
                    foreach (MsiShortcut shortcut in Children)
                    {
                        if (shortcut.Folder == false)
                            return true;
                    }
                }

                return false;
            }
        }

        private MsiShortcut _parent;
        public MsiShortcut Parent
        {
            get { return _parent; }
            set
            {
                if (value != _parent)
                {
                    _config.MarkChanged( );
                    _parent = value;
                }
            }
        }

        ///<summary>
        /// Check whether this is the root member of the shortcut collection.
        ///</summary>
        public bool System
        {
            // Top-level shortcut collections are created with a null owner, so any node without a
            // parent counts as a root.
            get { return _parent == null; }
        }

        ///<summary>
        /// Constructs a new MsiShortcut object.
        ///</summary>
        public MsiShortcut( Configuration config, MsiShortcut parent )
        {
            // The configuration is stored first because the child collection and every setter call
            // MarkChanged on it.
            _config = config;

            _alChildren = new MsiShortcutCollection( config, this );

            // Fields are set directly so constructing a shortcut never marks the configuration as
            // changed.
            _sFilename = "";
            _sArguments = "";
            // 1 is one of the three ShowCmd values Load accepts.
            _wShowCmd = 1;
            _sDescription = "";
            _resourceIcon = null;
            _fFolder = false;

            _parent = parent;
        }


        /// <summary>
        /// Removes the shortcut.
        /// </summary>
        public void Delete( )
        {
            // first delete children, if we are folder:
            if(_fFolder)
            {
                // Each child's Delete removes it from this list, so index 0 always holds the next
                // one; the loop ends when the list is empty.
                while ( _alChildren.Count > 0 )
                {
                    _alChildren[0].Delete( );
                }
            }

            // Throws NullReferenceException for a root shortcut, because its parent is null.
            _parent.Children.Remove( this );

            if ( _target != null )
            {
                _target.Shortcuts.Remove( this );
            }
        }

        ///<summary>
        /// Gets the Windows-Path for this shortcut.
        ///</summary>
        public string GetMsiPath( )
        {
            // Builds "Parent\Child\Name" by prepending each ancestor; e.g. Desktop > Tools > Run
            // gives "Desktop\Tools\Run".
            StringBuilder sMsiPath = new StringBuilder( _sFilename );

            for ( MsiShortcut parent = Parent; parent != null; parent = parent.Parent )
            {
                sMsiPath.Insert( 0, '\\' );
                sMsiPath.Insert( 0, parent.Filename );
            }

            return sMsiPath.ToString( );
        }

        ///<summary>
        /// Adds a new folder to this shortcut.
        ///</summary>
        public MsiShortcut AddNewFolder( )
        {
            // The new folder's name is chosen before it joins the list, so it never compares
            // against itself.
            MsiShortcut sub = new MsiShortcut( _config, this );

            string sShortcut = Resources.VmFilesystemNewFolder;
            string sTest = sShortcut;

            // Numbering starts at 2, so the candidates are "New Folder", then "New Folder2", "New
            // Folder3", and so on.
            int i = 2;

            while ( true )
            {
                // make sure no folder element with the resulting filename exists:
                bool fFound = false;

                foreach ( MsiShortcut filesystem in _alChildren )
                {
                    // Compares case-sensitively against all children, shortcuts as well as
                    // folders.
                    if ( filesystem.Filename == sTest )
                    {
                        fFound = true;
                        break;
                    }
                }

                if ( !fFound ) // good, not found.
                {
                    break;
                }
                else // the name we wanted to use for the new folder is already given, so add an index:
                {
                    sTest = sShortcut + i.ToString( );
                    i++;
                }
            }

            sub.Filename = sTest;
            sub.Folder = true;

            _alChildren.Add( sub );

            return sub;
        }

        /// <summary>
        /// Same as GetMsiPath but prefixed with "Shortcuts\", e.g. "Shortcuts\Desktop\Tools\Run".
        /// </summary>
        public string GetFullPath( )
        {
            StringBuilder fullPath = new StringBuilder( Filename );

            for ( MsiShortcut shortcut = Parent; shortcut != null; shortcut = shortcut.Parent )
            {
                fullPath.Insert( 0, '\\' );
                fullPath.Insert( 0, shortcut.Filename );
            }

            fullPath.Insert( 0, '\\' );
            fullPath.Insert( 0, MsiShortcutCollection.Shortcuts );

            return fullPath.ToString( );
        }

        /// <summary>
        /// Children are not copied here; the collection's copy routine copies them separately.
        /// </summary>
        public void CopyMembers( MsiShortcut shortcut )
        {
            shortcut.Arguments = Arguments;
            shortcut.Description = Description;
            shortcut.Filename = Filename;
            shortcut.Folder = Folder;
            // A null icon is not copied, so the destination keeps whatever icon it already had.
            if ( ResourceIcon != null )
                shortcut.ResourceIcon = ResourceIcon.Copy( );
            shortcut.ShowCmd = ShowCmd;
            // The Target setter already adds the destination to the target's shortcut list.
            shortcut.Target = Target;

            // Adds the destination only when the setter has not listed it yet.
            if ( shortcut.Target != null && !shortcut.Target.Shortcuts.Contains( shortcut ) )
            {
                shortcut.Target.Shortcuts.Add( shortcut );
            }
        }

        ///<summary>
        /// Loads a given element of type: Start / Folder for this shortcut.
        ///</summary>
        public void Load( XmlTextReader reader, string sLoadedVersion )
        {
            // The reader must be positioned on a Shortcut or Folder element; any other element
            // name throws.
            if ( reader.Name == "Shortcut" )
            {
                _fFolder = false;
            }
            else if ( reader.Name == "Folder" )
            {
                _fFolder = true;
            }
            else
            {
                throw new Exception( "Exception parsing the shortcuts." );
            }

            // A missing name attribute leaves the current filename unchanged.
            string sFilename = reader.GetAttribute( "name" );

            if ( sFilename != null )
            {
                _sFilename = sFilename;
            }

            if ( _fFolder ) // folder:
            {
                // load all files in this folder (or desktop):

                _alChildren = new MsiShortcutCollection( _config, this );

                // A new collection replaces the old one, and the reader is consumed up to the
                // folder's end element.
                _alChildren.Load( reader, this );
            }
            else // shortcut:
            {
                // attributes:

                string sTargetPath = reader.GetAttribute( "targetPath" );

                if ( sTargetPath != null )
                {
                    string sTag = reader.GetAttribute( "targetParameter" );

                    // Fields are set directly, so loading does not mark the configuration as
                    // changed.
                    _target = _config.StartupFiles.GetStartupFileFromPath( sTargetPath, sTag );
                    _AddSelfToTarget( );
                }

                string sArguments = reader.GetAttribute( "arguments" );

                if ( sArguments != null )
                {
                    _sArguments = sArguments;
                }

                string sShowCommand = reader.GetAttribute( "showCmd" );

                if ( sShowCommand != null )
                {
                    // short.Parse throws on non-numeric text before the range check runs.
                    _wShowCmd = short.Parse( sShowCommand );

                    if (
                        _wShowCmd != 1 &&
                        _wShowCmd != 3 &&
                        _wShowCmd != 7 )
                    {
                        throw new Exception( "Unknown value for ShowCmd" );
                    }
                }

                string sDescription = reader.GetAttribute( "description" );

                if ( sDescription != null )
                {
                    _sDescription = sDescription;
                }

                // parse within element:

                if ( !reader.IsEmptyElement )
                {
                    while ( reader.Read( ) )
                    {
                        // Any child element is taken as the icon resource; with more than one, the
                        // last wins.
                        if ( reader.NodeType == XmlNodeType.Element )
                        {
                            _resourceIcon = ResourceIcon.CreateFromString( reader.GetAttribute( "data" ) );
                        }
                        else if ( reader.NodeType == XmlNodeType.EndElement )
                        {
                            break;
                        }
                    }
                }
            }
        }

        public void Save( XmlTextWriter writer )
        {
            if ( _fFolder )
            {
                writer.WriteStartElement( "Folder" );
                writer.WriteAttributeString( "name", _sFilename );

                _alChildren.Save( writer );

                writer.WriteEndElement( );
            }
            else // files
            {
                writer.WriteStartElement( "Shortcut" );

                writer.WriteAttributeString( "name", _sFilename );

                // Without a target, no targetPath or targetParameter attribute is written, and
                // loading then leaves the target null.
                if ( _target != null ) // target may be null if target is outside the turbopack
                {
                    writer.WriteAttributeString( "targetPath", _target.FullPath );
                    writer.WriteAttributeString( "targetParameter", _target.Tag );
                }

                // Arguments, showCmd and description are always written, even when empty, so they
                // round-trip through Load.
                writer.WriteAttributeString( "arguments", _sArguments );
                writer.WriteAttributeString( "showCmd", _wShowCmd.ToString( ) );
                writer.WriteAttributeString( "description", _sDescription );

                if ( _resourceIcon != null )
                {
                    writer.WriteStartElement( "IconResource" );
                    writer.WriteAttributeString( "data",
                        ResourceIcon.WriteToString( _resourceIcon ) );
                    writer.WriteEndElement( );
                }

                writer.WriteEndElement( );
            }
        }

        private void _AddSelfToTarget( )
        {
            // The Contains check keeps a shortcut from being listed twice under one target.
            if ( _target != null && !_target.Shortcuts.Contains( this ) )
            {
                _target.Shortcuts.Add( this );
            }
        }

        /// <summary>
        /// Sorting recurses through the whole subtree, putting folders before shortcuts at every
        /// level.
        /// </summary>
        internal void Sort( )
        {
            _alChildren.Sort( );
        }
    }
}
