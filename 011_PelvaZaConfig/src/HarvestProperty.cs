/*
 * Holds one name/value harvest property with an optional recursive flag, read-only to callers and
 * filled only by Load. Save writes a self-contained Property element and includes recursive only
 * when true; Load reads the same attributes, so an absent recursive attribute leaves the flag
 * false on a new instance.
 */
using System;
using System.Xml;

namespace PelvaZa.Config
{
    public class HarvestProperty
    {
        #region Constants
        internal const string NodeName = "Property";
        #endregion

        public string Name { get { return _sName; } }

        public string Value { get { return _sValue; } }

        public bool Recursive { get { return _fRecursive; } }

        internal void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            writer.WriteAttributeString("name", _sName);
            writer.WriteAttributeString("value", _sValue);
            if (_fRecursive)
                writer.WriteAttributeString("recursive", XmlConvert.ToString(_fRecursive));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Requires the reader on a Property element and does not advance it.
        /// </summary>
        internal void Load(XmlTextReader reader)
        {
            if (reader.Name != NodeName)
                throw new ArgumentException("Can only load Property from XML.", "reader");

            _sName = reader.GetAttribute("name");
            _sValue = reader.GetAttribute("value");

            string sRecursive = reader.GetAttribute("recursive");
            if (!string.IsNullOrEmpty(sRecursive))
                _fRecursive = XmlConvert.ToBoolean(sRecursive);
        }

        #region Private Data

        private string _sName;
        private string _sValue;
        private bool _fRecursive;

        #endregion
    }
}
