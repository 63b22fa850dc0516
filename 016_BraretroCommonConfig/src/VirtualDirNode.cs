namespace Braretro.Common.Config
{
    using System;
    using System.Collections.Generic;
    using Braretro.Common.Utility;
    using Braretro.Common.Logging;
    using System.Xml;

    using Braretro.Common.Config.Properties;


    /// <summary>
    /// A folder in the virtual file system. Its items are VirtualFileNode and its containers are
    /// VirtualDirNode.
    /// </summary>
    public class VirtualDirNode : VirtualContainerNode
    {
        // props
        string _sourcePath = null; // name of source file eg "c:\ProgramFiles\Applet\data.dat"
        // Leave unset to generate a blank dir, with no content

        public string SourcePath
        {
            // The value is either null or a rooted path; an empty string is stored as null.
            get { return _sourcePath; }

            // use absolute path names, as this plugin doesn't know what other directories are around it
            set { if (!string.IsNullOrEmpty(value) && !System.IO.Path.IsPathRooted(value)) throw new ArgumentException("Must specify absolute path."); Config.MarkChanged(); _SetSourcePath(value);}
        }

        // directories within directories are all within a filesystem
        readonly VirtualFilesystem _filesystem;

        public VirtualFilesystem Filesystem
        {
            get { return _filesystem; }
        }

        public const string NodeName = "Directory";

        // positive ctor
        private VirtualDirNode(
            VirtualDirNode parent,
            string name,
            VirtualNodeIsolation? isolation = null,
            bool? readOnly = null,
            bool? hide = null,
            DateTime? created = null,
            DateTime? modified = null,

            bool? noSync = null,
            string sourcePath = null,
            string pattern = null)
            : base(parent.Config, parent, name, isolation, readOnly, hide, created, modified, noSync, pattern)
        {
            // Every folder and file shares its parent's filesystem object, so the whole subtree
            // points at a single instance.
            _filesystem = parent.Filesystem; // the nearest (immediate) parent in the tree that is a filesystem object. Files and directories "below" here are all in the same filesystem
            // The ctor goes through the helper, not the property, so building a node neither
            // checks for a rooted path nor marks the config as changed.
            _SetSourcePath(sourcePath);
        }

        void _SetSourcePath(string sourcePath)
        {
            _sourcePath = string.IsNullOrEmpty(sourcePath) ? null : sourcePath; // forces empty string to null
        }

        public override void CopyNodeMembers(VirtualNode dst)
        {
            VirtualDirNode dstDir = dst as VirtualDirNode;
            if (dstDir == null) throw new ArgumentException("mismatched type");

            base.CopyNodeMembers(dstDir);   // copy props

            // This uses the property, so a relative source path on the source node would throw
            // here.
            dstDir.SourcePath = SourcePath; // folders are light validity checked
        }

        // create a child of the correct type
        protected override VirtualNode OnCreateChild(string name, bool wantItem, VirtualNodeIsolation? defaultIsolation)
        {
            if (wantItem)
            {
                // items are files
                return new VirtualFileNode(this, name, defaultIsolation, null, null, null, null, true, false, false);
            }
            else
            {
                return new VirtualDirNode(this, name, defaultIsolation);
            }
        }

        // typed parent
        public new VirtualDirNode Parent
        {
            get
            {
                return base.Parent as VirtualDirNode;
            }
            set
            {
                base.Parent = value;
            }
        }

        // typed item access
        public VirtualFileNode GetFile(string relpath, bool createIf = false)
        {
            return (VirtualFileNode)GetItem(relpath, createIf);
        }

        // typed container access
        public VirtualDirNode GetDir(string relpath, bool createIf = false, VirtualNodeIsolation? isolation = null)
        {
            return (VirtualDirNode)GetContainer(relpath, createIf, isolation);
        }

        internal override void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            SaveAttribs(writer);

            // The path is written relative to the configuration; Read turns it back into an
            // absolute path.
            if (!string.IsNullOrEmpty(SourcePath)) writer.WriteAttributeString("source", Config.GetRelativePath(SourcePath));

            // children
            base.Save(writer);

            writer.WriteEndElement();
        }

        internal static new Dictionary<string, object> ReadAttribs(XmlTextReader reader)
        {
            Dictionary<string, object> dict = VirtualContainerNode.ReadAttribs(reader);

            string sourcePath = reader.GetAttribute("source");
            dict.Add("source", sourcePath);

            return dict;
        }

        internal static VirtualDirNode Read(VirtualContainerNode parent, XmlTextReader reader)
        {
            Dictionary<string, object> attribs = ReadAttribs(reader);
            // Read assumes the parent is a VirtualDirNode; any other container type throws
            // InvalidCastException.
            VirtualDirNode nodeDir = new VirtualDirNode((VirtualDirNode)parent,
                (string)attribs["name"],
                (VirtualNodeIsolation)attribs["isolation"],
                (bool)attribs["readOnly"],
                (bool)attribs["hide"],
                (DateTime?)attribs["created"],
                (DateTime?)attribs["modified"],
                (bool)attribs["noSync"],
                parent.Config.GetAbsolutePathIf((string)attribs["source"]),
                (string)attribs["pattern"]);
            // An empty element has no end tag, so the child loop is skipped; otherwise it reads
            // until this element's own end tag.
            if (!reader.IsEmptyElement)
            {
                // process child names    
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // The child attaches itself to nodeDir, since ReadChild's result is not
                        // used.
                        nodeDir.ReadChild(reader);
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                } // while
            }
            return nodeDir;
        }

        internal void ReadChild(XmlTextReader reader)
        {
            // Unknown element names are skipped, but only the start tag. A nested unknown element
            // with children would end the parent loop early at its inner end tag.
            if (reader.Name == NodeName)
            {
                Read(this, reader);
            }
            else if (reader.Name == VirtualFileNode.NodeName)
            {
                VirtualFileNode.Read(this, reader); // need to do this to create a file node in the config
            }
        }
    }

}
