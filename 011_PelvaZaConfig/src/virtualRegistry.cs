/*
 * Models a layer's registry as four fixed root keys looked up by their @-delimited names, beneath
 * which keys and values are found by path through the inherited node lookup. The roots are created
 * with Merge isolation before the root collection is made read-only. Load therefore only updates
 * the roots' settings and reads their children from XML. CreateCopy rebuilds another registry by
 * walking every node and recreating it at the same path.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PelvaZa.Config {
    /// <summary>Provides access to in-memory versions of virtual registries.</summary>
    public class VirtualRegistry : VirtualSubsystem {
        protected VirtualNodeCollection<VirtualRootKeyNode> _roots;

        public override IEnumerable<VirtualContainerNode> GetRoots() {
            return from r in _roots select (VirtualContainerNode)r;
        } // GetRoots

        /// <summary>
        /// Checks Contains first, so an unknown root name yields null instead of going to the
        /// indexer.
        /// </summary>
        protected override VirtualContainerNode _GetRoot(string name) {
            if (!Roots.Contains(name))
                return null;

            return Roots[name];
        } // _GetRoot

        public VirtualNodeCollection<VirtualRootKeyNode> Roots {
            get {
                return _roots;
            }
        }

        public VirtualRootKeyNode LocalMachine {
            get {
                return _roots["@HKLM@"];
            }
        }

        public VirtualRootKeyNode CurrentUser {
            get {
                return _roots["@HKCU@"];
            }
        }

        public VirtualRootKeyNode Classes {
            get {
                return _roots["@HKCR@"];
            }
        }

        public VirtualRootKeyNode Users {
            get {
                return _roots["@HKU@"];
            }
        }

        public VirtualRegistry(Layer layer) {
            _layer = layer;
            _roots = new VirtualNodeCollection<VirtualRootKeyNode>(layer, false);
            _roots.AddInternal(new VirtualRootKeyNode(this, "@HKCR@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootKeyNode(this, "@HKCU@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootKeyNode(this, "@HKLM@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootKeyNode(this, "@HKU@", VirtualNodeIsolation.Merge));
            _roots.MarkReadOnly();
        }

        /// <summary>
        /// Each key and value from All is looked up in the new registry by its full path with
        /// create set, and then its members are copied over; nodes of other kinds are skipped.
        /// </summary>
        public VirtualRegistry CreateCopy(Layer layer) {
            VirtualRegistry copy = new VirtualRegistry(layer);

            foreach (VirtualNode node in All()) {
                if (node is VirtualKeyNode) {
                    var keyNode = (node as VirtualKeyNode);
                    var copyKeyNode = copy.GetKey(keyNode.GetFullPath(), true);

                    keyNode.CopyNodeMembers(copyKeyNode);
                }
                else if (node is VirtualValueNode) {
                    var valNode = (node as VirtualValueNode);
                    var copyValNode = copy.GetVal(valNode.GetFullPath(), true);

                    valNode.CopyNodeMembers(copyValNode);
                }
            }

            return copy;
        } // CreateCopy

        /// <summary>
        /// GetVal passes true and GetKey passes false as the second argument to GetNode. The direct
        /// cast throws InvalidCastException when the node found is not of the requested kind, while
        /// a null result passes through as null.
        /// </summary>
        public VirtualValueNode GetVal(string path, bool create = false) {
            VirtualNode node = GetNode(path, true, create);

            return (VirtualValueNode)node;
        } // GetVal

        public VirtualKeyNode GetKey(string path, bool create = false, VirtualNodeIsolation? defaultIsolation = null) {
            VirtualNode node = GetNode(path, false, create, defaultIsolation);

            return (VirtualKeyNode)node;
        } // GetKey

        /// <summary>
        /// Each child element names one of the four existing roots in its name attribute and
        /// supplies isolation and noSync, read through VirtualKeyNode.ReadAttribs; no root is ever
        /// added here. The root's own child elements are handed to ReadChild until the root's end
        /// tag, and the registry's end tag ends the outer loop.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (reader.IsEmptyElement)
                return;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var nodeType = reader.Name;
                    var attribs = VirtualKeyNode.ReadAttribs(reader);

                    VirtualRootKeyNode rootNode = _roots[((string)attribs["name"])];
                    rootNode.Isolation = (VirtualNodeIsolation)attribs["isolation"];
                    rootNode.NoSync = (bool)attribs["noSync"];

                    // An empty root element has no end tag, so skipping the inner loop keeps the
                    // next root from being read as a child.
                    if (!reader.IsEmptyElement)
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                rootNode.ReadChild(reader);
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement)
                                break;
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                    break;
            }
        }//Load

        /// <summary>
        /// Filters All down to key nodes; Values does the same for value nodes.
        /// </summary>
        public IEnumerable<VirtualKeyNode> Keys() {
            return from n in All() select n as VirtualKeyNode into k where k != null select k;
        } // Keys

        public IEnumerable<VirtualValueNode> Values() {
            return from n in All() select n as VirtualValueNode into v where v != null select v;
        } // Values

    }
}
