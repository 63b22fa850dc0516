/*
 * Keeps an ordered list of strings and maps each one to an element named by the tag given at
 * construction, with the string in a value attribute. Add, and Clear or Remove when they actually
 * change the list, tell the owning Configuration through MarkChanged. Load replaces the list
 * without marking anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Xml;
using Braretro.Common.Config.Extensions;

namespace Braretro.Common.Config
{
    public class StringCollection : ICollection<string>
    {
        private readonly Configuration _config;
        /// <summary>
        /// The element name for every item, both written by Save and matched by Load. Subclasses
        /// fix it, for example "PortMap".
        /// </summary>
        private readonly string _tag;

        public StringCollection(Configuration config, string tag)
        {
            _config = config;
            _tag = tag;
        }

        readonly private List<string> _values = new List<string>();

        public void Save(XmlTextWriter writer)
        {
            foreach (var value in _values)
            {
                // Each string becomes one self-contained element, so Load finds one matching node
                // per item.
                writer.WriteStartElement(_tag);
                writer.WriteAttributeString("value", value);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // Load replaces the earlier contents rather than adding to them. A self-closing
            // section element leaves the list empty.
            _values.Clear();
            if (reader.IsEmptyElement)
            {
                return;
            }

            while (reader.Read())
            {
                // Nodes are matched by name alone. An element without a value attribute adds null.
                if (reader.Name == _tag)
                {
                    _values.Add(reader.GetAttribute("value"));
                }

                // The first end tag ends the section.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        private void _MarkChanged()
        {
            // With no Configuration given, edits are not tracked anywhere.
            if (_config != null)
                _config.MarkChanged();
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Add(string item)
        {
            _values.Add(item);
            _MarkChanged();
        }

        public void Clear()
        {
            // Clearing an empty list is not counted as a change.
            if (_values.Count != 0)
            {
                _values.Clear();
                _MarkChanged();
            }
        }

        public bool Contains(string item)
        {
            return _values.Contains(item);
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            _values.CopyTo(array, arrayIndex);
        }

        public bool Remove(string item)
        {
            bool fRet = _values.Remove(item);
            // The change is reported only when an item was actually removed. List.Remove drops
            // only the first equal string when there are duplicates.
            if( fRet )
                _MarkChanged();
            return fRet;
        }

        public int Count
        {
            get { return _values.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
    }
}
