using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    /// <summary>
    /// A list of port-map strings saved as "PortMap" elements.
    /// </summary>
    public class PortMapCollection : StringCollection
    {
        /// <summary>
        /// Initializes a new instance of the PortMapCollection class.
        /// </summary>
        public PortMapCollection(Layer layer) : base(layer, "PortMap") { }

        /// <summary>
        /// Returns a copy of this collection
        /// </summary>
        public PortMapCollection CreateCopy(Layer layer)
        {
            PortMapCollection newColl = new PortMapCollection(layer);

            // copy the files
            foreach (string filename in this)
            {
                newColl.Add(filename);
            }

            return newColl;
        }
    }

    /// <summary>
    /// A list of object-map strings saved as "ObjectMap" elements.
    /// </summary>
    public class ObjectMapCollection : StringCollection
    {
        /// <summary>
        /// Initializes a new instance of the ObjectMapCollection class.
        /// </summary>
        public ObjectMapCollection(Layer layer) : base(layer, "ObjectMap") { }

        /// <summary>
        /// Returns a copy of this collection
        /// </summary>
        public ObjectMapCollection CreateCopy(Layer layer)
        {
            ObjectMapCollection newColl = new ObjectMapCollection(layer);

            // copy the files
            foreach (string filename in this)
            {
                newColl.Add(filename);
            }

            return newColl;
        }
    }

    /// <summary>
    /// An ordered list of strings, saved as one element per entry using the given tag name. Any
    /// change marks the owning layer's config as changed.
    /// </summary>
    public class StringCollection : ICollection<string>
    {
        
        private readonly Layer _layer; // the layer that owns the collection
        private readonly string _tag; // tag name

        private readonly List<string> _values = new List<string>(); // collection of names

        /// <summary>
        /// Initializes a new instance of the StringCollection class.
        /// </summary>
        public StringCollection(Layer layer, string tag)
        {
            _layer = layer;
            _tag = tag;
        }

        /// <summary>
        /// Saves the collection of names
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // walk each name
            foreach (string name in _values)
            {
                // add the name element
                writer.WriteStartElement(_tag);

                // and the name of the object
                writer.WriteAttributeString("value", name);

                // close element
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Loads the new set of names from the existing file. At this time, the file
        /// format won't change much, isn't worth writing
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Loading replaces the contents without marking the config changed. It stops at the
            // first end element, and an element missing its value attribute adds null.
            _values.Clear();
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.Name == _tag)
                    {
                        _values.Add(reader.GetAttribute("value"));
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        void _MarkChanged()
        {
            _layer?.Config.MarkChanged();
        }

        #region IEnumerable

        //==================================
        // IEnumerable Interface

        /// <summary>
        /// Returns an enumerator used to traverse across the entries
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }

        #endregion

        #region ICollection<string>

        //==================================
        // ICollection Interface

        /// <summary>
        /// Adds an object
        /// </summary>
        public void Add(string item)
        {
            _values.Add(item);
            _MarkChanged();
        }

        /// <summary>
        /// Clears all items
        /// </summary>
        public void Clear()
        {
            // Clearing an empty collection does not mark the config changed.
            if (_values.Count != 0)
            {
                _values.Clear();
                _MarkChanged();
            }
        }

        /// <summary>
        /// Returns true if the collection contains a filename
        /// </summary>
        /// <param name="item">filename to find</param>
        public bool Contains(string item)
        {
            return _values.Contains(item);
        }

        /// <summary>
        /// Copies the collection to an array
        /// </summary>
        public void CopyTo(string[] array, int arrayIndex)
        {
            _values.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes an object
        /// </summary>
        public bool Remove(string item)
        {
            bool fRemoved = _values.Remove(item);
            if (fRemoved)
            {
                _MarkChanged();
            }
            return fRemoved;
        }

        /// <summary>
        /// Returns the number objects in this collection
        /// </summary>
        public int Count => _values.Count;

        public bool IsReadOnly => false;

        #endregion
    }
}
