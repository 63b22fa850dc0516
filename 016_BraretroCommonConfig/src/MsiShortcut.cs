using System;
using System.Text;
using System.Xml;
using PelvaZa.Core.Images.Icon;
using Braretro.Common.Config.Properties;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Holds the information pertaining to a shortcut.
	/// </summary>
	public class MsiShortcut
	{
		//========================================
		// Constructors.
		//========================================

		/// <summary>
		/// Constructor.
		/// </summary>
        /// <param name="config">The config that owns this object.</param>
		/// <param name="parent">The parent shortcut. Can be null.</param>
		public MsiShortcut(Configuration config, MsiShortcut parent)
		{
			_config = config;
			// Every shortcut gets a child collection, even non-folders; Load replaces it for
			// folders.
			_alChildren = new MsiShortcutCollection(config, this);
			_sFilename = "";
			_sArguments = "";
			// Default show mode 1; Load accepts only 1, 3 or 7.
			_wShowCmd = 1;
			_sDescription = "";
			_resourceIcon = null;
			_fFolder = false;
			_parent = parent;
		}

		//========================================
		// Public properties.
		//========================================

		/// <summary>
        /// Indicates the owning configuration for this MsiShortcut object.
		/// </summary>
		public Configuration Config { get { return _config; } }


		/// <summary>
		/// The name of the shortcut (the link name), or the folder.  Also used to refer to the known system folders.
		/// </summary>
		public string Filename
		{
			get { return _sFilename; }
			set
			{
				if (value != _sFilename)
				{
					_config.MarkChanged();
					_sFilename = value;
				}
			}
		}

		/// <summary>
		/// The startup file that this shortcut points to, or null if it is not a shortcut, or if it links outside of the
		/// package.
		/// </summary>
		public StartupFile Target
		{
			get { return _target; }
			set
			{
				if (value != _target)
				{
					_config.MarkChanged();
					if (_target != null)
					{
						_target.Shortcuts.Remove(this);
					}
					_target = value;
					// Unlinks from the old target, then registers this shortcut with the new one.
					_AddSelfToTarget();
				}
			}
		}

		/// <summary>
		/// The command line arguments to launch the shortcut with.  Empty if no arguments.
		/// </summary>
		public string Arguments
		{
			get { return _sArguments; }
			set
			{
				if (value != _sArguments)
				{
					_config.MarkChanged();
					_sArguments = value;
				}
			}
		}

		/// <summary>
		/// The show mode to use when running the shortcut.  Can be one of the constants defined in
		/// Braretro.Common.Win32. ShowWindow.
		/// </summary>
		public short ShowCmd
		{
			get { return _wShowCmd; }
			set
			{
				if (value != _wShowCmd)
				{
					_config.MarkChanged();
					_wShowCmd = value;
				}
			}
		}

		/// <summary>
		/// The description of the shortcut.
		/// </summary>
		public string Description
		{
			get { return _sDescription; }
			set
			{
				if (value != _sDescription)
				{
					_config.MarkChanged();
					_sDescription = value;
				}
			}
		}

		/// <summary>
		/// The icon resource ID to use for this shorcut.
		/// </summary>
		public ResourceIcon ResourceIcon
		{
			get { return _resourceIcon; }
			set
			{
				if (value != _resourceIcon)
				{
					_config.MarkChanged();
					_resourceIcon = value;
				}
			}
		}

		/// <summary>
		/// The child nodes to create under this folder, if the folder property is true.
		/// </summary>
		public MsiShortcutCollection Children { get { return _alChildren; } }

		/// <summary>
		/// Flag indicating if this shortcut is just a folder or not.
		/// </summary>
		public bool Folder
		{
			get { return _fFolder; }
			set
			{
				if (value != _fFolder)
				{
					_config.MarkChanged();
					_fFolder = value;
				}
			}
		}

		/// <summary>
		/// Returns true if this shortcut is a file or has child files.
		/// </summary>
		public bool Shortcuts
		{
			get
			{
				// True only for a folder with at least one direct non-folder child; nested
				// shortcuts deeper down are not counted.
				if (this.Folder)
				{
					foreach (MsiShortcut child in this.Children)
					{
						if(!child.Folder)
						{
							return true;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// The parent shortcut object.
		/// </summary>
		public MsiShortcut Parent
		{
			get { return _parent; }
			set
			{
				if (value != _parent)
				{
					_config.MarkChanged();
					_parent = value;
				}
			}
		}

		/// <summary>
		/// System folders are not allowed to be removed.
		/// <para>The system folders are: Desktop, Programs Menu, SendTo</para>
		/// </summary>
		public bool System { get { return _parent == null; } }


		//========================================
		// Public methods.
		//========================================

		/// <summary>
		/// Deletes this shortcut from the system.
		/// </summary>
		public void Delete()
		{
			if (_fFolder)
			{
				// Each child Delete removes itself from this collection via its Parent, so index 0
				// advances; a child whose Parent differs would loop forever.
				while (_alChildren.Count > 0)
				{
					_alChildren[0].Delete();
				}
			}

			if (_parent != null)
			{
				_parent.Children.Remove(this);
			}

			if (_target != null)
			{
				// Unlinks from the target so the startup file no longer lists a deleted shortcut.
				_target.Shortcuts.Remove(this);
			}
		}

		/// <summary>
		/// Gets the path of this shortcut as described by the MSI table.
		/// </summary>
		/// <returns>The shortcut path in MSI table form, e.g. "DesktopFolder/subdir/link.lnk".</returns>
		public string GetMsiPath()
		{
			StringBuilder sb = new StringBuilder(_sFilename);

			for (MsiShortcut item = Parent; item != null; item = item.Parent)
			{
				// Ancestors are prepended one at a time, e.g. "Desktop", "sub", "a.lnk" gives
				// "Desktop\sub\a.lnk".
				sb.Insert(0, '\\');
				sb.Insert(0, item.Filename);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Adds a new folder to this shortcut's children.
		/// </summary>
		/// <returns>The new shortcut that was created.</returns>
		public MsiShortcut AddNewFolder()
		{
			MsiShortcut folder = new MsiShortcut(_config, this);
			string sSbname = Resources.VmFilesystemNewFolder;
			string sNewName = sSbname;
			// Numbering starts at 2, so names go "New Folder", "New Folder2", "New Folder3" (with
			// the resource's base text).
			int iSubNum = 2;
			while (true)
			{
				bool fBad = false;
				foreach (MsiShortcut smsidChild in _alChildren)
				{
					// Exact case-sensitive match, while path lookup ignores case, so names
					// differing only by case can both be created.
					if (smsidChild.Filename == sNewName)
					{
						fBad = true;
						break;
					}
				}
				if (!fBad)
				{
					break;
				}
				sNewName = sSbname + iSubNum;
				++iSubNum;
			}
			folder.Filename = sNewName;
			folder.Folder = true;

			_alChildren.Add(folder);
			return folder;
		}

		/// <summary>
		/// Gets the full path of this Shortcut in XML.
		/// </summary>
		/// <returns>The full path of this Shortcut, e.g. "Shortcuts/Programs Menu".</returns>
		public string GetFullPath()
		{
			StringBuilder sbld = new StringBuilder(this.Filename);

			for (MsiShortcut item = this.Parent; item != null; item = item.Parent)
			{
				sbld.Insert(0, '\\');
				sbld.Insert(0, item.Filename);
			}

			// The "Shortcuts" root is added after the ancestors, e.g. "Shortcuts\Desktop\a.lnk".
			sbld.Insert(0, '\\');
			sbld.Insert(0, "Shortcuts");

			return sbld.ToString();
		}

		/// <summary>
		/// Copies members of this object to another object.
		/// </summary>
		/// <param name="shortcut">The object to copy this object's member to.</param>
		public void CopyMembers(MsiShortcut shortcut)
		{
			shortcut.Arguments = this.Arguments;
			shortcut.Description = this.Description;
			shortcut.Filename = this.Filename;
			shortcut.Folder = this.Folder;
			// With no source icon the target's existing icon is kept rather than cleared.
			if (this.ResourceIcon != null)
			{
				shortcut.ResourceIcon = this.ResourceIcon.Copy();
			}
			shortcut.ShowCmd = this.ShowCmd;
			// The Target setter already adds the shortcut to the startup file's list when the
			// target changes, so this Add only runs when it is not yet listed.
			shortcut.Target = this.Target;
			if (shortcut.Target != null && !shortcut.Target.Shortcuts.Contains(shortcut))
			{
				shortcut.Target.Shortcuts.Add(shortcut);
			}
		}

        /// <summary>
        /// Loads the Shortcut from XML.
        /// </summary>
		/// <param name="reader">The reader from which to load the schema.</param>
        /// <param name="sLoadedVersion">The schema version of the schema being loaded.</param>
        public void Load(XmlTextReader reader, string sLoadedVersion)
        {
			// The element name alone decides folder or shortcut; any other name aborts loading.
			if (reader.Name == "Shortcut")
			{
                _fFolder = false;
            }
			else if (reader.Name == "Folder")
			{
                _fFolder = true;
            }
			else
			{
                throw new Exception("Exception parsing the shortcuts.");
            }

			string sName = reader.GetAttribute("name");
			if (sName != null)
			{
				_sFilename = sName;
			}

			if (_fFolder)
			{
				// A fresh child collection replaces any earlier children; folders then return
				// without reading target or other attributes.
				_alChildren = new MsiShortcutCollection(_config, this);
				_alChildren.Load(reader, this);
				return;
			}

			string sTarget = reader.GetAttribute("targetPath");
			if (sTarget != null)
			{
				// Because the path is relative to the exec not the package, create a startup file and see if an already established startup file is
				//   attached.
				string sTargetParameter = reader.GetAttribute("targetParameter");
			    // The target is looked up by path and tag so an existing startup file is reused.
			    _target = _config.StartupFiles.GetStartupFileFromPath(sTarget, sTargetParameter);
				_AddSelfToTarget();
			}


			string sArguments = reader.GetAttribute("arguments");
			if (sArguments != null)
			{
				_sArguments = sArguments;
			}

			string sShowCmd = reader.GetAttribute("showCmd");
			if (sShowCmd != null)
			{
				// Int16.Parse throws on non-numeric text, and any value other than 1, 3 or 7
				// aborts the load.
				_wShowCmd = Int16.Parse(sShowCmd);
				if (_wShowCmd != 1 &&
					_wShowCmd != 3 &&
					_wShowCmd != 7)
				{
					throw new Exception("Unknown value for ShowCmd");
				}
			}

			string sDescription = reader.GetAttribute("description");
			if (sDescription != null)
			{
				_sDescription = sDescription;
			}

			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					// Any child element is taken as the icon; its "data" attribute is decoded and
					// a later one replaces an earlier one.
					if (reader.NodeType == XmlNodeType.Element)
					{
						// IconResource.
						_resourceIcon = ResourceIcon.CreateFromString(reader.GetAttribute("data"));
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
        }

		/// <summary>
		/// Saves the Shortcut to XML.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
			// Folders save only name and children; their other fields are not written.
			if (_fFolder)
			{
				writer.WriteStartElement("Folder");
				writer.WriteAttributeString("name", _sFilename);
				_alChildren.Save(writer);
				writer.WriteEndElement();
				return;
			}

			writer.WriteStartElement("Shortcut");
			writer.WriteAttributeString("name", _sFilename);
			if (_target != null)
			{
				writer.WriteAttributeString("targetPath", _target.FullPath);
				// Written together with targetPath because Load looks the target up using both.
				writer.WriteAttributeString("targetParameter", _target.Tag);
			}
			writer.WriteAttributeString("arguments", _sArguments);
			writer.WriteAttributeString("showCmd", _wShowCmd.ToString());
			writer.WriteAttributeString("description", _sDescription);
			
			if (_resourceIcon != null)
			{
				writer.WriteStartElement("IconResource");
				writer.WriteAttributeString("data", 
					ResourceIcon.WriteToString(_resourceIcon));
				writer.WriteEndElement();
			}
	
			writer.WriteEndElement();
		}

		//========================================
		// Private methods.
		//========================================

		/// <summary>
		/// Ensures that this shortcut's target is correct.
		/// </summary>
		private void _AddSelfToTarget()
		{
			if (_target != null)
			{
				// Guards against listing the same shortcut twice on one target.
				if (!_target.Shortcuts.Contains(this))
				{
					_target.Shortcuts.Add(this);
				}
			}
		}
		/// <summary>
		/// Sorts the child members.
		/// </summary>
		internal void Sort()
		{
			// Sorts the children recursively through the collection.
			_alChildren.Sort();
		}

		//========================================
		// Private data members.
		//========================================

		/// <summary>
		/// The configuration that owns this object.
		/// </summary>
		private Configuration _config;

		/// <summary>
		/// The name of the shortcut.
		/// </summary>
		private string _sFilename;

		/// <summary>
		/// The target of the shortcut (can be null).
		/// </summary>
		private StartupFile _target;

		/// <summary>
		/// The arguments to launch the shortcut with.
		/// </summary>
		private string _sArguments;

		/// <summary>
		/// How to open the shortcut.
		/// </summary>
		private short _wShowCmd;


		/// <summary>
		/// The description of the shortcut.
		/// </summary>
		private string _sDescription;

		/// <summary>
		/// Icon for shortcut.
		/// </summary>
        private ResourceIcon _resourceIcon;

		/// <summary>
		/// List of the children shortcuts.
		/// </summary>
		private MsiShortcutCollection _alChildren;

		private bool _fFolder;

		/// <summary>
		/// The parent shortcut.
		/// </summary>
		private MsiShortcut _parent;
	}
}
