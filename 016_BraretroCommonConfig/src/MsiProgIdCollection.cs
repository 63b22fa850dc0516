using System;
using System.Xml;
using System.Collections.Generic;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Stores the MsiProgId objects.
	/// </summary>
	public sealed class MsiProgIdCollection : IEnumerable<MsiProgId>
	{
		//========================================
		// Public properties.
		//========================================

        /// <summary>
        /// Gets the config that owns this object.
        /// </summary>
        public Configuration Config
        {
            get
            {
                return _config;
            }
        }

		//========================================
		// Constructor.
		//========================================

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="config">The configuration that is linked to this object.</param>
        public MsiProgIdCollection(Configuration config)
		{
            _config = config;
		}

		//========================================
		// List methods.
		//========================================

		/// <summary>
		/// Adds an item to the collection.
		/// </summary>
		/// <param name="item">The item to add to the collection.</param>
		public void Add(MsiProgId item)
		{
			// Marks changed before adding, so even a duplicate add counts as a change.
			_config.MarkChanged();
			_listProgIds.Add(item);
		}

		/// <summary>
		/// Clears the collection.
		/// </summary>
		public void Clear()
		{
			if (this.Count > 0)
			{
				_listProgIds.Clear();
				_config.MarkChanged();
			}
		}

		/// <summary>
		/// Returns true if the collection contains the indicated item.
		/// </summary>
		/// <param name="item">The item to search the collection for.</param>
		/// <returns>True if the item exists in the collection and false otherwise.</returns>
		public bool Contains(MsiProgId item)
		{
			// Reference equality; MsiProgId does not override Equals.
			return _listProgIds.Contains(item);
		}

		/// <summary>
		/// Gets the number of items in the collection.
		/// </summary>
		public int Count
		{
			get { return _listProgIds.Count; }
		}

		/// <summary>
		/// Removes an item from the collection.
		/// </summary>
		/// <param name="item">The item to remove from the collection.</param>
		/// <returns>True if the item was removed from the collection and false if the item was not found.</returns>
		public bool Remove(MsiProgId item)
		{
			// Marks the config changed even when the item is not found.
			_config.MarkChanged();
			return _listProgIds.Remove(item);
		}

		//========================================
		// Public methods.
		//========================================

		/// <summary>
		/// Gets a MsiProgId from a ProgId string.
		/// </summary>
		/// <param name="sProgId">The ProgId string.</param>
		/// <returns>The MsiProgId entry from the collection, or null if there is no such object.</returns>
		public MsiProgId GetFromProgId(string sProgId)
		{
			foreach (MsiProgId progidd in this)
			{
				// Case-sensitive culture comparison, unlike the case-insensitive sort, so
				// "TxtFile" and "txtfile" are different here; first match wins.
				if (string.Compare(progidd.ProgIdName, sProgId) == 0)
				{
                    return progidd;
				}
			}
			return null;
		}

		/// <summary>
		/// Creates a copy of this collection.
		/// </summary>
        /// <param name="config">The configuration that this newly created configuration will be linked to.</param>
		/// <returns>The copy of this collection.</returns>
		public MsiProgIdCollection CreateCopy(Configuration config)
		{
            MsiProgIdCollection progidcNew = new MsiProgIdCollection(config);
			foreach (MsiProgId progiddOld in this)
			{
                // Builds the copy field by field instead of using MsiProgId.Copy; the result
                // matches it.
                MsiProgId progidd = new MsiProgId(config);
				progidd.Description = progiddOld.Description;
				foreach (MsiVerb verb in progiddOld.Verbs)
				{
                    // Verbs are parented to the new ProgId so later deletes act on the copy.
                    progidd.Verbs.Add(verb.Copy(config, progidd));
				}
				progidd.ProgIdName = progiddOld.ProgIdName;
				if (progiddOld.ResourceIcon != null)
				{
					progidd.ResourceIcon = progiddOld.ResourceIcon.Copy();
				}
				// Add marks the new config changed once per ProgId copied.
				progidcNew.Add(progidd);
			}

			return progidcNew;
		}

		/// <summary>
		/// Removes all of the entries that have no verbs under them from the collection.
		/// </summary>
		public void ClearEmptyProgIds()
		{
			// Make a list of all of the ones to remove.
			List<MsiProgId> listToRemove = new List<MsiProgId>();
			// Candidates are collected first because removing inside the foreach would invalidate
			// the enumerator.
			foreach (MsiProgId progidd in this)
			{
				if (progidd.Verbs.Count == 0)
				{
					listToRemove.Add(progidd);
				}
			}

			// Now remove the items in the list.
			foreach (MsiProgId progidd in listToRemove)
			{
				this.Remove(progidd);
			}
		}

        /// <summary>
        /// Loads the ProgId objects from XML.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Every child element is read as a ProgId, whatever its name.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // New items use this collection's config so their edits mark the same
                        // config changed.
                        MsiProgId progId = new MsiProgId(_config);
                        progId.Load(reader);
                        Add(progId);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

		/// <summary>
		/// Saves the MsiProgIds to XML.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
			foreach (MsiProgId progidd in this)
			{
				progidd.Save(writer);
			}
		}

		/// <summary>
		/// Sorts the child members.
		/// </summary>
		internal void Sort()
		{
			// Sorts ProgIds by name ignoring case, then each one sorts its own verbs.
			_listProgIds.Sort(new SortComparer());
			foreach (MsiProgId progidd in this)
			{
				progidd.Sort();
			}
		}

		//========================================
		// IEnumerbale
		//========================================

		public IEnumerator<MsiProgId> GetEnumerator()
		{
			return _listProgIds.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
            return _listProgIds.GetEnumerator();
		}

		//========================================
		// Private data members.
		//========================================

        /// <summary>
        /// The configuration that owns this object.
        /// </summary>
        private Configuration _config;

		/// <summary>
		/// The collection of Progd's.
		/// </summary>
		readonly private List<MsiProgId> _listProgIds = new List<MsiProgId>();

		//========================================
		// Private helper classes.
		//========================================

		/// <summary>
		/// Comparer class to be used to sort the list of ProgId's by their name (uses invariant
		/// casing sorting).
		/// </summary>
		private class SortComparer : IComparer<MsiProgId>
		{
			public int Compare(MsiProgId x, MsiProgId y)
			{
				// A null name sorts before any other name.
				return StringComparer.OrdinalIgnoreCase.Compare(x.ProgIdName, y.ProgIdName);
			}
		}
	}
}
