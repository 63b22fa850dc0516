/*
 * Describes a file extension registration within a Layer: the extension name, its ProgId and a
 * MIME type. Values move to and from an Extension XML element through Load and Save. Setters
 * report edits to the layer's configuration, and Delete detaches the entry from the layer's
 * Extensions list. CompareTo orders entries field by field.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace PelvaZa.Config
{
    public partial class Extension : IComparable<Extension>
    {
        public const string XmlName = "Extension";

        private const string c_sNameAttribute = "name";
        private const string c_sProgIdAttribute = "progId";
        private const string c_sMimeTypeAttribute = "mimeType";

        private readonly Layer _layer;

        private string _sName;
        private string _sProgId;
        private string _sMimeType;
    }

    public partial class Extension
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
                if (value != _sName)
                {
                    _layer.Config.MarkChanged();
                    _sName = value;
                }
            }
        }

        /// <summary>
        /// Returns the name without its leading dot. ".txt" gives "txt", while "txt" or a null name
        /// gives null.
        /// </summary>
        public string TrimExtension
        {
            get
            {
                if (_sName == null)
                    return null;
                if (_sName.StartsWith("."))
                    return _sName.Substring(1);
                return null;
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

        public string MimeType
        {
            get { return _sMimeType; }
            set
            {
                if (value != _sMimeType)
                {
                    _layer.Config.MarkChanged();
                    _sMimeType = value;
                }
            }
        }

        public Extension(Layer layer)
        {
            _layer = layer;
        }

        public void Delete()
        {
            // Detaches this entry from the Extensions list of its own layer. A copy held by
            // another layer is not touched.
            _layer.Extensions.Remove(this);
        }

        /// <summary>
        /// Setters are used on the fresh instance, so each non-null value flags the target layer's
        /// configuration as changed.
        /// </summary>
        public Extension CreateCopy(Layer layer)
        {
            Extension newExtension = new Extension(layer);
            newExtension.Name = _sName;
            newExtension.ProgId = _sProgId;
            newExtension.MimeType = _sMimeType;
            return newExtension;
        }

        public void Load(XmlTextReader reader)
        {
            _sName = reader.GetAttribute(c_sNameAttribute);
            _sProgId = reader.GetAttribute(c_sProgIdAttribute);
            _sMimeType = reader.GetAttribute(c_sMimeTypeAttribute);
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString(c_sNameAttribute, _sName);
            writer.WriteAttributeString(c_sProgIdAttribute, _sProgId);
            writer.WriteAttributeString(c_sMimeTypeAttribute, _sMimeType);
            writer.WriteEndElement();
        }

        public int CompareTo(Extension other)
        {
            // A null other makes this instance sort ahead of it.
            if (other == null)
                return -1;

            // Name and ProgId compare case-insensitively, and the first non-zero result decides.
            // ".TXT" and ".txt" tie here and fall through to the ProgId check.
            int temp = string.Compare(_sName, other.Name, true);
            if (temp != 0)
                return temp;

            temp = string.Compare(_sProgId, other.ProgId, true);
            if (temp != 0)
                return temp;

            // The MIME type is the last tie-breaker. Unlike the two checks before it, it compares
            // case-sensitively.
            return string.Compare(_sMimeType, other.MimeType);
        }
    }
}
