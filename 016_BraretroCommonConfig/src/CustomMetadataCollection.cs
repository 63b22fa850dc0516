/*
 * Keeps an ordered list of property/value pairs for custom metadata and reads and writes them as
 * child elements of a configuration section, reporting edits through a changed flag. Add, Clear
 * and a successful Remove set the flag, and ResetChanged clears it. Name gives the section name
 * "CustomMetadata" through IConfigHandler. Save writes one self-closing CustomMetadataItem element
 * per entry into an element the caller has already opened. Load reads them back with the reader
 * positioned on that section's start element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Container for Custom Metadata values that are stored in virtual layers
    /// </summary>
    public class CustomMetadataCollection : ICollection<CustomMetadataItem>, IConfigHandler
    {
        private List<CustomMetadataItem> _lCustomMetadata;
        /// <summary>
        /// Dirty marker read through Changed; in this class only ResetChanged sets it back to
        /// false.
        /// </summary>
        private bool _fChanged;

        public CustomMetadataCollection()
        {
            _lCustomMetadata = new List<CustomMetadataItem>();
        }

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

        public void Save(XmlTextWriter writer)
        {
            foreach (CustomMetadataItem cmi in _lCustomMetadata)
            {
                writer.WriteStartElement("CustomMetadataItem");
                writer.WriteAttributeString("property", cmi.Property);
                writer.WriteAttributeString("value", cmi.Value);
                writer.WriteEndElement();
            }
        }

        public void Load(XmlTextReader reader)
        {
            // Clear also sets the changed flag, so a freshly loaded collection reports Changed
            // until ResetChanged is called.
            Clear();

            if (!reader.IsEmptyElement)
            {
                // Reads forward until the first end tag. Save writes each item self-closing, so
                // that end tag is the section's own.
                while (reader.Read())
                {
                    if (reader.Name == "CustomMetadataItem")
                    {
                        // GetAttribute returns null for a missing attribute, and the null is
                        // stored as the item's property or value.
                        CustomMetadataItem item = new CustomMetadataItem(reader.GetAttribute("property"), reader.GetAttribute("value"));
                        _lCustomMetadata.Add(item);
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "CustomMetadata"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion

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
            // Only a removal that actually happens marks the collection changed. List.Remove
            // matches by Equals, and CustomMetadataItem defines no override, so matching is by
            // reference.
            bool fRemoved = _lCustomMetadata.Remove(item);
            if (fRemoved)
            {
                _fChanged = true;
            }
            return fRemoved;
        }
        #endregion
    }
}
