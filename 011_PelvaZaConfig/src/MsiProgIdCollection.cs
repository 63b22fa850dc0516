/*
 * Keeps a list of ProgIds for a Configuration, wrapping a private List and marking the
 * configuration changed on Add, Remove and a non-empty Clear. It finds ProgIds by name,
 * deep-copies them for another Configuration, and drops those without verbs. It also sorts them
 * together with their verbs, and reads or writes them as a sequence of ProgId elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public sealed class MsiProgIdCollection : IEnumerable<MsiProgId>
    {
        // Private members
        readonly List<MsiProgId> _listProgIds = new List<MsiProgId>();
        Configuration _config;
        public Configuration Config
        {
            get
            {
                return _config;
            }
        }

        public MsiProgIdCollection(Configuration config)
        {
            _config = config;
        }

        public void Add(MsiProgId item)
        {
            // Marks a change on every add, including each ProgId added while loading.
            _config.MarkChanged();
            _listProgIds.Add(item);
        }

        public void Clear()
        {
            if (_listProgIds.Count > 0)
            {
                _listProgIds.Clear();
                _config.MarkChanged();
            }
        }

        public bool Contains(MsiProgId item)
        {
            return _listProgIds.Contains(item);
        }

        public int Count
        {
            get
            {
                return _listProgIds.Count;
            }
        }

        public bool Remove(MsiProgId item)
        {
            // The change is marked before the removal, so it is marked even when the item was not
            // in the list and false is returned.
            _config.MarkChanged();
            return _listProgIds.Remove(item);
        }

        public MsiProgId GetFromProgId(string sProgId)
        {
            foreach (MsiProgId progId in this)
            {
                // The two-argument string.Compare is case-sensitive, so "a.b" does not find "A.B",
                // unlike the case-insensitive sort below.
                if (string.Compare(progId.ProgIdName, sProgId) == 0)
                {
                    return progId;
                }
            }
            return null;
        }

        public MsiProgIdCollection CreateCopy(Configuration config)
        {
            MsiProgIdCollection copy = new MsiProgIdCollection(config);
            foreach (MsiProgId tempProgId in this)
            {
                // Builds each copy field by field rather than through MsiProgId.Copy. Verbs are
                // copied with the new ProgId as their parent, and the icon is copied only when
                // present.
                MsiProgId progId = new MsiProgId(config);
                progId.Description = tempProgId.Description;
                foreach (MsiVerb verb in tempProgId.Verbs)
                {
                    progId.Verbs.Add(verb.Copy(config, progId));
                }
                progId.ProgIdName = tempProgId.ProgIdName;
                if ((object)tempProgId.ResourceIcon != null)
                {
                    progId.ResourceIcon = tempProgId.ResourceIcon.Copy();
                }
                copy.Add(progId);
            }
            return copy;
        }

        public void ClearEmptyProgIds()
        {
            // Removals are collected first, because removing from the list while foreach walks it
            // would make List's enumerator throw.
            List<MsiProgId> progIDsToClear = new List<MsiProgId>();
            foreach (MsiProgId progId in this)
            {
                if (progId.Verbs.Count == 0)
                {
                    progIDsToClear.Add(progId);
                }
            }
            foreach (MsiProgId progIdToClear in progIDsToClear)
            {
                Remove(progIdToClear);
            }
        }

        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Any child element becomes an MsiProgId, whatever its name.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        MsiProgId progId = new MsiProgId(_config);
                        progId.Load(reader);
                        Add(progId);
                    }
                    else
                    {
                        if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            return;
                        }
                    }
                }
            }
        }

        public void Save(XmlTextWriter writer)
        {
            // Writes no wrapping element, so the caller must open and close the parent element
            // around this call.
            foreach (MsiProgId progId in this)
            {
                progId.Save(writer);
            }
        }

        class SortComparer : IComparer<MsiProgId>
        {
            public int Compare(MsiProgId x, MsiProgId y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.ProgIdName, y.ProgIdName);
            }
        }

        internal void Sort()
        {
            // Orders ProgIds by name, ordinal and case-insensitive, then sorts each one's verbs
            // the same way by verb name.
            _listProgIds.Sort(new SortComparer());
            foreach (MsiProgId progId in this)
            {
                progId.Sort();
            }
        }

        #region IEnumerable<MsiProgId> Members

        public IEnumerator<MsiProgId> GetEnumerator()
        {
            return _listProgIds.GetEnumerator();
        }

        #endregion IEnumerable<MsiProgId> Members
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _listProgIds.GetEnumerator();
        }

        #endregion IEnumerable Members
    }
}
