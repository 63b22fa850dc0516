/*
 * Models the virtual filesystem tree of a layer as a fixed set of named roots: 35 folder tokens
 * plus one drive token for each letter from A to Z. The constructor creates these roots and then
 * locks the root collection. @HOME@ and @TMP@ are added on demand, only through
 * GetOrAddPlatformRoot. Load reads top-level Directory elements, finds or creates the root for
 * each one, applies its attributes and passes its children to the root. Save asks each root to
 * write itself. CreateCopy rebuilds every directory and file by full path in a fresh instance.
 * Dispose walks the tree without recursion to dispose file nodes.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;

namespace PelvaZa.Config
{
    /// <summary>
    /// Holds the configuration of files and directories within the virtual filesystem.
    /// </summary>
    public class VirtualFilesystem : VirtualSubsystem
    {
        #region constants

        /// <summary>
		/// Version 1, lower and kind of case insensitive
		/// Version 2, kind of case sensitive
		/// </summary>
		public static int XmlReadVersion
        {
            get
            {
                return 1;
            }
        }


        /// <summary>
        /// Version 1, normalize case
        /// Version 2, did not normalize case
        /// </summary>
        public static int MacPathComparisonVersion
        {
            get
            {
                return 1;
            }
        }
        #endregion

        #region virtual methods

        public override IEnumerable<VirtualContainerNode> GetRoots()
        {
            // Exposes the roots as containers in collection order: the fixed roots first, then any
            // added on demand.
            return _roots.Select(r => (VirtualContainerNode)r);
        }

        protected override VirtualContainerNode _GetRoot(string name)
        {
            // Returns null for an unknown name instead of using the indexer, at the cost of two
            // lookups.
            if (!Roots.Contains(name)) return null;
            return Roots[name];
        }

        #endregion virtual methods

        #region properties

        public VirtualNodeCollection<VirtualRootDirNode> Roots
        {
            get { return _roots; }
        }

        #endregion properties

        #region member variables

        /// <summary>
        /// The fixed roots are locked read-only by the constructor. Later roots enter only through
        /// AddOnDemandRootInternal.
        /// </summary>
        protected VirtualNodeCollection<VirtualRootDirNode> _roots;

        #endregion member variables

        #region methods

        /// <summary>
        /// Builds the same 35 token names and 26 drive tokens as the instance constructor, in the
        /// same order, for 61 entries in total. The on-demand roots are not in this list.
        /// </summary>
        static VirtualFilesystem()
        {
            // list of root directories
            StaticRoots = new List<string>();
            StaticRoots.Add("@APPDIR@");
            StaticRoots.Add("@WINDIR@");
            StaticRoots.Add("@SYSDRIVE@");
            StaticRoots.Add("@PROGRAMFILES@");
            StaticRoots.Add("@PROGRAMFILESCOMMON@");
            StaticRoots.Add("@PROGRAMFILESX86@");
            StaticRoots.Add("@PROGRAMFILESCOMMONX86@");
            StaticRoots.Add("@SYSTEM@");
            StaticRoots.Add("@SYSWOW64@");
            StaticRoots.Add("@APPDATALOCAL@");
            StaticRoots.Add("@APPDATALOCALLOW@");
            StaticRoots.Add("@APPDATA@");
            StaticRoots.Add("@STARTUP@");
            StaticRoots.Add("@PROGRAMS@");
            StaticRoots.Add("@STARTMENU@");
            StaticRoots.Add("@DESKTOP@");
            StaticRoots.Add("@TEMPLATES@");
            StaticRoots.Add("@FAVORITES@");
            StaticRoots.Add("@DOCUMENTS@");
            StaticRoots.Add("@MUSIC@");
            StaticRoots.Add("@PICTURES@");
            StaticRoots.Add("@PROFILE@");
            StaticRoots.Add("@VIDEOS@");
            StaticRoots.Add("@DOWNLOADS@");
            StaticRoots.Add("@APPDATACOMMON@");
            StaticRoots.Add("@STARTUPCOMMON@");
            StaticRoots.Add("@PROGRAMSCOMMON@");
            StaticRoots.Add("@STARTMENUCOMMON@");
            StaticRoots.Add("@DESKTOPCOMMON@");
            StaticRoots.Add("@TEMPLATESCOMMON@");
            StaticRoots.Add("@FAVORITESCOMMON@");
            StaticRoots.Add("@DOCUMENTSCOMMON@");
            StaticRoots.Add("@MUSICCOMMON@");
            StaticRoots.Add("@PICTURESCOMMON@");
            StaticRoots.Add("@PROFILECOMMON@");
            // Iterates from 'A' to 'Z' inclusive, producing "@DRIVE_A@" through "@DRIVE_Z@".
            for (char c = 'A'; c <= 'Z'; c++)
                StaticRoots.Add(String.Format("@DRIVE_{0}@", c));
        }

        /// <summary>
        /// A public, mutable list; IsValidRoot checks against it.
        /// </summary>
        public static List<string> StaticRoots;
	
        public static bool IsValidRoot(string path)
        {
            String full, remainder;
            _ExtractFullPathParts(path, out full, out remainder);
            if (String.IsNullOrEmpty(full))
                return false;

            return StaticRoots.Contains(full);
        }
        /// <summary>
        /// Creates a new VirtualFilesystem with the standard roots
        /// </summary>
        public VirtualFilesystem(Layer layer)
        {
            // The layer is stored first because the root collection is built from it.
            _layer = layer;

            // initialize the root
            _roots = new VirtualNodeCollection<VirtualRootDirNode>(_layer);

            // create directory roots
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDIR@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@WINDIR@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@SYSDRIVE@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILES@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILESCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILESX86@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILESCOMMONX86@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@SYSTEM@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@SYSWOW64@", VirtualNodeIsolation.Merge));
            // The two local application-data roots pass an extra true argument; every other root
            // uses the constructor's default.
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATALOCAL@", VirtualNodeIsolation.Merge, true));
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATALOCALLOW@", VirtualNodeIsolation.Merge, true));
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATA@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTUP@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMS@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTMENU@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DESKTOP@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@TEMPLATES@", VirtualNodeIsolation.Merge));            
            _roots.AddInternal(new VirtualRootDirNode(this, "@FAVORITES@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DOCUMENTS@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@MUSIC@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PICTURES@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROFILE@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@VIDEOS@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DOWNLOADS@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATACOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTUPCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMSCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTMENUCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DESKTOPCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@TEMPLATESCOMMON@", VirtualNodeIsolation.Merge));            
            _roots.AddInternal(new VirtualRootDirNode(this, "@FAVORITESCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DOCUMENTSCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@MUSICCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PICTURESCOMMON@", VirtualNodeIsolation.Merge));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROFILECOMMON@", VirtualNodeIsolation.Merge));
            for (char c = 'A'; c <= 'Z'; c++)
                _roots.AddInternal(new VirtualRootDirNode(this, String.Format("@DRIVE_{0}@", c), VirtualNodeIsolation.Merge));

            // Locks the collection once the fixed roots exist. GetOrAddPlatformRoot therefore uses
            // a separate add method for on-demand roots.
            _roots.MarkReadOnly();
        }

        /// <summary>
        /// Creates a deep copy of this instance that references the given Layer.
        /// </summary>
        /// <param name="layer">The layer that the copy will reference.</param>
        /// <param name="copyFileSystemStreams">true if you want to copy children of FileSystemStreamNodes; otherwise, false.</param>
        /// <returns>A deep copy of this instance.</returns>
        public VirtualFilesystem CreateCopy(Layer layer, bool copyFileSystemStreams = false)
        {
            // The copy starts with the full set of fixed roots bound to the new layer.
            VirtualFilesystem copy = new VirtualFilesystem(layer);
            // Every node from All() is recreated in the copy by its full path with create=true,
            // and its members are then copied onto the new node.
            foreach (VirtualNode n in All())
            {
                if (n is VirtualDirNode)
                {
                    VirtualDirNode dir = n as VirtualDirNode;

                    VirtualDirNode copyDir = copy.GetDir(dir.GetFullPath(), true);
                    dir.CopyNodeMembers(copyDir);
                }
                else if (n is VirtualFileNode)
                {
                    VirtualFileNode file = n as VirtualFileNode;

                    VirtualFileNode copyFile = copy.GetFile(file.GetFullPath(), true);
                    // The stream-copy choice applies only to file nodes.
                    file.CopyNodeMembers(copyFile, copyFileSystemStreams);
                }
            }

            return copy;
        }

        public VirtualFileNode GetFile(string path, bool create = false)
        {
            // The as cast yields null when the path does not resolve to a file node.
            return GetNode(path, true, create) as VirtualFileNode;
        }

        public VirtualDirNode GetDir(string path, bool create = false, VirtualNodeIsolation? defaultIsolation = null)
        {
            // Trailing backslashes are removed first, so "@APPDIR@\sub\\" is looked up as
            // "@APPDIR@\sub".
            return GetNode(path.TrimEnd('\\'), false, create, defaultIsolation) as VirtualDirNode;
        }

        /// <summary>
        /// Correctly retrieves or creates this platform's roots (usually on demand roots).
        /// Two step process due to lazy root creation.
        /// Use this instead of GetRoot until we have a better solution.
        /// </summary>
        /// <param name="name">Root name like @DEVICE/APPS@ or @APPDATA@</param>
        /// <returns>Platform's root name</returns>
        internal VirtualRootDirNode GetOrAddPlatformRoot(string name)
        {
            // Create the root if it doesn't exist, this will allow processing on demand roots.
            VirtualRootDirNode root = _roots.Get(name);
            // The name matches the on-demand list case-insensitively, but the new root keeps the
            // caller's casing. For example, "@home@" creates a root named "@home@".
            if (root == null && OnDemandRoots.Contains(name, StringComparer.InvariantCultureIgnoreCase))
            {
                root = new VirtualRootDirNode(this, name, VirtualNodeIsolation.Merge);
                _roots.AddOnDemandRootInternal(root);
            }

            // need to return virtual node
            return root ?? _roots[name];
        }

        /// <summary>
        /// Roots created only when first requested, for example when a loaded configuration names
        /// them.
        /// </summary>
        private static readonly string[] OnDemandRoots =
        {
            "@HOME@",
            "@TMP@"
        };

        public void Load(XmlTextReader reader)
        {
            // Read Contents
            if (!reader.IsEmptyElement)
            {
                // Depth of the filesystem element, used to tell direct children and the closing
                // tag apart from nested content.
                int depth = reader.Depth;

                while (reader.Read())
                {
                    // Only Directory elements exactly one level below are treated as roots. Other
                    // and deeper nodes are passed over.
                    if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1 && reader.Name == "Directory")
                    {
                        // read the attribs of this node
                        Dictionary<string, object> attribs = VirtualDirNode.ReadAttribs(reader);

                        // The dictionary casts assume ReadAttribs supplied every key. A missing
                        // key throws KeyNotFoundException, and a value of the wrong type throws
                        // InvalidCastException.
                        string directoryName = (string)attribs["name"];
                        // Read the root - create if it does not exist
                        VirtualRootDirNode rootDir = GetOrAddPlatformRoot(directoryName);

                        // set the isolation of this node 
                        rootDir.Isolation = (VirtualNodeIsolation)attribs["isolation"];

                        // dontSync
                        rootDir.NoSync = (bool)attribs["noSync"];
                        // A null value leaves the root without a Unix mode.
                        rootDir.UnixMode = (int?)attribs["unixMode"];

                        // The source path is resolved through the layer's configuration before it
                        // is stored.
                        rootDir.SourcePath = Layer.Config.GetAbsolutePathIf((string)attribs["source"]);
                        if (!reader.IsEmptyElement)
                        {
                            // This inner loop consumes the root's own subtree, so the outer loop
                            // resumes after the root's end tag.
                            int rootDepth = reader.Depth;
                            while (reader.Read())
                            {
                                // Each direct child is handed to the root, which reads it.
                                if (reader.NodeType == XmlNodeType.Element && reader.Depth == rootDepth + 1)
                                {
                                    // read the root children
                                    rootDir.ReadChild(reader);
                                }
                                else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == rootDepth)
                                    break;
                            }
                        }
                    }
                    // if it is not an element, go ahead
                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                        break;
                }
            }
        }

        /// <summary>
        /// Roots are written in collection order: the fixed ones first, then any on-demand roots.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            // Write contents of the roots. (this is not recursive because we need to save the roots first)
            foreach (VirtualContainerNode node in GetRoots())
            {
                node.Save(writer);
            }
        }

        #region iteration

        /// <summary>
        /// Iterate over all directories in the filesystem.
        /// This includes all merged directories (except merged root directories).
        /// </summary>
        public IEnumerable<VirtualDirNode> Dirs()
        {
            // The as cast plus the null filter keeps only directory nodes.
            return this.All().Select(n => n as VirtualDirNode).Where(n => n != null);
        }

        /// <summary>
        /// Iterate over all files in the filesystem
        /// </summary>
        public IEnumerable<VirtualFileNode> Files()
        {
            return this.All().Select(n => n as VirtualFileNode).Where(n => n != null);
        }

        #endregion iteration

        #endregion methods
        /// <summary>
        /// Walks the tree with an explicit stack instead of recursion, so deep trees do not grow
        /// the call stack.
        /// </summary>
        public override void Dispose()
        {
            // The stack is seeded with the roots' cleanup items.
            var stack = new Stack<VirtualContainerNode>(_roots.CleanupItems.Cast<VirtualContainerNode>());
            while(stack.Count > 0)
            {
                var container = stack.Pop();
                // Only file nodes are disposed. Containers are traversed but not disposed
                // themselves.
                foreach(var file in container.Items.CleanupItems.OfType<VirtualFileNode>())
                {
                    file.Dispose();
                }
                // Child containers are pushed and popped last-in-first-out, giving a depth-first
                // walk.
                foreach(var childContainer in container.Containers.CleanupItems) 
                {
                    stack.Push(childContainer);
                }
            }
        }
    }
}
