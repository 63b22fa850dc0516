/*
 * A registry key node in a layer's virtual registry. Its children are either subkeys
 * (VirtualKeyNode) or values (VirtualValueNode), chosen by OnCreateChild. Keys are looked up or
 * created through GetKey and GetValue, string values are read through GetStringValue, and a key is
 * written to and rebuilt from Key XML elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public class VirtualKeyNode : VirtualContainerNode
    {
        #region Data
        public const string NodeName = "Key";
        private readonly VirtualRegistry _reg = null;

        public VirtualRegistry Registry => _reg;

        #endregion Data
    #region Construction
    /// <summary>
    /// A child key takes its layer and registry from the parent key. Read uses this constructor,
    /// and so does OnCreateChild.
    /// </summary>
    private VirtualKeyNode(VirtualKeyNode parent, string name, VirtualNodeIsolation? isolation = null, bool? readOnly = null, bool? hide = null,
            DateTime? created = null, DateTime? modified = null, bool? noSync = null,
            string pattern = null)
            : base(parent.Layer, parent, name, isolation, readOnly, hide, created, modified, noSync, pattern)
        {
            _reg = parent.Registry;
        }

        /// <summary>
        /// A top-level key: it has no parent key and belongs to the given registry.
        /// </summary>
        protected VirtualKeyNode(Layer layer, VirtualRegistry reg, string name, VirtualNodeIsolation isolation)
            : base(layer, null, name, isolation, false, false, null, null, false)
        {
            _reg = reg;
        }
        #endregion

        #region Methods

        public override void CopyNodeMembers(VirtualNode dst)
        {
            VirtualKeyNode keyCopy = dst as VirtualKeyNode;
            if (keyCopy == null)
            {
                throw new ArgumentException("mismatched type");
            }

            base.CopyNodeMembers(keyCopy);
        }

        #endregion

        /// <summary>
        /// wantItem true creates a value node, and false creates a subkey. Both take this key as
        /// parent and the given default isolation.
        /// </summary>
        protected override VirtualNode OnCreateChild(string name, bool wantItem, VirtualNodeIsolation? defaultIsolation)
        {
            if (wantItem)
            {
                return new VirtualValueNode(this, name, defaultIsolation);
            }
            else
            {
                return new VirtualKeyNode(this, name, defaultIsolation);
            }
        }

        public new VirtualKeyNode Parent
        {
            get { return base.Parent as VirtualKeyNode; }
            set { base.Parent = value; }
        }

        /// <summary>
        /// An existing value is returned as found. Only with createIf is a missing one made through
        /// OnCreateChild, and only a newly created value gets defaultNameTuple. Without createIf, a
        /// missing value gives null.
        /// </summary>
        public VirtualValueNode GetValue(string valueName, bool createIf = false, int[] defaultNameTuple = null)
        {
            VirtualValueNode val = (VirtualValueNode)Items.Get(valueName);
            if (val == null && createIf)
            {
                val = (VirtualValueNode)OnCreateChild(valueName, true, null);
                val.NamePathInformationTuples = defaultNameTuple;
            }
            return val;
        }

        public VirtualKeyNode GetKey(string relpath, bool createIf = false,
            VirtualNodeIsolation? isolation = null)
        {
            return (VirtualKeyNode)(GetContainer(relpath, createIf, isolation));
        }

        /// <summary>
        /// This reads the value whose name is String.Empty through GetStringValue, so an absent
        /// value yields null.
        /// </summary>
        public string GetDefaultValue()
        {
            return GetStringValue(String.Empty);
        }

        /// <summary>
        /// This returns null when no item has this name. Otherwise it returns the value node's
        /// AnyStringValue.
        /// </summary>
        public string GetStringValue(string name)
        {
            if (!Items.Contains(name))
            {
                return null;
            }

            VirtualValueNode val = Items[name] as VirtualValueNode;
            return val.AnyStringValue;
        }

        #region Save
        internal override void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            SaveAttribs(writer);

            // base.Save writes the child keys and values between this element's start and end
            // tags.
            base.Save(writer);

            writer.WriteEndElement();
        }

        internal static Dictionary<string, object> ReadAttribs(XmlTextReader reader)
        {
            return VirtualContainerNode.ReadAttribs(reader);
        }

        internal static VirtualKeyNode Read(VirtualContainerNode parent, XmlTextReader reader)
        {
            Dictionary<string, object> attribs = ReadAttribs(reader);

            VirtualKeyNode key = new VirtualKeyNode((VirtualKeyNode)parent, (string)attribs["name"],
                (VirtualNodeIsolation)attribs["isolation"], (bool)attribs["readOnly"], (bool)attribs["hide"],
                (DateTime?)attribs["created"], (DateTime?)attribs["modified"],
                (bool)attribs["noSync"], (string)attribs["pattern"]);

            //keep reading until we get to the end of our parent element (name)
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        key.ReadChild(reader);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }

            return key;
        }

        internal void ReadChild(XmlTextReader reader)
        {
            switch (reader.Name)
            {
                case NodeName:
                    // A nested key recursively reads its own children before returning.
                    Read(this, reader);
                    break;
                case "Value":
                    VirtualValueNode.Read(this, reader);
                    break;
            }
        }
        #endregion
    }
}
