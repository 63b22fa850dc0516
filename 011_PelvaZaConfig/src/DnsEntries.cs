using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Xenocode.Client.Attributes;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    /// <summary>
    /// Generic Collection of Dns Entry
    /// </summary>
    public class DnsEntries : IConfigHandler, IEnumerable<DnsEntry>
    {
        #region Data Members
        private List<DnsEntry> _aEntries;

        private bool _fChanged;
        #endregion

        #region Construction
        /// <summary>
        /// Construct an empty collection of Dns Entries
        /// </summary>
        public DnsEntries()
        {
            _aEntries = new List<DnsEntry>();
        }
        #endregion Construction

        #region Properties
        /// <summary>
        /// Gets the item with the specified index from the current collection.
        /// </summary>
          public DnsEntry this[int index]
        {
            get { return _aEntries[index]; }
        }

        /// <summary>
        /// Returns the enumerator associated with the current collection.
        /// </summary>
        public IEnumerator<DnsEntry> GetEnumerator()
        {
            return _aEntries.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Gets the total number of items in the collection.
        /// </summary>
        public int Count
        {
            get { return _aEntries.Count; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Clear the collection of Dns Entries
        /// </summary>
        public void Clear()
        {
            _aEntries.Clear();
            MarkChanged();
        }

        /// <summary>
        /// Add a Dns Entry to the collection
        /// </summary>
        public void Add(DnsEntry entry)
        {
            // The entry keeps a back-reference so later edits to its Name or Redirect mark this
            // collection changed.
            entry.Parent = this;
            _aEntries.Add(entry);
            MarkChanged();
        }

        /// <summary>
        /// Removes an Dns entry from the collection
        /// </summary>
        public void Remove(DnsEntry entry)
        {
            // Marks the collection changed even when the entry was not in the list.
            _aEntries.Remove(entry);
            MarkChanged();
        }

        /// <summary>
        /// Sort the collection by the Name property.
        /// </summary>
        internal void Sort()
        {
            // Sorting does not mark the collection changed.
            _aEntries.Sort(new SortComparer());
        }
        #endregion

        #region IConfigHandler Members
        /// <summary>
        /// The name of this handler
        /// </summary>
        public string Name
        {
            get { return "Dns"; }
        }

        /// <summary>
        /// States whether the configuration has been changed.
        /// </summary>
        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Method to mark a configuration setting as changed.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }

        /// <summary>
        /// Saves the configuration settings to an XmlTextWriter.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // Each entry becomes its own empty Entry element; the collection writes no wrapping
            // element itself.
            foreach (DnsEntry entry in _aEntries)
            {
                writer.WriteStartElement("Entry");

                writer.WriteAttributeString("name", entry.Name);
                writer.WriteAttributeString("redirect", entry.Redirect);

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Loads the configuration settings from an XmlTextReader.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // A self-closing element has no children and no end tag, so reading on would consume
            // nodes that belong to the parent.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // NOTE: we have a separate element for each name;redirect rather than 1 big list or a list of inline lists; it's much less human readable if defined this way
                        if (reader.Name == "Entry")
                        {
                            // Missing attributes come back as null and are stored as null in the
                            // entry.
                            string sName = reader.GetAttribute("name");
                            string sRedirect = reader.GetAttribute("redirect");
                            // Add marks the collection changed, so loading entries leaves Changed
                            // true until ResetChanged is called.
                            Add(new DnsEntry(sName, sRedirect));
                        }
                        else
                        {
                            reader.SkipUnknownElement("DnsEntries");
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
        /// Marks the configuration settings as unchanged.  (saved in config xml)
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion

        #region Subclass: SortComparer
        private class SortComparer : IComparer<DnsEntry>
        {
            public int Compare(DnsEntry x, DnsEntry y)
            {
                // Case-insensitive ordinal order, so "a.com" and "A.com" compare equal and keep no
                // defined relative order.
                return System.StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
        #endregion //Subclass: SortComparer
    }
}
