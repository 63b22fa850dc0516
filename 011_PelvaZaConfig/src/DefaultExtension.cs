/*
 * Holds one extension entry of a default program, a name and a ProgId bound to a Layer, and moves
 * it to and from an XML element named Extension. Setters report edits to the layer's configuration
 * through MarkChanged, but Load writes the fields directly, so reading a file flags nothing as
 * changed. CreateCopy rebuilds the entry against another layer.
 */
using System.Xml;

namespace PelvaZa.Config
{
    public partial class DefaultExtension
    {
        public const string XmlName = "Extension";

        private const string c_sNameAttribute = "name";
        private const string c_sProgIdAttribute = "progId";

        private readonly Layer _layer;
        private string _sName = null;
        private string _sProgId = null;

    }

    public partial class DefaultExtension
    {
        public Layer Layer
        {
            get { return _layer; }
        }

        public string Name
        {
            get { return _sName; }
            set
            {
                // MarkChanged runs only when the new value differs, and it runs before the field
                // is written. Assigning the same name again leaves the configuration unflagged.
                if (value != _sName)
                {
                    _layer.Config.MarkChanged();
                    _sName = value;
                }
            }
        }

        public string ProgId
        {
            get { return _sProgId; }
            set
            {
                if (value != _sProgId)
                {
                    _layer.Config.MarkChanged();
                    _sProgId = value;
                }
            }
        }

        public DefaultExtension(Layer layer)
        {
            _layer = layer;
        }

        /// <summary>
        /// Goes through the setters of a fresh instance whose fields start null. The target layer's
        /// configuration is therefore marked changed for each non-null value copied.
        /// </summary>
        public DefaultExtension CreateCopy(Layer layer)
        {
            DefaultExtension extension = new DefaultExtension(layer);
            extension.Name = _sName;
            extension.ProgId = _sProgId;
            return extension;
        }

        public void Load(XmlTextReader reader)
        {
            _sName = reader.GetAttribute(c_sNameAttribute);
            _sProgId = reader.GetAttribute(c_sProgIdAttribute);
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString(c_sNameAttribute, _sName);
            writer.WriteAttributeString(c_sProgIdAttribute, _sProgId);
            writer.WriteEndElement();
        }
    }
}
