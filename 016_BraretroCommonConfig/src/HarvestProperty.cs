/*
 * Holds a read-only name, value and recursive flag for a harvest property; Load fills them and
 * Save writes them back as a Property element.
 */
using System;
using System.Xml;

namespace Braretro.Common.Config
{
    public class HarvestProperty
    {
        internal const string NodeName = "Property";

        #region Data Members
        private String _sName;
        private String _sValue;
        private Boolean _fRecursive;
        #endregion

        #region Properties
        public String Name { get { return _sName; } }
        public String Value { get { return _sValue; } }
        public Boolean Recursive { get { return _fRecursive; } }
        #endregion

        internal void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            writer.WriteAttributeString("name", _sName);
            writer.WriteAttributeString("value", _sValue);
            if (_fRecursive)
            {
                writer.WriteAttributeString("recursive", XmlConvert.ToString(_fRecursive));
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// The reader must be on a Property element, or an ArgumentException is thrown. Only
        /// attributes are read, and the reader is not moved.
        /// </summary>
        internal void Load(XmlTextReader reader)
        {
            if (reader.Name != NodeName)
            {
                throw new ArgumentException("Can only load Property from XML.", "reader");
            }

            _sName = reader.GetAttribute("name");
            _sValue = reader.GetAttribute("value");

            // The recursive attribute is written only when true, so an absent attribute leaves the
            // field at its default of false.
            string sRecursive = reader.GetAttribute("recursive");
            if (!string.IsNullOrEmpty(sRecursive))
            {
                _fRecursive = XmlConvert.ToBoolean(sRecursive);
            }
        }
    }
}
