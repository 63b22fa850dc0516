using System;
using System.Xml;
using System.Collections.Generic;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Holds a collection of MsiShortcut objects.
	/// </summary>
	public sealed class MsiShortcutCollection : IEnumerable<MsiShortcut>
	{
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="config">The config that owns this object.</param>
        /// <param name="owner">The owning Msi Shortcut that owns this object.</param>
        public MsiShortcutCollection(Configuration config, MsiShortcut owner)
        {
            _config = config;
            _owner = owner;
        }

		//========================================
		// Public properties.
		//========================================

        /// <summary>
        /// The configuration that owns this object.
        /// </summary>
        public Configuration Config
        {
            get
            {
                return _config;
            }
        }

        /// <summary>
        /// The MsiShortcut that owns this collection.
        /// </summary>
        public MsiShortcut Owner
        {
            get
            {
                return _owner;
            }
        }

		//========================================
		// Public static members.
		//========================================

		/// <summary>
		/// The root folders to start a relative path from.
		/// </summary>
		public static readonly List<string> SnapTokens = new List<string>(new[] {"@DESKTOP@", "@DESKTOPCOMMON@", "@PROGRAMS@", "@PROGRAMSCOMMON@", "@SENDTO@", "@SENDTOCOMMON@"});

		/// <summary>
		/// The name of the node in XML to use for shortcuts.
		/// </summary>
		public const string Shortcuts = "Shortcuts";

		/// <summary>
		/// Root slots follow a fixed order: 0 Desktop, 1 Programs Menu, 2 SendTo.
		/// </summary>
		public const string Desktop = "Desktop";

		public const string ProgramsMenu = "Programs Menu";

		public const string SendTo = "SendTo";

		//========================================
		// List methods.
		//========================================

		/// <summary>
		/// Adds an item to the collection.
		/// </summary>
		/// <param name="item">The item to add to the collection.</param>
		public void Add(MsiShortcut item)
		{
			// Marks changed before adding, so a duplicate add still counts as a change.
			_config.MarkChanged();
			_listShortcuts.Add(item);
		}

		/// <summary>
		/// Adds a collection of items to the collection.
		/// </summary>
		/// <param name="collection">The collection to append into this collection.</param>
		public void AddRange(IEnumerable<MsiShortcut> collection)
		{
			// Marks changed even when the range is empty.
			_config.MarkChanged();
			_listShortcuts.AddRange(collection);
		}

		/// <summary>
		/// Clears the collection.
		/// </summary>
		public void Clear()
		{
			if (Count > 0)
			{
				_listShortcuts.Clear();
				_config.MarkChanged();
			}
		}

		/// <summary>
		/// Returns true if the collection contains the indicated item.
		/// </summary>
		/// <param name="item">The item to search the collection for.</param>
		/// <returns>True if the item exists in the collection and false otherwise.</returns>
		public bool Contains(MsiShortcut item)
		{
			return _listShortcuts.Contains(item);
		}

		/// <summary>
		/// Gets the number of items in the collection.
		/// </summary>
		public int Count { get { return _listShortcuts.Count; } }

		/// <summary>
		/// Gets an item by its index.
		/// </summary>
		public MsiShortcut this [ int iIndex ]
		{
			get { return _listShortcuts[iIndex]; }
			set { _listShortcuts[iIndex] = value; }
		}

		/// <summary>
		/// Inserts an item into the list at the specified location.
		/// </summary>
		/// <param name="index">The index to insert this item into.</param>
		/// <param name="item">The item to add to this list.</param>
		public void Insert(int index, MsiShortcut item)
		{
			// The setter of the indexer does not mark the config changed, unlike Insert.
			_listShortcuts.Insert(index, item);
			_config.MarkChanged();
		}

		/// <summary>
		/// Removes an item from the collection.
		/// </summary>
		/// <param name="item">The item to remove from the collection.</param>
		/// <returns>True if the item was removed from the collection.
		/// <para>False if the item was not found.</para></returns>
		public bool Remove(MsiShortcut item)
		{
			_config.MarkChanged();
			return _listShortcuts.Remove(item);
		}

		/// <summary>
		/// Counts the number of sub directories "Shortcuts" (Links) in this collection.
		/// </summary>
		/// <returns>The number of sub directories in this collection.</returns>
		public int CountSubDirs
		{
			get
			{
				int iChildDirectories = 0;
				
				foreach (MsiShortcut item in this)
				{
					if (item.Folder)
					{
						++iChildDirectories;
					}
				}

				return iChildDirectories;
			}
		}

		/// <summary>
		/// Counts the number of shortcuts in this collection.
		/// <para>Note that this will include any empty folders</para>
		/// </summary>
		/// <returns>The number of shortcuts in this collection.</returns>
		public int CountShortcuts
		{
			// Empty folders count as subdirectories and so are excluded here; only non-folder
			// items are counted.
			get { return Count - CountSubDirs; }
		}

		//========================================
		// Other public methods.
		//========================================

		/// <summary>
		/// Deletes any empty folders from the collection.
		/// <para>This will be done recursively.</para>
		/// </summary>
		public void ClearEmptyFolders()
		{
			// Removals are gathered first because removing during the foreach would invalidate the
			// enumerator.
			List<MsiShortcut> alRemove = new List<MsiShortcut>();

			foreach (MsiShortcut smsid in this)
			{
				if (smsid.Folder)
				{
					// Children are cleaned first, so a folder holding only empty folders becomes
					// empty and is removed too.
					smsid.Children.ClearEmptyFolders();
					if (smsid.Children.Count == 0)
					{
						alRemove.Add(smsid);
					}
				}
			}

			foreach (MsiShortcut smsid in alRemove)
			{
				this.Remove(smsid);
			}
		}

		/// <summary>
		/// Gets the physical file path for this Msi entry inside the project (as opposed to the absolute path that it would be on
		/// a hard disk.
		/// </summary>
		/// <param name="sFullPath">The partial path of the item, e.g. "DesktopFolder/subdir/nextdir/".</param>
		/// <param name="fCreate">If the physical path does not exist, add it in.</param>
		/// <returns>The node corresponding to the full path.</returns>
		public MsiShortcut GetNodeFromPath(string sFullPath, bool fCreate)
		{
			// Empty parts are dropped, so "Desktop\\sub\" and "Desktop\sub" give the same parts.
			string[] asParts = sFullPath.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
			int iIndex = 0;

			// Try to root.
			MsiShortcut smsidTroll = _owner;

			// If null we are at root.
			if (smsidTroll == null)
			{
				// A blank path at root resolves to nothing.
				if (asParts.Length == 0)
				{
					return null;
				}

				// Handle standard names, also handle real paths.
                switch (asParts[0])
				{
					case "@DESKTOP@":
					case "@DESKTOPCOMMON@":
					case Desktop:
						// Root lookups assume the three system folders already sit at indexes 0 to
						// 2; fewer items throws.
						smsidTroll = _listShortcuts[0];
						iIndex = 1;
						break;
					case "@PROGRAMS@":
					case "@PROGRAMSCOMMON@":
					case ProgramsMenu:
						smsidTroll = _listShortcuts[1];
						iIndex = 1;
						break;
					case "@SENDTO@":
					case "@SENDTOCOMMON@":
					case SendTo:
						smsidTroll = _listShortcuts[2];
						iIndex = 1;
						break;
					// "Shortcuts\Desktop\..." as produced by GetFullPath is accepted, skipping two
					// parts.
					case Shortcuts:
						if (asParts.Length > 1)
						{
							iIndex = 2;
							switch (asParts[1])
							{
								case Desktop:
									smsidTroll = _listShortcuts[0];
									break;
								case ProgramsMenu:
									smsidTroll = _listShortcuts[1];
									break;
								case SendTo:
									smsidTroll = _listShortcuts[2];
									break;
								default:
									return null;
							}
						}
						else
						{
							return null;
						}
						break;
					default:
						// Could not find a starting folder.
						return null;
				}
			}

			// If we only had the folder, return the folder.
			if (asParts.Length == iIndex)
			{
				// A path naming just a root, e.g. "@DESKTOP@", returns that root folder.
				return smsidTroll;
			}

			// Now traverse the remaining paths.
			MsiShortcut smsidHolder = smsidTroll;

// ReSharper disable ForCanBeConvertedToForeach
// ReSharper disable LoopCanBeConvertedToQuery
			for (int i = iIndex; i < asParts.Length; ++i)
// ReSharper restore LoopCanBeConvertedToQuery
// ReSharper restore ForCanBeConvertedToForeach
{
				bool fMatched = false;
				for (int j = 0; j < smsidHolder.Children.Count; ++j)
				{
					MsiShortcut smsc = smsidHolder.Children[j];

                    // Names match ignoring case; a match on the last part is returned even if it
                    // is a shortcut, but mid-path only folders are followed.
                    if (String.Compare(asParts[i], smsc.Filename, true) == 0)
					{
// ReSharper disable ConvertIfStatementToReturnStatement
						if (i == (asParts.Length - 1))
// ReSharper restore ConvertIfStatementToReturnStatement
						{
                            // At end of the path.
							return smsc;
						}
						else if (smsc.Folder)
						{
							smsidHolder = smsc;
							fMatched = true;
							break;
						}
					}
				}

				// Check to see if we matched.
				if (!fMatched)
				{
					// No match.
					if (fCreate)
					{
						// Add a new folder.
						MsiShortcut folder = new MsiShortcut(_config, smsidHolder);
						// Missing folders are created only with fCreate; a non-folder match
						// mid-path also counts as missing, so a same-named folder is added beside
						// it.
						folder.Filename = asParts[i];
						folder.Folder = true;

						smsidHolder.Children.Add(folder);
						smsidHolder = folder;
					}
					else
					{
                        return null;
					}
				}
			}

			// Reached only when every part was created or matched; the last part becomes a new
			// folder.
			return smsidHolder;
		}

		/// <summary>
		/// Creates a copy of this collection.
		/// </summary>
        /// <param name="config">The configuration that owns the object.</param>
		/// <returns>The copy of this collection.</returns>
		public MsiShortcutCollection CreateCopy(Configuration config)
		{
			return _CreateCopy(config, null);
		}

		private MsiShortcutCollection _CreateCopy(Configuration config, MsiShortcut newParent)
		{
			MsiShortcutCollection smsccNew = new MsiShortcutCollection(config, newParent);

			foreach (MsiShortcut smsidOld in this)
			{
				// The copy's parent is the new owner so paths and deletes stay within the copied
				// tree.
				MsiShortcut smsidNew = new MsiShortcut(config, newParent);
				smsidOld.CopyMembers(smsidNew);

				// Children are copied recursively before the node is added to this copy.
				smsidNew.Children.AddRange(smsidOld.Children._CreateCopy(config, smsidNew));
				smsccNew.Add(smsidNew);
			}
			return smsccNew;
		}

		/// <summary>
		/// Gets all of the shortcuts contained in this collection.
		/// </summary>
		/// <returns>An enumerator that returns all of the shortcuts in the collection.</returns>
		public IEnumerable<MsiShortcut> GetAllShortcuts()
		{
			foreach (MsiShortcut shortcut in this)
			{
				yield return shortcut;
				// Depth-first, each item before its descendants.
				foreach (MsiShortcut child in shortcut.Children.GetAllShortcuts())
				{
					yield return child;
				}
			}
		}

        /// <summary>
        /// Loads the shortcut from an XML reader.
        /// </summary>
        /// <param name="reader">The reader to load from.</param>
        /// <param name="parent">The parent object, or null if the parent is not yet known.</param>
        public void Load(XmlTextReader reader, MsiShortcut parent)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        MsiShortcut shortcut = new MsiShortcut(_config, parent);
                        shortcut.Load(reader, string.Empty);

                        // At root, loaded items replace the fixed system slots by name instead of
                        // being appended; the slots must already exist.
                        if (parent != null)
                        {
                            Add(shortcut);
                        }
                        else
                        {
                            // A root element with any other name is dropped.
                            if (shortcut.Filename == Desktop)
                            {
                                _listShortcuts[0] = shortcut;
                            }
                            else if (shortcut.Filename == ProgramsMenu)
                            {
                                _listShortcuts[1] = shortcut;
                            }
                            else if (shortcut.Filename == SendTo)
                            {
                                _listShortcuts[2] = shortcut;
                            }
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

		/// <summary>
		/// Saves the ShortcutsCollection to XML.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
			foreach (MsiShortcut smsc in this)
			{
				smsc.Save(writer);
			}
		}

		/// <summary>
		/// Sorts the child members.
		/// </summary>
		internal void Sort()
		{
			// Folders first, then shortcuts, each group by name ignoring case, then each child
			// sorts its own children.
			_listShortcuts.Sort(new SortComparer());
			foreach (MsiShortcut smsid in this)
			{
				smsid.Sort();
			}
		}

		//========================================
		// IEnumerbale
		//========================================

		public IEnumerator<MsiShortcut> GetEnumerator()
		{
			return _listShortcuts.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
            return _listShortcuts.GetEnumerator();
		}

		//========================================
		// Private static data members.
		//========================================

		private const int DesktopIndex = 0;
		private const int ProgramsMenuIndex = 1;
		private const int SendToIndex = 2;

		//========================================
		// Private data members.
		//========================================

        /// <summary>
        /// The configuration that owns this object.
        /// </summary>
        private Configuration _config;

        /// <summary>
        /// The owning MsiShortcut.
        /// </summary>
        private MsiShortcut _owner;

		/// <summary>
		/// The list of VmShortcuts.
		/// </summary>
		readonly private List<MsiShortcut> _listShortcuts = new List<MsiShortcut>();

		//========================================
		// Private helper classes.
		//========================================

		/// <summary>
		/// Comparer class used to sort the collections in here.
		/// <para>The sort is performed such that folders come
		/// before shortcuts, and both groups are sorted by their names
		/// using a case-invariant sorting algorithm.</para>
		/// </summary>
		private class SortComparer : IComparer<MsiShortcut>
		{
			public int Compare(MsiShortcut x, MsiShortcut y)
			{
				if (x.Folder && !y.Folder)
				{
					return -1;
				}
				else if (!x.Folder && y.Folder)
				{
					return 1;
				}

				return StringComparer.OrdinalIgnoreCase.Compare(x.Filename, y.Filename);
			}
		}
	}
}
