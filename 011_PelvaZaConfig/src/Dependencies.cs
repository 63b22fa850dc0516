/*
 * Keeps an ordered list of Dependency records and moves them to and from XML, one "Dependency"
 * element per entry, with Identifier, Hash (lowercase hex) and BakedIn attributes. Add and Clear
 * set a changed flag, and ResetChanged and Load clear it, so a freshly loaded list reports no
 * change. Save writes only the child elements; Load expects the reader to sit on the enclosing
 * group element and reads up to that element's end tag.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace PelvaZa.Config
{
    public class Dependencies : IConfigHandler, IEnumerable<Dependency>
    {
        private const string XmlNodeGroup = "Dependencies";
        private const string XmlNodeElement = "Dependency";

        private const string XmlIdentifier = "Identifier";
        private const string XmlHash = "Hash";
        private const string XmlBakedIn = "BakedIn";

        private readonly List<Dependency> _values = new List<Dependency>();

        private bool _changed = false;

        public string Name
        {
            get { return XmlNodeGroup; }
        }

        public bool Changed
        {
            get { return _changed; }
        }

        public void ResetChanged()
        {
            _changed = false;
        }

        public void Add(Dependency dependency)
        {
            _values.Add(dependency);
            _changed = true;
        }

        public int Count => _values.Count;

        /// <summary>
        /// True as soon as one entry has BakedIn false; an empty list gives false.
        /// </summary>
        public bool HasExternal
        {
            get
            {
                foreach (Dependency d in _values)
                {
                    if (!d.BakedIn)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Marks the list changed even when it was already empty.
        /// </summary>
        public void Clear() 
        {
            this._values.Clear();
            _changed = true;
        }

        public void Save(XmlTextWriter writer) 
        {
            foreach (Dependency d in _values)
            {
                writer.WriteStartElement(XmlNodeElement);
                {
                    writer.WriteAttributeString(XmlIdentifier, d.Identifier);
                    writer.WriteAttributeString(XmlHash, d.HashHex);
                    // bool.ToString writes "True" or "False", which bool.Parse in _IsBakedIn reads
                    // back.
                    writer.WriteAttributeString(XmlBakedIn, d.BakedIn.ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // Loading replaces the contents but does not count as a change.
            this.ResetChanged();
            this._values.Clear();
            // An empty group element has no children and no end tag to read toward, so the loop is
            // skipped.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.Name == XmlNodeElement)
                    {
                        string identifier = reader.GetAttribute(XmlIdentifier);
                        string hash = reader.GetAttribute(XmlHash);
                        bool bakedIn = _IsBakedIn(reader);
                        this._values.Add(Dependency.Create(identifier, hash, bakedIn));
                    }

                    // Each Dependency element has no content, so XmlTextWriter closes it as an
                    // empty element; the first end tag met is therefore the group's own, and
                    // reading stops there.
                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A missing BakedIn attribute means false; any text other than true or false, in any
        /// letter case, makes bool.Parse throw FormatException.
        /// </summary>
        private static bool _IsBakedIn(XmlTextReader reader)
        {          
            string v =reader.GetAttribute(XmlBakedIn);
            if (v == null)
            {
                return false;
            }
            else
            {
                return bool.Parse(v);
            }
        }

        public IEnumerator<Dependency> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
