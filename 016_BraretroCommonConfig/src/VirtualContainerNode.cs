/*
 * Base for tree nodes that hold two named child collections, plain items and nested containers,
 * and that resolve backslash-separated relative paths through them. Subclasses supply
 * OnCreateChild, so a lookup with createIf can build each missing level as the right concrete
 * type. NoSync comes from the parent at construction unless given, and is written and read back as
 * the noSync XML attribute. Save emits items and then containers; each subclass writes its own
 * element around that.
 */
namespace Braretro.Common.Config
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Braretro.Common.Logging;
    using System.Xml;


    public abstract class VirtualContainerNode : VirtualNode
    {
        // > props
        private bool _nosync = false;

        public bool NoSync
        {
            get { return _nosync; }
            set
            {
                // Every assignment marks the configuration changed, even when the value is
                // unchanged, and this includes the assignment made by CopyNodeMembers.
                Config.MarkChanged();
                _nosync = value;
            }
        }

        // > children

        public IEnumerable<VirtualNode> GetAllChildren()
        {
            // Union uses default equality, so a node present in both collections appears once;
            // items come before containers.
            return _items.Union(_containers.Select(c => (VirtualNode)c));
        }

        public int AllChildrenCount
        {
            get { return _items.Count + _containers.Count; }
        }

        /// <summary>
        /// Called by the path walk when createIf is set: wantItem true asks for a leaf of the
        /// subclass's item type, false for a nested container.
        /// </summary>
        protected abstract VirtualNode OnCreateChild(string name, bool wantItem, VirtualNodeIsolation? defaultIsolation);

        // > collections
        VirtualNodeCollection<VirtualContainerNode> _containers;

        public VirtualNodeCollection<VirtualContainerNode> Containers
        {
            get { return _containers; }
        }

        VirtualNodeCollection<VirtualNode> _items;

        public VirtualNodeCollection<VirtualNode> Items
        {
            get { return _items; }
        }

        // ctor
        protected VirtualContainerNode(Configuration config, VirtualContainerNode nodeParent, string name,
            VirtualNodeIsolation? isolation = null, 
            bool? readOnly = null, 
            bool? hide = null,
            DateTime? created = null, 
            DateTime? modified = null,
            bool? noSync = null,
            string pattern = null) :
                   base(config, nodeParent, name, isolation, readOnly, hide, created, modified, pattern)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Must have non-empty name");

            _containers = new VirtualNodeCollection<VirtualContainerNode>(config);
            _items = new VirtualNodeCollection<VirtualNode>(config);
            // The parent is consulted only when noSync is null; an explicit true or false wins.
            _nosync = noSync ?? nodeParent.NoSync; // default to parent's value
        }        

        // clear All
        public override void Clear()
        {
            // Base state is cleared first, then both child collections, so the node ends with no
            // children.
            base.Clear();
            Items.Clear();
            Containers.Clear();
        }

        protected VirtualNode GetNodeFromPath(string relpath, bool wantItem, bool createIf, VirtualNodeIsolation? defaultIsolation)
        {
            // we allow a path to point to self
            VirtualNode nodeRes = this;
            
            // Empty segments before the last one are skipped, so "a\\\\b" splits to ["a","","b"]
            // and resolves as a then b. The last segment is always looked up, even when empty, so
            // "" names a child whose name is the empty string.
            string[] segments = relpath.Split('\\');
            if (segments.Length == 0) return nodeRes;
            for (int i = 0; i < segments.Length; ++i)
            {
                VirtualContainerNode nodepar = nodeRes as VirtualContainerNode;
                if (i == segments.Length - 1 || !string.IsNullOrEmpty(segments[i]))
                {
                    bool isLastSegment = (i == segments.Length - 1);
                    // Only the last segment may be an item; every earlier segment is looked up in
                    // Containers, so nodepar is always a container here.
                    if (wantItem && isLastSegment)
                    {
                        nodeRes = nodepar.Items.Get(segments[i]);
                        if (nodeRes == null && createIf) nodeRes = nodepar.OnCreateChild(segments[i], true, defaultIsolation);
                    }
                    else
                    {
                        nodeRes = nodepar.Containers.Get(segments[i]);
                        // Containers created on the way get no isolation; only the final container
                        // receives defaultIsolation.
                        if (nodeRes == null && createIf) nodeRes = nodepar.OnCreateChild(segments[i], false, isLastSegment ? defaultIsolation : null);
                    }

                    // Without createIf, the first missing segment ends the walk and the method
                    // returns null.
                    if (nodeRes == null) break; // node doesn't exist
                }
            }
            // The isolation is applied to the final node whether it was just created or already
            // existed.
            if (nodeRes != null && defaultIsolation != null) nodeRes.Isolation = defaultIsolation.Value;
            return nodeRes;
        }

        public VirtualNode GetNode(string relpath,
             bool? wantItem = null, bool createIf = false, VirtualNodeIsolation? defaultIsolation = null)
        {
            VirtualNode nodeRes = null;

            // When wantItem is null, createIf and defaultIsolation are ignored and nothing is
            // created; an item with the path wins over a container with the same path.
            if (wantItem == null)
            {
                // we can't know for sure what the caller wants... try a file first, then a directory
                nodeRes = GetNodeFromPath(relpath, true, false, null);
                if (nodeRes == null) nodeRes = GetNodeFromPath(relpath, false, false, null);
            }
            else
            {
                return GetNodeFromPath(relpath, wantItem.Value, createIf, defaultIsolation);
            }
            return nodeRes;
        }

        protected VirtualNode GetItem(string relpath, bool createIf = false)
        {
            return GetNodeFromPath(relpath, true, createIf, null);
        }

        protected VirtualContainerNode GetContainer(string relpath, bool createIf = false, VirtualNodeIsolation? defaultIsolation = null)
        {
            // The cast holds because the walk with wantItem false only returns
            // container-collection entries or OnCreateChild(…, false, …) results.
            return (VirtualContainerNode)GetNodeFromPath(relpath, false, createIf, defaultIsolation);
        }

        // copy node
        public override void CopyNodeMembers(VirtualNode dst)
        {
            VirtualContainerNode dstDir = dst as VirtualContainerNode;
            if (dstDir == null) throw new ArgumentException("mismatched type");

            base.CopyNodeMembers(dstDir);   // copy props
            // Going through the property marks the destination's configuration changed.
            dstDir.NoSync = NoSync;

        }
        internal override void SaveAttribs(XmlTextWriter writer)
        {
            base.SaveAttribs(writer);
            
            // Written as bool.ToString(), "True" or "False", which bool.Parse accepts
            // case-insensitively on reading.
            writer.WriteAttributeString("noSync", NoSync.ToString());
        }
        internal static new Dictionary<string,object> ReadAttribs(XmlTextReader reader)
        {
            Dictionary<string,object> dict = VirtualNode.ReadAttribs(reader);

            string sNoSync = reader.GetAttribute("noSync");
            // A missing or empty attribute gives false; any other text goes to bool.Parse, which
            // throws FormatException when it is not true or false.
            dict.Add("noSync", !string.IsNullOrEmpty(sNoSync) && bool.Parse(sNoSync));

            return dict;
        }

        // persistence
        internal override void Save(XmlTextWriter writer)
        {
            // All items are written before any container, so reading back recreates items first.
            foreach (VirtualNode item in Items) item.Save(writer);
            foreach (VirtualContainerNode cont in Containers) cont.Save(writer);
        }
    }
}
