/*
 * Keeps an ordered, in-memory list of property/value pairs and acts as a config handler named
 * "CustomMetadata" for them. Save writes one CustomMetadataItem element per entry inside whatever
 * element the caller has opened, and Load reads those elements back from the caller's container
 * element. Because Load begins with Clear, Changed reads true after any Load until ResetChanged is
 * called.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PelvaZa.Config
{
    /// <summary>
    /// Holds free-form property/value pairs saved as CustomMetadataItem elements. Add, Clear and a
    /// successful Remove set the changed flag, but Load's own additions do not.
    /// </summary>
    public class CustomMetadataCollection : IEnumerable<CustomMetadataItem>, IEnumerable, ICollection<CustomMetadataItem>, IConfigHandler
    {
        public CustomMetadataCollection()
        {
            _lCustomMetadata = new List<CustomMetadataItem>();
        }

        /// <summary>
        /// Accepts duplicates and null without checks; entries keep insertion order, which is the
        /// order Save writes them in.
        /// </summary>
        public void Add(CustomMetadataItem item)
        {
            _lCustomMetadata.Add(item);
            _fChanged = true;
        }

        public void Clear()
        {
            _lCustomMetadata.Clear();
            _fChanged = true;
        }

        /// <summary>
        /// Writes only child elements, so the caller must have started the enclosing element and
        /// closes it afterwards; an empty collection writes nothing.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            foreach (CustomMetadataItem miItem in _lCustomMetadata)
            {
                writer.WriteStartElement("CustomMetadataItem");
                writer.WriteAttributeString("property", miItem.Property);
                writer.WriteAttributeString("value", miItem.Value);
                writer.WriteEndElement();
            }
        }

        public static int XmlReadVersion
        {
            get { return 1; }  // ability to read from updater manifest config snapshots started in version 1
        }

        /// <summary>
        /// Expects the reader on the container element. Its depth is recorded first so the loop
        /// stops on that element's own end tag and accepts only direct children; a
        /// CustomMetadataItem nested deeper, or any other element, is passed over. A missing
        /// property or value attribute becomes null in the new item.
        /// </summary>
        public void Load(System.Xml.XmlTextReader reader)
        {
            this.Clear();

            int iDepth = reader.Depth;

            if (reader.IsEmptyElement)
                return;

            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Depth == iDepth)
                    break;

                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Depth == iDepth + 1 && reader.Name == "CustomMetadataItem")
                {
                    CustomMetadataItem miItem = new CustomMetadataItem(reader.GetAttribute("property"), reader.GetAttribute("value"));
                    _lCustomMetadata.Add(miItem);
                }
            }
        }

        public string Name
        {
            get
            {
                return "CustomMetadata";
            }
        }

        public bool Changed
        {
            get
            {
                return _fChanged;
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }

        #region IEnumerable<CustomMetadataItem> Members

        public IEnumerator<CustomMetadataItem> GetEnumerator()
        {
            return _lCustomMetadata.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lCustomMetadata.GetEnumerator();
        }

        #endregion

        #region ICollection<CustomMetadataItem> Members

        /// <summary>
        /// Matches by reference, since CustomMetadataItem does not override Equals, so a different
        /// item with the same property and value is not found.
        /// </summary>
        public bool Contains(CustomMetadataItem item)
        {
            return _lCustomMetadata.Contains(item);
        }

        public void CopyTo(CustomMetadataItem[] array, int arrayIndex)
        {
            _lCustomMetadata.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _lCustomMetadata.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(CustomMetadataItem item)
        {
            bool fRemoved = _lCustomMetadata.Remove(item);
            if (fRemoved)
            {
                _fChanged = true;
            }
            return fRemoved;
        }

        #endregion

        #region Private members

        private List<CustomMetadataItem> _lCustomMetadata;
        private bool _fChanged;

        #endregion        
    }
}
