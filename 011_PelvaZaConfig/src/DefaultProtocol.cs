/*
 * Holds one protocol entry of a default program, a name and a ProgId bound to a Layer, and reads
 * and writes it as an XML element named Protocol. Setters notify the layer's configuration of real
 * changes, while Load assigns fields directly without notification. CreateCopy rebuilds the entry
 * for another layer.
 */
using System.Xml;

namespace PelvaZa.Config
{
    public partial class DefaultProtocol
    {
        public const string XmlName = "Protocol";

        private const string c_sNameAttribute = "name";
        private const string c_sProgIdAttribute = "progId";

        private readonly Layer _layer;
        private string _sName = null;
        private string _sProgId = null;
    }

    public partial class DefaultProtocol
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
                // MarkChanged is called only for a differing value and before the field is
                // updated, so repeated identical assignments cause no change flag.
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

        public DefaultProtocol(Layer layer)
        {
            _layer = layer;
        }

        /// <summary>
        /// Uses the new instance's setters, so copying non-null values marks the target layer's
        /// configuration as changed.
        /// </summary>
        public DefaultProtocol CreateCopy(Layer layer)
        {
            DefaultProtocol protocol = new DefaultProtocol(layer);
            protocol.Name = _sName;
            protocol.ProgId = _sProgId;
            return protocol;
        }

        public void Load(XmlTextReader reader)
        {
            _sName = reader.GetAttribute(c_sNameAttribute);
            _sProgId = reader.GetAttribute(c_sProgIdAttribute);
        }

        /// <summary>
        /// Writes a self-contained Protocol element with name and progId attributes and no
        /// children, which is the shape Load reads back.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString(c_sNameAttribute, _sName);
            writer.WriteAttributeString(c_sProgIdAttribute, _sProgId);
            writer.WriteEndElement();
        }
    }
}
