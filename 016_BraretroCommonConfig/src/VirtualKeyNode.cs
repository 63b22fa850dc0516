/*
 * Registry key node: items are value nodes and containers are subkeys, built through the shared
 * path walk by OnCreateChild. Each key keeps the registry of its parent. Values are fetched only
 * as direct children by name, and the empty name gives the default value. Save writes a Key
 * element holding values and then subkeys, and Read rebuilds keys recursively from nested Key
 * elements, creating value nodes through VirtualValueNode.Read.
 */
namespace Braretro.Common.Config
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class VirtualKeyNode : VirtualContainerNode
    {
        // props

        VirtualRegistry _reg; // immediate ancestor registry
        public VirtualRegistry Registry { get { return _reg; } }

        public const string NodeName = "Key";

        // positive ctor
        private VirtualKeyNode(VirtualKeyNode parent,
            string name,
            VirtualNodeIsolation? isolation = null,
            bool? readOnly = null,
            bool? hide = null,
            DateTime? created = null,
            DateTime? modified = null,
            
            bool? noSync = null,
            string pattern = null)
            : base(parent.Config, parent, name, isolation, readOnly, hide,created, modified, noSync, pattern)
        {
            // Copied from the parent, so every key below a registry refers to the same registry
            // object.
            _reg = parent.Registry; // immediate parent registry
        }
        
        public override void CopyNodeMembers(VirtualNode dst)
        {
            VirtualKeyNode dstKey = dst as VirtualKeyNode;
            if (dstKey == null) throw new ArgumentException("mismatched type");

            // Keys hold no fields beyond the container's, so copying stops at the base members.
            base.CopyNodeMembers(dstKey);   // copy props
        }

        // create a child of the correct type
        protected override VirtualNode OnCreateChild(string name, bool wantItem, VirtualNodeIsolation? defaultIsolation)
        {
            // New values get no isolation, read-only, hide or timestamp values of their own; new
            // subkeys get only the requested isolation.
            if (wantItem) // items are values
                return new VirtualValueNode(this, name, defaultIsolation, null, null, null, null);
            else // the rest is containers
                return new VirtualKeyNode(this, name, defaultIsolation);
        }

        // typed parent
        public new VirtualKeyNode Parent
        {
            get
            {
                return base.Parent as VirtualKeyNode;
            }
            set
            {
                base.Parent = value;
            }
        }
        
        // typed value value access
        public VirtualValueNode GetValue(string valueName, bool createIf = false, int[] defaultNameTuple = null)
        {
            // valueName is not split on backslashes, so it names a direct child value only.
            VirtualValueNode node = (VirtualValueNode)this.Items.Get(valueName);
            if (node == null)
                if (createIf)
                {
                    node = (VirtualValueNode)this.OnCreateChild(valueName, true, null);
                    // The name tuple is set only on a value created here; an existing value keeps
                    // its own, and a missing value with createIf false yields null.
                    node.NamePathInformationTuples = defaultNameTuple;
                }
            return node;
        }

        // typed container access
        public VirtualKeyNode GetKey(string relpath, bool createIf = false, VirtualNodeIsolation? isolation = null)
        {
            return (VirtualKeyNode)GetContainer(relpath, createIf, isolation);
        }

        public string GetDefaultValue()
        {
            // The default value is the one whose name is the empty string.
            return GetStringValue(string.Empty);
        }

        public string GetStringValue(string name)
        {
            // A missing value gives null rather than throwing.
            if (!Items.Contains(name)) return null;
            return (Items[name] as VirtualValueNode).AnyStringValue;
        }

        internal override void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            // The key's attributes must be written before any child element starts, so SaveAttribs
            // comes first.
            SaveAttribs(writer);

            // children
            base.Save(writer);

            writer.WriteEndElement();

        }

        internal new static Dictionary<string,object> ReadAttribs(XmlTextReader reader)
        {
            // Keys store no attributes beyond the container's, so name, isolation, flags, times,
            // pattern and noSync are all there is.
            return VirtualContainerNode.ReadAttribs(reader);
        }

        internal static VirtualKeyNode Read(VirtualContainerNode parent, XmlTextReader reader)
        {
            Dictionary<string,object> attribs = ReadAttribs(reader);

            // The parent must be a VirtualKeyNode or the cast throws; isolation and the flags are
            // unboxed from the attribute dictionary.
            VirtualKeyNode nodeKey = new VirtualKeyNode((VirtualKeyNode)parent,
                (string)attribs["name"],
                (VirtualNodeIsolation)attribs["isolation"],
                (bool)attribs["readOnly"],
                (bool)attribs["hide"],
                (DateTime?)attribs["created"],
                (DateTime?)attribs["modified"],
                (bool)attribs["noSync"],
                (string)attribs["pattern"]);
            // A self-closing Key has no end tag, so reading on would consume the following
            // siblings as children.
            if (!reader.IsEmptyElement)
            {
                // process child names    
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Each nested Read consumes its element through its own end tag, so the
                        // EndElement seen here closes this key.
                        nodeKey.ReadChild(reader);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                } // while
            }
            return nodeKey;
        }

        internal void ReadChild(XmlTextReader reader)
        {
            if (reader.Name == NodeName)
            {
                Read(this, reader);
            }
            else if (reader.Name == VirtualValueNode.NodeName)
            {
                // Elements other than Key and Value produce no node.
                VirtualValueNode.Read(this, reader); // need to do this to create a value node in the config
            }
        }


    }
}
