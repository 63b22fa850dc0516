/*
 * Holds the DNS entries of the configuration, each a name and a redirect, and maps them to Entry
 * elements under a section named "Dns". Every change through Add, Remove or Clear sets the changed
 * flag. Load adds entries through Add, so after a load Changed is true until ResetChanged is
 * called. Add also sets the entry's Parent to this collection, which links entries created by Load
 * as well.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
    public class DnsEntries : IConfigHandler, IEnumerable<DnsEntry>
    {
        private List<DnsEntry> _aEntries;
        private bool _fChanged;

        public DnsEntries()
        {
            _aEntries = new List<DnsEntry>();
        }

        public DnsEntry this[int index]
        {
            get
            { return _aEntries[index]; }
        }

        public IEnumerator<DnsEntry> GetEnumerator()
        {
            return _aEntries.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public int Count
        {
            get { return _aEntries.Count; }
        }

        public void Clear()
        {
            _aEntries.Clear();
            this.MarkChanged();
        }

        public void Add(DnsEntry entry)
        {
            // The Parent link is set before the entry is stored, so an entry already in the list
            // always points back here.
            entry.Parent = this;
            _aEntries.Add(entry);
            this.MarkChanged();
        }

        public void Remove(DnsEntry entry)
        {
            _aEntries.Remove(entry);
            this.MarkChanged();
        }

        #region IConfigHandler Members

        /// <summary>
        /// Orders entries by Name using an ordinal, case-insensitive comparison. For example,
        /// "a.com" and "A.com" compare equal, and "a.com" sorts before "b.com".
        /// </summary>
        private class SortComparer : IComparer<DnsEntry>
        {
            public int Compare(DnsEntry x, DnsEntry y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }

        internal void Sort()
        {
            // Sorting reorders the list without calling MarkChanged.
            _aEntries.Sort(new SortComparer());
        }

        public string Name
        {
            get { return "Dns"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Public, so code outside the collection can flag the section as changed too.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }

        public void Save(XmlTextWriter writer)
        {
            foreach (DnsEntry entry in _aEntries)
            {
                // Each entry becomes one Entry element with name and redirect attributes, which
                // Load reads back under the same names.
                writer.WriteStartElement("Entry");
                {
                    writer.WriteAttributeString("name", entry.Name);
                    writer.WriteAttributeString("redirect", entry.Redirect);
                }
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // A self-closing Dns element has no entries to read.
            if (reader.IsEmptyElement)
            {
                return;
            }

            while (reader.Read())
            {
                // Only element nodes are examined. Text, whitespace and comments between entries
                // are passed over.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Entry":
                            {
                                string entryName = reader.GetAttribute("name");
                                string redirect = reader.GetAttribute("redirect");
                                this.Add(new DnsEntry(entryName, redirect));
                                break;
                            }
                        default:
                            {
                                // Any child element other than Entry makes the whole section
                                // invalid.
                                throw new InvalidConfigException();
                            }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // The first end tag ends the section.
                    break;
                }
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }
}
