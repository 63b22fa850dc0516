/*
 * Models a default program entry made of a name, a description, a hidden flag, an optional
 * resource icon, and lists of extensions and protocols, all tied to one Layer. Load reads the
 * attributes, then walks the child elements and hands IconResource, Extension and Protocol to
 * their own loaders. Save writes the same shape back. Property setters report edits to the layer's
 * configuration, whereas Load fills fields directly. CreateCopy and CopyTo produce a deep copy
 * bound to a different layer.
 */
using System.Xml;
using PelvaZa.Config.Extensions;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
    public partial class DefaultProgram
    {
        public const string XmlName = "DefaultProgram";

        private const string c_sNameAttribute = "name";
        private const string c_sDescriptionAttribute = "description";
        private const string c_sHiddenAttribute = "hidden";

        private readonly Layer _layer;
        private string _sName;
        private string _sDescription;
        private bool _fHidden;
        private ResourceIcon _resourceIcon = null;
        /// <summary>
        /// Both lists are created once in the constructor against the owning layer and are never
        /// replaced; only their contents change.
        /// </summary>
        private readonly ConfigList<DefaultExtension> _listExtensions;
        private readonly ConfigList<DefaultProtocol> _listProtocols;
    }

    public partial class DefaultProgram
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

        public string Description
        {
            get { return _sDescription; }
            set
            {
                if (value != _sDescription)
                {
                    _layer.Config.MarkChanged();
                    _sDescription = value;
                }
            }
        }

        public bool Hidden
        {
            get { return _fHidden; }
            set
            {
                if (value != _fHidden)
                {
                    _layer.Config.MarkChanged();
                    _fHidden = value;
                }
            }
        }

        public ResourceIcon ResourceIcon
        {
            get { return _resourceIcon; }
            set
            {
                if (value != _resourceIcon)
                {
                    _layer.Config.MarkChanged();
                    _resourceIcon = value;
                }
            }
        }

        public ConfigList<DefaultExtension> Extensions
        {
            get { return _listExtensions; }
        }

        public ConfigList<DefaultProtocol> Protocols
        {
            get { return _listProtocols; }
        }

        public DefaultProgram(Layer layer)
        {
            _layer = layer;
            _listExtensions = new ConfigList<DefaultExtension>(_layer);
            _listProtocols = new ConfigList<DefaultProtocol>(_layer);
        }

        /// <summary>
        /// Virtual so that a derived type can create its own instance and still reuse CopyTo for
        /// the shared fields.
        /// </summary>
        public virtual DefaultProgram CreateCopy(Layer layer)
        {
            DefaultProgram program = new DefaultProgram(layer);
            CopyTo(program);
            return program;
        }

        /// <summary>
        /// Uses the target's setters, so the target layer's configuration is flagged for each value
        /// that differs from its fresh defaults. The icon is duplicated with Copy rather than
        /// shared. Every extension and protocol is recreated for the target's layer, so later edits
        /// to the copy do not reach the original.
        /// </summary>
        protected void CopyTo(DefaultProgram defaultProgram)
        {
            defaultProgram.Name = Name;
            defaultProgram.Description = Description;
            defaultProgram.Hidden = Hidden;

            if(ResourceIcon != null)
                defaultProgram.ResourceIcon = _resourceIcon.Copy();

            foreach(DefaultExtension extension in Extensions)
            {
                defaultProgram.Extensions.Add(extension.CreateCopy(defaultProgram.Layer));
            }

            foreach(DefaultProtocol protocol in Protocols)
            {
                defaultProgram.Protocols.Add(protocol.CreateCopy(defaultProgram.Layer));
            }
        }

        public void Load(XmlTextReader reader)
        {
            _sName = reader.GetAttribute(c_sNameAttribute);
            _sDescription = reader.GetAttribute(c_sDescriptionAttribute);
            // false is passed to ReadBoolAttribute as the fallback value for the hidden flag.
            _fHidden = reader.ReadBoolAttribute(c_sHiddenAttribute, false);

            // A self-closing element has no children. Calling Read from it would move on into the
            // parent's following content.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Child names that match none of the cases fall through the switch and are
                        // passed over. The loop stops at the first EndElement, which is this
                        // program's own closing tag when the children are empty elements.
                        switch (reader.Name)
                        {
                            case "IconResource":
                                _resourceIcon = ResourceIcon.Load(reader);
                                break;
                            case DefaultExtension.XmlName:
                                DefaultExtension extension = new DefaultExtension(_layer);
                                extension.Load(reader);
                                _listExtensions.Add(extension);
                                break;
                            case DefaultProtocol.XmlName:
                                DefaultProtocol protocol = new DefaultProtocol(_layer);
                                protocol.Load(reader);
                                _listProtocols.Add(protocol);
                                break;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString(c_sNameAttribute, _sName);
            writer.WriteAttributeString(c_sDescriptionAttribute, _sDescription);
            // XmlConvert writes the flag as lowercase true or false.
            writer.WriteAttributeString(c_sHiddenAttribute, XmlConvert.ToString(_fHidden));

            // The icon element is omitted when no icon is set, so a program loaded back from this
            // output keeps a null icon.
            if(_resourceIcon != null)
                ResourceIcon.Save(writer, _resourceIcon);

            foreach (DefaultExtension extension in _listExtensions)
            {
                extension.Save(writer);
            }

            foreach (DefaultProtocol protocol in _listProtocols)
            {
                protocol.Save(writer);
            }

            writer.WriteEndElement();
        }
    }
}
