/*
 * Keeps an ordered list of Dependency records for the Dependencies section of the configuration
 * and converts it to and from XML. Add and Clear set the changed flag. Load replaces the list from
 * the Dependency child elements and leaves the flag cleared, so a freshly loaded section reports
 * no change until it is edited. Save writes one element per record with identifier, hash and
 * baked-in attributes, and Load reads the same three attributes back through Dependency.Create.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Braretro.Common.Config
{
    public class Dependencies : IConfigHandler, IEnumerable<Dependency>
    {
        /// <summary>
        /// Name returns this value as the section name. Each record is saved under the element name
        /// below, and Load matches nodes by that name.
        /// </summary>
        private const string XmlNodeGroup = "Dependencies";
        private const string XmlNodeElement = "Dependency";

        private const string XmlIdentifier = "Identifier";
        private const string XmlHash = "Hash";
        private const string XmlBakedIn = "BakedIn";

        #region IConfigHandler Members

        public string Name
        {
            get { return XmlNodeGroup; }
        }

        /// <summary>
        /// Set by Add and Clear. Cleared by ResetChanged and at the start of Load.
        /// </summary>
        private bool _changed;
        public bool Changed
        {
            get { return _changed; }
        }

        public void ResetChanged()
        {
            _changed = false;
        }

        private readonly List<Dependency> _values = new List<Dependency>();

        public void Add(Dependency dependency)
        {
            _values.Add(dependency);
            _changed = true;
        }

        public int Count { get { return _values.Count; } }

        /// <summary>
        /// Determines if the virtual environment has any non-baked-in dependencies.
        /// </summary>
        public bool HasExternal
        {
            get
            {
                // Returns true at the first record that is not baked in. An empty list gives
                // false.
                foreach (var dependency in _values)
                    if (!dependency.BakedIn)
                        return true;
                return false;
            }
        }

        public void Clear()
        {
            _values.Clear();
            _changed = true;
        }

        public void Save(XmlTextWriter writer)
        {
            foreach (Dependency dependency in _values)
            {
                writer.WriteStartElement(XmlNodeElement);
                writer.WriteAttributeString(XmlIdentifier, dependency.Identifier);
                writer.WriteAttributeString(XmlHash, dependency.HashHex);
                // The invariant culture writes "True" or "False", and Boolean.Parse in _IsBakedIn
                // reads either back.
                writer.WriteAttributeString(XmlBakedIn, dependency.BakedIn.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // The flag is cleared and the list is filled directly rather than through Add, so
            // loading does not count as a change.
            ResetChanged();
            _values.Clear();

            // A self-closing section element has no children, so the list stays empty.
            if (reader.IsEmptyElement)
            {
                return;
            }

            while (reader.Read())
            {
                // Nodes are matched by name alone, and each match adds one record built from its
                // three attributes.
                if (reader.Name == XmlNodeElement)
                {
                    string identifier = reader.GetAttribute(XmlIdentifier);
                    string hash = reader.GetAttribute(XmlHash);
                    var bakedIn = _IsBakedIn(reader);

                    _values.Add(Dependency.Create(identifier, hash, bakedIn));
                }

                // Reading stops at the first end tag it meets, which is taken as the section's
                // closing tag.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        static bool _IsBakedIn(XmlReader reader)
        {
            // A missing attribute means not baked in. Text other than true or false (any case)
            // makes Boolean.Parse throw a FormatException.
            string isBakedIn = reader.GetAttribute(XmlBakedIn);
            if (isBakedIn == null)
                return false;
            return Boolean.Parse(isBakedIn);
        }
        #endregion

        public IEnumerator<Dependency> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
