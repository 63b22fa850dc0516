using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
    /// <summary>
    /// A wrapper to make a virtual filesystem modeling a user's disk.
    /// </summary>
    public class VirtualFilesystem : VirtualSubsystem
    {
        public static List<string> StaticRoots;

        protected VirtualNodeCollection<VirtualRootDirNode> _roots;

        /// <summary>
        /// Get the root nodes of the filesystem
        /// </summary>
        public override IEnumerable<VirtualContainerNode> GetRoots()
        {
            return _roots.Select(r => (VirtualContainerNode)r);
        }

        /// <summary>
        /// Given the name of a root node, return the root node.
        /// If no root node matches the name, null is returned.
        /// </summary>
        protected override VirtualContainerNode _GetRoot(string name)
        {
            // Unknown names give null instead of an exception from the indexer.
            if (!Roots.Contains(name))
                return null;
            return Roots[name];
        }

        /// <summary>
        /// Root nodes of the filesystem
        /// </summary>
        public VirtualNodeCollection<VirtualRootDirNode> Roots
        {
            get { return _roots; }
        }

        /// <summary>
        /// Root directories in the virtual filesystem.
        ///
        /// The player needs to have the ability to add new
        /// roots in addition to these roots.  It also needs
        /// to have the ability to delete these roots... it just
        /// needs to have the ability to re-create them if they
        /// don't exist.
        /// </summary>
        static VirtualFilesystem()
        {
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
            // Adds 26 drive roots, @DRIVE_A@ through @DRIVE_Z@.
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                StaticRoots.Add(string.Format("@DRIVE_{0}@", drive));
            }
        }

        /// <summary>
        /// Return true if the path refers to a valid filesystem root name
        /// for the virtual filesystem subsystem.
        /// </summary>
        public static bool IsValidRoot(string path)
        {
            string rootName;
            string unused;
            // Only the root part of the path counts, e.g. "@SYSTEM@\autoexec.bat" checks
            // "@SYSTEM@". A path with no root part is invalid.
            VirtualSubsystem._ExtractFullPathParts(path, out rootName, out unused);
            if (string.IsNullOrEmpty(rootName))
                return false;
            return VirtualFilesystem.StaticRoots.Contains(rootName);
        }

        /// <summary>
        /// Creates one root per StaticRoots entry, in the same order. Both lists must be edited
        /// together.
        /// </summary>
        public VirtualFilesystem(Configuration config)
        {
            _config = config;
            _roots = new VirtualNodeCollection<VirtualRootDirNode>(config);

            // Merge because packager saves share files in the output directory
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDIR@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@WINDIR@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@SYSDRIVE@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILES@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILESCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILESX86@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMFILESCOMMONX86@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@SYSTEM@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@SYSWOW64@", VirtualNodeIsolation.Merge, false));
            // Only the two local application data roots pass true as the last argument; every
            // other root passes false.
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATALOCAL@", VirtualNodeIsolation.Merge, true));
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATALOCALLOW@", VirtualNodeIsolation.Merge, true));
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATA@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTUP@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMS@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTMENU@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DESKTOP@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@TEMPLATES@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@FAVORITES@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DOCUMENTS@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@MUSIC@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PICTURES@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROFILE@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@VIDEOS@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DOWNLOADS@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@APPDATACOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTUPCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROGRAMSCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@STARTMENUCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DESKTOPCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@TEMPLATESCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@FAVORITESCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@DOCUMENTSCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@MUSICCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PICTURESCOMMON@", VirtualNodeIsolation.Merge, false));
            _roots.AddInternal(new VirtualRootDirNode(this, "@PROFILECOMMON@", VirtualNodeIsolation.Merge, false));
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                _roots.AddInternal(new VirtualRootDirNode(this, string.Format("@DRIVE_{0}@", drive), VirtualNodeIsolation.Merge, false));
            }

            // Marks the root set read-only once the fixed roots are added.
            _roots.MarkReadOnly();
        }

        /// <summary>
        /// Create a copy of this virtual filesystem by cloning the nodes in this filesystem.
        /// Write/sync conflicts are not carried over to the clone.  Players should call EnsurePaths after
        /// calling this.
        /// If copyFileSystemStreams, for each file data will be cloned to support an isolated contents.
        /// If copyFileSystemStreams is false, filesystem content will be shared and will need to be explicitly cloned when writting.
        /// </summary>
        public VirtualFilesystem CreateCopy(Configuration config, bool copyFileSystemStreams = false)
        {
            // The new filesystem starts with the fixed roots. Dirs and files are then recreated by
            // full path, creating missing parents as needed.
            var clonedFs = new VirtualFilesystem(config);
            foreach (var orgNode in this.All())
            {
                if (orgNode is VirtualDirNode)
                {
                    VirtualDirNode orgDir = orgNode as VirtualDirNode;
                    VirtualDirNode clonedDir = clonedFs.GetDir(orgDir.GetFullPath(), true);

                    // Node members are copied onto the node the clone created, so isolation and
                    // similar settings follow the original instead of the creation default.
                    orgDir.CopyNodeMembers(clonedDir);
                }
                else if (orgNode is VirtualFileNode)
                {
                    VirtualFileNode orgFile = orgNode as VirtualFileNode;
                    VirtualFileNode clonedFile = clonedFs.GetFile(orgFile.GetFullPath(), true);

                    orgFile.CopyNodeMembers(clonedFile, copyFileSystemStreams);
                }
            }
            return clonedFs;
        }

        /// <summary>
        /// Given a path, find the node for the file with the path.
        /// </summary>
        /// <param name="path">
        /// Absolute path (ex: "@SYSTEM@\autoexec.bat").  Relative paths will fail to find the file.
        /// </param>
        /// <param name="create">
        /// When True, if any file or directory in the path does not currently exist, the nodes are created
        /// along the way to the file.  The default is "False".
        /// </param>
        /// <returns>File node</returns>
        public VirtualFileNode GetFile(string path, bool create=false)
        {
            return GetNode(path, true, create, null) as VirtualFileNode;
        }

        /// <summary>
        /// Given a path, find the node for the directory with the path.
        /// </summary>
        /// <param name="path">
        /// Absolute path (ex: "@SYSTEM@"), relative paths will fail to find the directory.
        /// </param>
        /// <param name="create">
        /// When True, if any directory in the path does not currently exist, the nodes are created
        /// along the way to the file.  The default is <c>False</c>.
        /// </param>
        /// <param name="defaultIsolation">
        /// Isolation to use if create is true and any node in path needs to be created along the way.
        /// Defaults to Copy.
        /// </param>
        /// <returns>Directory node</returns>
        public VirtualDirNode GetDir(string path, bool create=false, VirtualNodeIsolation? defaultIsolation = null)
        {
            // A trailing backslash is removed so "@SYSTEM@\" and "@SYSTEM@" find the same
            // directory.
            return GetNode(path.TrimEnd('\\'), false, create, defaultIsolation) as VirtualDirNode;
        }

        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string tagName = reader.Name;
                        Dictionary<string, object> attribs = VirtualDirNode.ReadAttribs(reader);
                        string name = (string)attribs["name"];
                        // Only roots that already exist can be loaded. The indexer is used
                        // directly, so an unknown root name in the XML is not skipped the way
                        // _GetRoot skips it.
                        VirtualRootDirNode root = _roots[name];
                        root.Isolation = (VirtualNodeIsolation)attribs["isolation"];
                        root.NoSync = (bool)attribs["noSync"];
                        // A relative source path is resolved through Config.GetAbsolutePathIf.
                        root.SourcePath = Config.GetAbsolutePathIf((string)attribs["source"]);
                        if (!reader.IsEmptyElement)
                        {
                            // Reads this root's children up to its end tag. The outer loop then
                            // goes on to the next sibling root.
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    root.ReadChild(reader);
                                }
                                else if (reader.NodeType == XmlNodeType.EndElement)
                                {
                                    break;
                                }
                            }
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
            foreach (var root in GetRoots())
            {
                // Drive-token roots are written only if they have children; all other roots are
                // always written.
                if (!PathReplacer.VirtualDriveTokenRegEx.Match(root.Name).Success || root.AllChildrenCount > 0)
                {
                    root.Save(writer);
                }
            }
        }

        /// <summary>
        /// Return all of the directories
        /// </summary>
        public IEnumerable<VirtualDirNode> Dirs()
        {
            return this.All().Select(n => n as VirtualDirNode).Where(n => n != null);
        }

        /// <summary>
        /// Return all of the files
        /// </summary>
        public IEnumerable<VirtualFileNode> Files()
        {
            return this.All().Select(n => n as VirtualFileNode).Where(n => n != null);
        }

        public override void Dispose()
        {
            // Virtual files must all be disposed, since they implement IDisposable.
            foreach (var f in this.Files())
            {
                f.Dispose();
            }
        }
    }
}
