/*
 * Folds the changes recorded in a sandbox folder into a Configuration's virtual filesystem and
 * registry layers. The public Merge reads the sandbox version from xsandbox.bin and hands the work
 * to one of three nested readers: one for 2.0 and 2.1 layouts, one for 2.2, and one for sandboxes
 * with no version file. Each reader first applies deletions from a meta or deleted tree, then
 * loads added or changed files and registry values into the active layer. Each reader reports true
 * when any of those steps had sandbox data to apply. Registry changes come from an XRegistry.bin
 * stream of nested key records that must be read strictly in order, even for keys that no longer
 * exist, so the reader stays aligned with the stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using Braretro.Common.Utility;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using PelvaZa.Config.Properties;

namespace PelvaZa.Config
{
    /// <summary>
    /// Static entry point; it also holds the two marker suffixes that all three nested readers
    /// share.
    /// </summary>
    public static class SandboxMerge
    {
        /// <summary>
        /// Suffix on a sandbox file, folder or registry key name that marks the item named by the
        /// rest as deleted; for example "notes.txt.__deleted__" stands for "notes.txt".
        /// </summary>
        private const string c_DeletedExt = ".__deleted__";
        /// <summary>
        /// Suffix of companion files in deleted trees; the deleted-folder walks skip these
        /// silently, while any other unsuffixed file is only traced.
        /// </summary>
        private const string c_MetaExt = ".__meta__";

        #region Merging
        /// <summary>
        /// Merges the changes from a sandbox. 
        /// </summary>
        /// <param name="sandboxPath">The sandbox path.</param>
        /// <param name="config">The config.</param>
        public static bool Merge(string sandboxPath, Configuration config, bool copyFilesToConfig)
        {
            // Same as the four-argument overload with no exclusions, which that overload turns
            // into an empty set.
            return SandboxMerge.Merge(sandboxPath, config, copyFilesToConfig, null);
        }

        /// <summary>
        /// Merges the changes from a sandbox. 
        /// </summary>
        /// <param name="sandboxPath">The sandbox path.</param>
        /// <param name="config">The config.</param>
        public static bool Merge(string sandboxPath, Configuration config, bool copyFilesToConfig, CaseInsensativeHashSet exclusions)
        {
            // A null set becomes an empty one, so the 2.2 reader can call Contains without a null
            // check.
            if (exclusions == null)
            {
                exclusions = new CaseInsensativeHashSet();
            }
            bool bReturn;
            // Whether this file exists decides between the versioned readers and the unversioned
            // one.
            string sandboxFile = Path.Combine(sandboxPath, "xsandbox.bin");
            // With no version file, the unversioned reader runs and its result is returned
            // directly, so _CleanConfig is not applied on this path.
            if (!File.Exists(sandboxFile))
            {
                // This method of extracting the sandbox is supported for backwards compatibilty.
                return SandboxMerge.SandboxMergeUnversioned.Merge(sandboxPath, config, copyFilesToConfig);
            }
            // Dispatch by version: below 2 is rejected as corrupt, 2.0 and 2.1 use the 2.0 reader,
            // 2.2 uses the 2.2 reader with the exclusions, and anything else, such as 2.3 or 3.0,
            // is rejected as newer. For example 2.1 has Major 2 and Minor 1, so it takes the
            // second branch.
            Version sandboxFileVersion = XSandbox.ReadSandboxFile(sandboxFile);
            if (sandboxFileVersion.Major < 2)
            {
                throw new InvalidDataException(Resources.CorruptSandbox);
            }
            else if (sandboxFileVersion.Major == 2 && sandboxFileVersion.Minor <= 1)
            {
                // The 2.0 reader takes no exclusions, so exclusions only affect 2.2 sandboxes.
                bReturn = SandboxMerge_2_0.Merge(sandboxPath, config, copyFilesToConfig);
            }
            else if (sandboxFileVersion.Major == 2 && sandboxFileVersion.Minor == 2)
            {
                bReturn = SandboxMerge_2_2.Merge(sandboxPath, config, copyFilesToConfig, exclusions);
            }
            else
            {
                throw new InvalidDataException(Resources.NewerSandbox);
            }
            // Cleanup runs only when the merge reported loading something.
            if (bReturn)
            {
                _CleanConfig(config);
            }
            return bReturn;
        }

        /// <summary>
        /// Cleans the registry keys that should not be in a sandbox.  This also remove them from the config in case they were already there.
        /// </summary>
        private static void _CleanConfig(Configuration config)
        {
            // Looks the key up under the active layer's current-user hive without creating it;
            // other layers are not touched, and a missing key leaves the config unchanged.
            VirtualKeyNode ieAccessibility = config.Layers.ActiveLayer.Registry.CurrentUser.GetKey(@"Software\Microsoft\Internet Explorer\User Preferences", false);
            if (ieAccessibility != null)
            {
                ieAccessibility.RemoveSelf();
            }
        }
        #endregion

        #region Merge 2.2

        /// <summary>
        /// Reader for 2.2 sandboxes, which keep separate local and roaming trees, each with its own
        /// meta and modified folders and its own XRegistry.bin.
        /// </summary>
        private static class SandboxMerge_2_2
        {
            // Registry Types
            #region Constants
            private const uint REG_NONE = (0);    // no type
            /// <summary>
            /// Windows registry value type codes as stored in the type field of each value record;
            /// only some of them are decoded by _LoadModifiedKeyRecurse.
            /// </summary>
            private const uint REG_SZ = (1);    // string type
            private const uint REG_EXPAND_SZ = (2);    // string, includes %ENVVAR% (expanded by caller)
            private const uint REG_BINARY = (3);    // binary format, callerspecific
            private const uint REG_DWORD = (4);    // DWORD in little endian format
            private const uint REG_DWORD_LITTLE_ENDIAN = (4);   // DWORD in little endian format
            private const uint REG_DWORD_BIG_ENDIAN = (5);   // DWORD in big endian format
            private const uint REG_LINK = (6);    // symbolic link (UNICODE)
            private const uint REG_MULTI_SZ = (7);    // multiple strings, delimited by \0, terminated by \0\0
            private const uint REG_RESOURCE_LIST = (8);    // resource list?
            private const uint REG_FULL_RESOURCE_DESCRIPTOR = (9);    // full resource descriptor?
            private const uint REG_RESOURCE_REQUIREMENTS_LIST = (10);
            private const uint REG_QWORD = (11);    // QWORD in little endian format
            private const uint REG_QWORD_LITTLE_ENDIAN = (11);    // QWORD in little endian format
            #endregion

            /// <summary>
            /// Processes local before roaming, and within each, filesystem before registry. The
            /// modified-key load clears a key's items before filling them, and a file node keeps
            /// the last source path set. So roaming data replaces local data where both touch the
            /// same item. The result is true when any of the four steps returns true.
            /// </summary>
            public static bool Merge(string sandboxPath, Configuration config, bool copyFilesToConfig, CaseInsensativeHashSet exclusions)
            {
                bool returnValue = false;
                string sandboxPathLocal = Path.Combine(sandboxPath, "local");
                if (_LoadFilesystem(sandboxPathLocal, config, copyFilesToConfig, exclusions))
                {
                    returnValue = true;
                }
                if (_LoadRegistry(sandboxPathLocal, config))
                {
                    returnValue = true;
                }
                string sandboxPathRoaming = Path.Combine(sandboxPath, "roaming");
                if (_LoadFilesystem(sandboxPathRoaming, config, copyFilesToConfig, exclusions))
                {
                    returnValue = true;
                }
                if (_LoadRegistry(sandboxPathRoaming, config))
                {
                    returnValue = true;
                }
                return returnValue;
            }

            private static bool _LoadFilesystem(string sandboxPath, Configuration config, bool copyFilesToConfig, CaseInsensativeHashSet exclusions)
            {
                bool returnValue = false;
                // Load meta keys
                string sandboxPathMeta = Path.Combine(sandboxPath, "meta");

                if (LongFile.DirectoryExists(sandboxPathMeta))
                {
                    foreach (string directory in
                        LongFile.GetDirectories(sandboxPathMeta, "*", SearchOption.TopDirectoryOnly))
                    {
                        string dirName = LongFile.GetFileName(directory);

                        if (dirName != "@LOCAL@")
                        {
                            // Iterates a copy of the layer list. Each layer gets the same
                            // deletions applied to its own copy of the root, which is looked up
                            // without creating it.
                            foreach (Layer layer in config.Layers.ToArray())
                            {
                                _LoadDeletedFolder(directory, layer.Filesystem.GetDir(dirName, false));
                                returnValue = true;
                            }
                        }
                    }
                }

                // Load modified keys
                string sandboxPathModified = Path.Combine(sandboxPath, "modified");

                if (LongFile.DirectoryExists(sandboxPathModified))
                {
                    // The destination root for copied files is resolved once from the active
                    // layer's name and reused for every file below.
                    Layer topLayer = config.Layers.ActiveLayer;
                    string activeLayerFileRootPath = config.GetFilesPathForLayer(topLayer.Name);
                    foreach (string directory in
                        LongFile.GetDirectories(sandboxPathModified, "*", SearchOption.TopDirectoryOnly))
                    {
                        string dirName = LongFile.GetFileName(directory);

                        if (dirName != "@LOCAL@")
                        {
                            VirtualDirNode virtualDirNode;
                            // These two names have no root node of their own. They map to the
                            // Videos and Downloads folders under the @PROFILE@ root, which are
                            // created in the active layer if absent. For example a sandbox file
                            // @DOWNLOADS@\a.zip ends up at @PROFILE@\Downloads\a.zip.
                            if (dirName == "@VIDEOS@")
                            {
                                virtualDirNode = config.Layers.ActiveLayer.Filesystem.GetDir("@PROFILE@", false);
                                virtualDirNode = virtualDirNode.GetDir("Videos", true);
                            }
                            else if (dirName == "@DOWNLOADS@")
                            {
                                virtualDirNode = config.Layers.ActiveLayer.Filesystem.GetDir("@PROFILE@", false);
                                virtualDirNode = virtualDirNode.GetDir("Downloads", true);
                            }
                            else
                            {
                                // Any other root must already exist in the active layer; it is
                                // looked up without creating it.
                                virtualDirNode = config.Layers.ActiveLayer.Filesystem.GetDir(dirName, false);
                            }
                            // A root the active layer lacks stops the whole merge with an
                            // exception naming that root; no fallback is tried.
                            if (virtualDirNode == null)
                            {
                                throw new Exception(string.Format(Resources.VmFileSystemRootNotFound1, dirName));
                            }
                            _LoadModifiedFolder(directory, virtualDirNode, copyFilesToConfig, activeLayerFileRootPath, exclusions);
                            returnValue = true;
                        }
                    }
                }
                return returnValue;
            }

            /// <summary>
            /// Walks one level of a deleted tree against the matching virtual folder and recurses
            /// into subfolders that still exist in the layer. Files and folders whose names end in
            /// the deleted suffix remove the virtual node named by the rest of the name.
            /// </summary>
            private static void _LoadDeletedFolder(string parentSandboxPath, VirtualDirNode parentNode)
            {
                List<VirtualDirNode> virtualDirsToRemove = new List<VirtualDirNode>();
                foreach (string file in
                    LongFile.GetFiles(parentSandboxPath, "*", SearchOption.TopDirectoryOnly))
                {
                    string filename = LongFile.GetFileName(file);
                    if (filename.EndsWith(c_DeletedExt))
                    {
                        // A marker file may stand for either a file or a folder. The file is tried
                        // first, and a folder of that name is looked up only when no such file
                        // exists.
                        VirtualFileNode node = parentNode.GetFile(filename.Substring(0, filename.Length - c_DeletedExt.Length), false);
                        if (node != null)
                        {
                            node.RemoveSelf();
                        }
                        else
                        {
                            VirtualDirNode dirNode = parentNode.GetDir(filename.Substring(0, filename.Length - c_DeletedExt.Length), false);
                            if (dirNode != null)
                            {
                                // Folders found through marker files are removed after both loops.
                                // Until then, the folder pass below can still find them by the
                                // same name and recurse into them.
                                virtualDirsToRemove.Add(dirNode);
                            }
                        }
                    }
                    else if (!filename.EndsWith(c_MetaExt))
                    {
                        // Files ending in the meta suffix are skipped without a trace; any other
                        // unexpected file is only logged and does not stop the merge.
                        Trace.WriteLine("Unexpected file found in the deleted files sandbox: " + file);
                    }
                }
                foreach (string directory in
                    LongFile.GetDirectories(parentSandboxPath, "*", SearchOption.TopDirectoryOnly))
                {
                    string dirName = LongFile.GetFileName(directory);
                    if (dirName.EndsWith(c_DeletedExt))
                    {
                        // For example a sandbox folder named "cache.__deleted__" strips to
                        // "cache", and that folder's node is removed at once; the marker folder's
                        // own contents are not walked.
                        string dirNameSansDeletedExt = dirName.Substring(0, dirName.Length - c_DeletedExt.Length);
                        VirtualDirNode dirNode = parentNode.GetDir(dirNameSansDeletedExt, false);
                        if (dirNode != null)
                        {
                            dirNode.RemoveSelf();
                        }
                    }
                    else
                    {
                        // An ordinary folder is descended into only when the layer has it. When it
                        // is missing, nothing below it can be deleted in this layer, so its
                        // sandbox subtree is skipped.
                        VirtualDirNode dirNode = parentNode.GetDir(dirName, false);
                        if (dirNode != null)
                        {
                            _LoadDeletedFolder(directory, dirNode);
                        }
                    }
                }
                // Deferred removals of folders named by marker files.
                foreach (VirtualDirNode dirNode in virtualDirsToRemove)
                {
                    dirNode.RemoveSelf();
                }
            }

            /// <summary>
            /// Mirrors one sandbox folder into a virtual folder, creating file and folder nodes as
            /// needed, then recurses. Each file node points either at a copy under
            /// fileDestinationRoot or at the sandbox file itself. With copyFilesToConfig false, the
            /// config therefore refers to files inside the sandbox.
            /// </summary>
            private static void _LoadModifiedFolder(string parentNodeSandboxPath, VirtualDirNode parentNode, bool copyFilesToConfig, string fileDestinationRoot, CaseInsensativeHashSet exclusions)
            {
                foreach (string file in
                    LongFile.GetFiles(parentNodeSandboxPath, "*", SearchOption.TopDirectoryOnly))
                {
                    string filename = LongFile.GetFileName(file);

                    // Creates the node when it is missing; an existing node is reused and gets the
                    // new source path.
                    VirtualFileNode fileNode = parentNode.GetFile(filename, true);
                    if (copyFilesToConfig)
                    {
                        // The copy's location mirrors the node's virtual path under the layer's
                        // file root, and its folder is created first so the copy has somewhere to
                        // go.
                        string destPath = Path.Combine(fileDestinationRoot, fileNode.GetFullPath());
                        LongFile.CreateDirectory(LongFile.GetDirectoryName(destPath), true);
                        // The copy overwrites an earlier one. This happens when a later pass, such
                        // as the roaming tree, writes the same virtual file.
                        LongFile.CopyFile(file, destPath, true);
                        // Attributes on the copy are reset to Normal, so read-only or system bits
                        // from the sandbox do not carry over to it.
                        LongFile.SetAttributes(destPath, FileAttributes.Normal);
                        fileNode.SetSourcePath(destPath);
                    }
                    else
                    {
                        fileNode.SetSourcePath(file);
                    }
                    // The system flag is read from the sandbox file rather than from the copy,
                    // because the copy's attributes were just reset.
                    FileAttributes wavFileAttributes = LongFile.GetAttributes(file);
                    fileNode.SystemFile = ((wavFileAttributes & FileAttributes.System) == FileAttributes.System);

                }
                // The node's virtual path, passed through PathReplacer.RevertPath, is the base
                // that each subfolder name is appended to before the exclusion check.
                string parentNodePath = PathReplacer.RevertPath(parentNode.GetFullPath(), false);
                foreach (string directory in LongFile.GetDirectories(parentNodeSandboxPath, "*", SearchOption.TopDirectoryOnly))
                {
                    string dirName = LongFile.GetFileName(directory);

                    string fullDirPath = Path.Combine(parentNodePath, dirName);
                    // An excluded folder is skipped along with its whole subtree, and no node is
                    // created for it. Files in the current folder are never checked against the
                    // exclusions, and neither are the root folders.
                    if (!exclusions.Contains(fullDirPath))
                    {
                        VirtualDirNode dirNode = parentNode.GetDir(dirName, true);
                        _LoadModifiedFolder(directory, dirNode, copyFilesToConfig, fileDestinationRoot, exclusions);
                    }
                }
            }

            /// <summary>
            /// Reads one XRegistry.bin and applies its META and MODIFIED sections. Returns false
            /// only when the file is absent; once the file is opened, it either returns true or
            /// throws.
            /// </summary>
            private static bool _LoadRegistry(string sandboxPath, Configuration config)
            {
                string sRegFile = Path.Combine(sandboxPath, "XRegistry.bin");
                if (!File.Exists(sRegFile))
                {
                    return false;
                }
                using (FileStream fs = new FileStream(sRegFile, FileMode.Open, FileAccess.Read))
                {
                    // BinaryReader reads integers as little-endian whatever the encoding. The
                    // BigEndianUnicode encoding only affects character reads, such as PeekChar
                    // below. Names are decoded separately, as UTF-16LE from raw bytes.
                    BinaryReader reader = new BinaryReader(fs, Encoding.BigEndianUnicode);
                    // Header: 8 magic bytes, a 32-bit version that must be 2, three skipped 32-bit
                    // fields, the count of top-level sections and one more skipped field.
                    byte[] bMagic = reader.ReadBytes(8);
                    if (Encoding.UTF8.GetString(bMagic) != "xvmreg\0\0")
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    uint version = reader.ReadUInt32();
                    if (version != 2)
                        throw new Exception(Messages.SandboxImportRegistryVersionMismatch);

                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt32();

                    // The loop is bounded by this section count, but the end-of-stream check after
                    // each section can end it sooner.
                    uint nTop = reader.ReadUInt32(); // number of top level keys
                    reader.ReadUInt32();

                    for (int n = 0; n < nTop; n++)
                    {
                        // Names are stored as a 32-bit character count followed by that many
                        // UTF-16 code units; for example a count of 8 reads 16 bytes, such as
                        // "MODIFIED".
                        string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                        // Section names match case-insensitively, and each section's body is
                        // consumed by the loader it is passed to.
                        if (String.Compare(topKeyName, "META", true) == 0)
                            _LoadMetaKeys(reader, config);
                        else if (String.Compare(topKeyName, "MODIFIED", true) == 0)
                            _LoadModifiedKeys(reader, config);

                        // Check to see if we are at the end
                        if (reader.PeekChar() == -1)
                            return true;
                    }
                }
                // Running through every section and reaching the stream end early both report
                // success.
                return true;
            }

            /// <summary>
            /// The META section repeats the header shape: three skipped fields, the count of root
            /// keys and one skipped field, then each root's name and key record. Every root is
            /// applied to all layers.
            /// </summary>
            private static void _LoadMetaKeys(BinaryReader reader, Configuration config)
            {
                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();

                uint nTop = reader.ReadUInt32(); // number of top level keys

                reader.ReadUInt32();

                for (uint n = 0; n < nTop; n++)
                {
                    string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    _LoadMetaKeyRecurse(reader, _GetRegRoots(config, topKeyName, false));
                }
            }

            /// <summary>
            /// Reads one key record and applies deletions to the matching key in every layer passed
            /// in. Layout: value count, a skipped field and the largest allowed data length, then
            /// the values, then the child count, a skipped field and the children. Values are read
            /// and discarded only to move past them.
            /// </summary>
            private static void _LoadMetaKeyRecurse(BinaryReader reader, List<VirtualKeyNode> registryNodes)
            {
                uint nValues = reader.ReadUInt32();
                reader.ReadUInt32();
                uint nMaxValueData = reader.ReadUInt32();

                // Go through each value and read it out
                for (uint n = 0; n < nValues; n++)
                {
                    // ValueName
                    Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));

                    // Value Type 
                    reader.ReadUInt32();

                    // Disk Data Size
                    uint nDataLen = reader.ReadUInt32();

                    // A value longer than the record's declared maximum marks the file as corrupt.
                    if (nDataLen > nMaxValueData)
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    // Disk Data
                    reader.ReadBytes((int) nDataLen);
                }

                // After the values come the child count and a skipped field, then each child's
                // name and record in turn.
                uint nChildKeys = reader.ReadUInt32();
                reader.ReadUInt32();
                
                for (ulong n = 0; n < nChildKeys; n++)
                {
                    string childKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));

                    // For example "Foo.__deleted__" names "Foo". Each layer that has that key
                    // contributes its node, the child record is read through with those nodes, and
                    // only then are the nodes removed.
                    if (childKeyName.EndsWith(c_DeletedExt))
                    {
                        // A key in the sandbox suggests that the nodes have been deleted in the child layer, so they are deleted here
                        List<VirtualKeyNode> childNodes = new List<VirtualKeyNode>();
                        foreach (var registryNode in registryNodes)
                        {
                            VirtualKeyNode childNode = registryNode.GetKey(childKeyName.Substring(0, childKeyName.Length - c_DeletedExt.Length), false);
                            if (childNode != null)
                            {
                                childNodes.Add(childNode);
                            }
                        }
                        // The child record must be read even when no layer has the key, or the
                        // next name would be read from the middle of it. An empty list keeps the
                        // stream aligned without touching any layer.
                        _LoadMetaKeyRecurse(reader, childNodes);
                        foreach (var childNode in childNodes)
                        {
                            childNode.RemoveSelf();
                        }
                    }
                    else
                    {
                        // An ordinary key only carries deletions further down; layers that lack it
                        // drop out of the list for its subtree.
                        List<VirtualKeyNode> childNodes = new List<VirtualKeyNode>();
                        foreach (var registryNode in registryNodes)
                        {
                            VirtualKeyNode childNode = registryNode.GetKey(childKeyName, false);
                            if (childNode != null)
                            {
                                childNodes.Add(childNode);
                            }
                        }
                        _LoadMetaKeyRecurse(reader, childNodes);
                    }
                }
            }

            /// <summary>
            /// Same section header shape as META, but every root resolves to the active layer only.
            /// </summary>
            private static void _LoadModifiedKeys(BinaryReader reader, Configuration config)
            {
                reader.ReadUInt32();
                reader.ReadUInt32(); 
                reader.ReadUInt32();

                uint nTop = reader.ReadUInt32(); // number of top level keys

                reader.ReadUInt32();

                for (uint n = 0; n < nTop; n++)
                {
                    string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    // Single() expects exactly one node, which _GetRegRoots returns when it is
                    // limited to the active layer.
                    _LoadModifiedKeyRecurse(reader, _GetRegRoots(config, topKeyName, true).Single());
                }
            }

            /// <summary>
            /// Returns the root key for a name, created if missing. It comes either from the active
            /// layer alone or one per layer, in the order config.Layers yields the layers.
            /// </summary>
            private static List<VirtualKeyNode> _GetRegRoots(Configuration config, string name, bool onlyActiveLayer)
            {
                // The classes root is kept under the current-user hive, so a key under @HKCR@
                // lands in @HKCU@\Software\Classes.
                if (name == "@HKCR@")
                {
                    name = @"@HKCU@\Software\Classes";
                }
                List<VirtualKeyNode> registryNodes = new List<VirtualKeyNode>();
                if (onlyActiveLayer)
                {
                    registryNodes.Add(config.Layers.ActiveLayer.Registry.GetKey(name, true));
                }
                else
                {
                    registryNodes.AddRange(config.Layers.Select(l => l.Registry.GetKey(name, true)));
                }
                return registryNodes;
            }

            /// <summary>
            /// Replaces the content of one key with the record's values, then loads its children,
            /// creating any missing child key. Value types other than those handled below still get
            /// a value node, but no data is set on it.
            /// </summary>
            private static void _LoadModifiedKeyRecurse(BinaryReader reader, VirtualKeyNode registryNode)
            {
                // Emptying Items first means whatever the key held before is replaced by the
                // sandbox record rather than merged with it.
                registryNode.Items.Clear();

                uint nValues = reader.ReadUInt32();
                reader.ReadUInt32();
                uint nMaxValueData = reader.ReadUInt32();

                // Go through each value and read it out
                for (uint n = 0; n < nValues; n++)
                {
                    // Each value is a length-prefixed name, a 32-bit type, a 32-bit data length
                    // and then the data bytes.
                    string valueName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    uint nType = reader.ReadUInt32(); // value type

                    uint nDataLen = reader.ReadUInt32();

                    if (nDataLen > nMaxValueData)
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    byte[] disk_data = reader.ReadBytes((int) nDataLen);

                    // The value node is created if missing, before its type is examined.
                    VirtualValueNode valueNode = registryNode.GetValue(valueName, true, null);

                    switch (nType)
                    {
                        case REG_DWORD:
                            // The data bytes are little-endian, so the loop starts at the last
                            // byte and shifts left one byte per step. For example bytes 78 56 34
                            // 12 (hex) give 12, then 1234, then 123456, then 12345678. With more
                            // than four bytes only the value of the first four remains after the
                            // cast, and empty data gives 0.
                            uint nValue = 0;
                            // uint32's are stored in hex
                            for (int i = ((int) nDataLen - 1); i >= 0; i--)
                                nValue = (uint) (nValue * 0x100 + disk_data[i]);

                            valueNode.UInt32Value = nValue;
                            break;
                        case REG_QWORD:
                            // Same byte order as the DWORD case, over up to eight bytes; for
                            // example 01 00 00 00 00 00 00 00 gives 1.
                            ulong temp = 0;
                            // uint64's are stored in hex
                            for (int i = ((int) nDataLen - 1); i >= 0; i--)
                                temp = temp * 0x100 + disk_data[i];

                            valueNode.UInt64Value = temp;
                            break;
                        case REG_SZ:
                            // NULs are trimmed from both ends of the decoded UTF-16 text before it
                            // goes through PathReplacer.ReplacePath.
                            string in_string = Encoding.Unicode.GetString(disk_data).Trim('\0');
                            in_string = PathReplacer.ReplacePath(in_string);
                            valueNode.StringValue = in_string;
                            break;
                        case REG_EXPAND_SZ:
                            string in_esz = Encoding.Unicode.GetString(disk_data).Trim('\0');
                            in_esz = PathReplacer.ReplacePath(in_esz);
                            valueNode.ExpandStringValue = in_esz;
                            break;
                        case REG_BINARY:
                            // Binary data is stored as read, with no decoding.
                            valueNode.BlobValue = disk_data;
                            break;
                        case REG_MULTI_SZ:
                            // The list ends in two NUL characters: the last string's terminator
                            // and the list terminator. Dropping them leaves NUL-separated strings.
                            // For example "a\0b\0\0" (five characters) becomes "a\0b" and splits
                            // into "a" and "b".
                            string in_multi = Encoding.Unicode.GetString(disk_data);
                            // With one character or none there is nothing to split, so the value
                            // becomes an empty array, and PathInformationTuplesArray is left as it
                            // was.
                            if (in_multi.Length > 1)
                            {
                                in_multi = in_multi.Substring(0, in_multi.Length - 2);
                                string[] values = in_multi.Split('\0');
                                for (int i = 0; i < values.Length; i++)
                                {
                                    string updatedString = PathReplacer.ReplacePath(values[i]);
                                    values[i] = updatedString;
                                }
                                valueNode.StringArrayValue = values;
                                // One empty slot per string, matching the length of the string
                                // array.
                                valueNode.PathInformationTuplesArray = new int[values.Length][];
                            }
                            else
                            {
                                valueNode.StringArrayValue = new string[0];
                            }
                            break;
                    } // end of switch
                }

                uint nChildKeys = reader.ReadUInt32();
                reader.ReadUInt32();

                for (ulong n = 0; n < nChildKeys; n++)
                {
                    string childKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    // Children are created when missing and always recursed into, so each
                    // subtree's record is consumed and applied.
                    VirtualKeyNode child = registryNode.GetKey(childKeyName, true);

                    _LoadModifiedKeyRecurse(reader, child);
                }
            }
        }

        #endregion

        #region Merge 2.0

        /// <summary>
        /// Reader for 2.0 and 2.1 sandboxes. These keep one META tree, one MODIFIED tree and one
        /// XRegistry.bin directly in the sandbox folder, with no local and roaming parts and no
        /// exclusions.
        /// </summary>
        private static class SandboxMerge_2_0
        {
            // Registry Types
            #region Constants
            private const uint REG_NONE = (0);    // no type
            /// <summary>
            /// Windows registry value type codes, the same as in the 2.2 reader.
            /// </summary>
            private const uint REG_SZ = (1);    // string type
            private const uint REG_EXPAND_SZ = (2);    // string, includes %ENVVAR% (expanded by caller)
            private const uint REG_BINARY = (3);    // binary format, callerspecific
            private const uint REG_DWORD = (4);    // DWORD in little endian format
            private const uint REG_DWORD_LITTLE_ENDIAN = (4);   // DWORD in little endian format
            private const uint REG_DWORD_BIG_ENDIAN = (5);   // DWORD in big endian format
            private const uint REG_LINK = (6);    // symbolic link (UNICODE)
            private const uint REG_MULTI_SZ = (7);    // multiple strings, delimited by \0, terminated by \0\0
            private const uint REG_RESOURCE_LIST = (8);    // resource list?
            private const uint REG_FULL_RESOURCE_DESCRIPTOR = (9);    // full resource descriptor?
            private const uint REG_RESOURCE_REQUIREMENTS_LIST = (10);
            private const uint REG_QWORD = (11);    // QWORD in little endian format
            private const uint REG_QWORD_LITTLE_ENDIAN = (11);    // QWORD in little endian format
            #endregion

            /// <summary>
            /// Filesystem first, then registry; true when either had data to apply.
            /// </summary>
            public static bool Merge(string sandboxPath, Configuration config, bool copyFilesToConfig)
            {
                bool returnValue = false;
                if (_LoadFilesystem(sandboxPath, config, copyFilesToConfig))
                {
                    returnValue = true;
                }
                if (_LoadRegistry(sandboxPath, config))
                {
                    returnValue = true;
                }
                return returnValue;
            }

            private static bool _LoadFilesystem(string sandboxPath, Configuration config, bool copyFilesToConfig)
            {
                bool returnValue = false;
                // Load meta keys
                DirectoryInfo diMeta = new DirectoryInfo(Path.Combine(sandboxPath, "META"));
                if (diMeta.Exists)
                {
                    foreach (DirectoryInfo di in diMeta.GetDirectories())
                    {
                        if (di.Name != "@LOCAL@")
                        {
                            foreach (Layer layer in config.Layers.ToArray())
                            {
                                // A root that is missing from this layer gives a null node
                                // here, and _LoadMetaFolder then fails on its first marker file.
                                _LoadMetaFolder(di, layer.Filesystem.GetDir(di.Name, false));
                                returnValue = true;
                            }
                        }
                    }
                }

                // Load modified keys
                Layer topLayer = config.Layers.ActiveLayer;
                // The destination root is resolved even when no MODIFIED folder exists.
                string activeLayerFileRootPath = config.GetFilesPathForLayer(topLayer.Name);
                DirectoryInfo diModified = new DirectoryInfo(Path.Combine(sandboxPath, "MODIFIED"));
                if (diModified.Exists)
                {
                    foreach (DirectoryInfo di in diModified.GetDirectories())
                    {
                        if (di.Name != "@LOCAL@")
                        {
                            _LoadModifiedFolder(di, topLayer.Filesystem.GetDir(di.Name, false), copyFilesToConfig, activeLayerFileRootPath);
                            returnValue = true;
                        }
                    }
                }
                return returnValue;
            }

            /// <summary>
            /// Removes files and folders named by marker entries from one virtual folder and
            /// recurses into ordinary subfolders the layer has. Here a marker file only ever names
            /// a file; a folder is removed only through a marker folder.
            /// </summary>
            private static void _LoadMetaFolder(DirectoryInfo diRoot, VirtualDirNode node)
            {
                foreach (FileInfo fi in diRoot.GetFiles())
                {
                    if (fi.Name.EndsWith(c_DeletedExt))
                    {
                        VirtualFileNode vfn = node.GetFile(fi.Name.Substring(0, fi.Name.Length - c_DeletedExt.Length), false);
                        if (vfn != null) vfn.RemoveSelf();
                    }
                    else if (!fi.Name.EndsWith(c_MetaExt))
                    {
                        // Meta companion files are skipped silently; anything else is logged and
                        // ignored.
                        Trace.WriteLine("Unexpected file found in the deleted files sandbox: " + fi.FullName);
                    }
                }
                foreach (DirectoryInfo di in diRoot.GetDirectories())
                {
                    if (di.Name.EndsWith(c_DeletedExt))
                    {
                        string sDirName = di.Name.Substring(0, di.Name.Length - c_DeletedExt.Length);
                        VirtualDirNode vdn = node.GetDir(sDirName, false);
                        if (vdn != null) vdn.RemoveSelf();
                    }
                    else
                    {
                        // Subfolders missing from the layer are skipped together with their whole
                        // sandbox subtree.
                        VirtualDirNode vdn = node.GetDir(di.Name, false);
                        if (vdn != null)
                        {
                            _LoadMetaFolder(di, vdn);
                        }
                    }
                }
            }

            /// <summary>
            /// Creates file and folder nodes for everything in the sandbox folder, then descends
            /// into every subfolder. Each file points either at a copy under layerFileRootPath or
            /// at the sandbox file itself. No attributes are changed or read here.
            /// </summary>
            private static void _LoadModifiedFolder(DirectoryInfo diRoot, VirtualDirNode node, bool copyFilesToConfig, string layerFileRootPath)
            {
                foreach (FileInfo fi in diRoot.GetFiles())
                {
                    VirtualFileNode vfn = node.GetFile(fi.Name, true);
                    if (copyFilesToConfig)
                    {
                        // The copy mirrors the node's virtual path under the layer file root. Its
                        // folder is created first, and an existing copy is overwritten.
                        string destPath = Path.Combine(layerFileRootPath, vfn.GetFullPath());
                        LongFile.CreateDirectory(LongFile.GetDirectoryName(destPath), true);
                        LongFile.CopyFile(fi.FullName, destPath, true);
                        vfn.SetSourcePath(destPath);
                    }
                    else
                    {
                        vfn.SetSourcePath(fi.FullName);
                    }
                }
                foreach (DirectoryInfo di in diRoot.GetDirectories())
                {
                    VirtualDirNode vdn = node.GetDir(di.Name, true);
                    _LoadModifiedFolder(di, vdn, copyFilesToConfig, layerFileRootPath);
                }
            }

            /// <summary>
            /// Same header and section handling as the 2.2 reader: 8 magic bytes, version 2,
            /// skipped fields, then named META and MODIFIED sections. Returns false only when the
            /// file is absent.
            /// </summary>
            private static bool _LoadRegistry(string sSandboxPath, Configuration config)
            {
                string sRegFile = Path.Combine(sSandboxPath, "XRegistry.bin");
                if (!File.Exists(sRegFile))
                {
                    return false;
                }
                using (FileStream fs = new FileStream(sRegFile, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader reader = new BinaryReader(fs, Encoding.BigEndianUnicode);
                    byte[] bMagic = reader.ReadBytes(8);
                    if (Encoding.UTF8.GetString(bMagic) != "xvmreg\0\0")
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    uint version = reader.ReadUInt32();
                    if (version != 2)
                        throw new Exception(Messages.SandboxImportRegistryVersionMismatch);

                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt32();

                    uint nTop = reader.ReadUInt32(); // number of top level keys
                    reader.ReadUInt32();

                    for (int n = 0; n < nTop; n++)
                    {
                        // Each name is a 32-bit character count followed by that many UTF-16 code
                        // units.
                        string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                        if (String.Compare(topKeyName, "META", true) == 0)
                            _LoadMetaKeys(reader, config);
                        else if (String.Compare(topKeyName, "MODIFIED", true) == 0)
                            _LoadModifiedKeys(reader, config);

                        // Check to see if we are at the end
                        if (reader.PeekChar() == -1)
                            return true;
                    }
                }
                return true;
            }

            private static void _LoadMetaKeys(BinaryReader reader, Configuration config)
            {
                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();

                uint nTop = reader.ReadUInt32(); // number of top level keys

                reader.ReadUInt32();

                for (uint n = 0; n < nTop; n++)
                {
                    string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    _LoadMetaKeyRecurse(reader, config.Layers.ActiveLayer.Registry.Roots[topKeyName]);
                }
            }

            /// <summary>
            /// Reads one key record, discarding its values, and applies deletions under
            /// registryNode. A null node is allowed: the ?. lookups then give null children, and
            /// the record is still read through so the stream stays aligned.
            /// </summary>
            private static void _LoadMetaKeyRecurse(BinaryReader reader, VirtualKeyNode registryNode)
            {
                uint nValues = reader.ReadUInt32();
                reader.ReadUInt32();
                uint nMaxValueData = reader.ReadUInt32();

                // Go through each value and read it out
                for (uint n = 0; n < nValues; n++)
                {
                    // ValueName
                    Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));

                    // Value Type 
                    reader.ReadUInt32();

                    // Disk Data Size
                    uint nDataLen = reader.ReadUInt32();

                    // A value longer than the record's declared maximum marks the file as corrupt.
                    if (nDataLen > nMaxValueData)
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    // Disk Data
                    reader.ReadBytes((int) nDataLen);
                }

                uint nChildKeys = reader.ReadUInt32();
                reader.ReadUInt32();

                for (ulong n = 0; n < nChildKeys; n++)
                {
                    string childKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    if (childKeyName.EndsWith(c_DeletedExt))
                    {
                        // For example "Foo.__deleted__" names "Foo". The node is removed if
                        // present, and the child's record is read either way.
                        VirtualKeyNode child = registryNode?.GetKey(childKeyName.Substring(0, childKeyName.Length - c_DeletedExt.Length), false);
                        if (child != null) child.RemoveSelf();
                        _LoadMetaKeyRecurse(reader, child);
                    }
                    else
                    {
                        // Both branches recurse so the child's record is consumed; a null node
                        // means nothing below it is changed.
                        VirtualKeyNode child = registryNode?.GetKey(childKeyName, false);
                        if (child != null)
                        {
                            _LoadMetaKeyRecurse(reader, child);
                        }
                        else
                        {
                            _LoadMetaKeyRecurse(reader, null);
                        }
                    }
                }
            }

            /// <summary>
            /// Every root resolves through the active layer's Roots collection, and the record
            /// loader clears and refills each one.
            /// </summary>
            private static void _LoadModifiedKeys(BinaryReader reader, Configuration config)
            {
                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();

                uint nTop = reader.ReadUInt32(); // number of top level keys
                reader.ReadUInt32();

                for (uint n = 0; n < nTop; n++)
                {
                    string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));

                    _LoadModifiedKeyRecurse(reader, config.Layers.ActiveLayer.Registry.Roots[topKeyName]);
                }
            }

            /// <summary>
            /// Same decoding as the 2.2 reader. The key's Items are emptied, each value is created
            /// and filled by type, and child keys are created when missing and recursed into.
            /// </summary>
            private static void _LoadModifiedKeyRecurse(BinaryReader reader, VirtualKeyNode registryNode)
            {
                // The node is dereferenced directly, so the root taken from Roots must exist;
                // children come from GetKey with creation.
                registryNode.Items.Clear();

                uint nValues = reader.ReadUInt32();
                reader.ReadUInt32();
                uint nMaxValueData = reader.ReadUInt32();

                // Go through each value and read it out
                for (uint n = 0; n < nValues; n++)
                {
                    string valueName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    uint nType = reader.ReadUInt32(); // value type

                    uint nDataLen = reader.ReadUInt32();

                    if (nDataLen > nMaxValueData)
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    byte[] disk_data = reader.ReadBytes((int) nDataLen);

                    VirtualValueNode valueNode = registryNode.GetValue(valueName, true, null);

                    switch (nType)
                    {
                        // Little-endian bytes are read from last to first; for example 2C 01 gives
                        // 0x012C, which is 300.
                        case REG_DWORD:
                            uint nValue = 0;
                            // uint32's are stored in hex
                            for (int i = ((int) nDataLen - 1); i >= 0; i--)
                                nValue = (uint) (nValue * 0x100 + disk_data[i]);

                            valueNode.UInt32Value = nValue;
                            break;
                        case REG_QWORD:
                            ulong temp = 0;
                            // uint64's are stored in hex
                            for (int i = ((int) nDataLen - 1); i >= 0; i--)
                                temp = temp * 0x100 + disk_data[i];

                            valueNode.UInt64Value = temp;
                            break;
                        case REG_SZ:
                            string in_string = Encoding.Unicode.GetString(disk_data).Trim('\0');
                            in_string = PathReplacer.ReplacePath(in_string);
                            valueNode.StringValue = in_string;
                            break;
                        case REG_EXPAND_SZ:
                            string in_esz = Encoding.Unicode.GetString(disk_data).Trim('\0');
                            in_esz = PathReplacer.ReplacePath(in_esz);
                            valueNode.ExpandStringValue = in_esz;
                            break;
                        case REG_BINARY:
                            valueNode.BlobValue = disk_data;
                            break;
                        // The two trailing terminator characters are cut before splitting on NUL;
                        // one character or fewer gives an empty array.
                        case REG_MULTI_SZ:
                            string in_multi = Encoding.Unicode.GetString(disk_data);
                            if (in_multi.Length > 1)
                            {
                                in_multi = in_multi.Substring(0, in_multi.Length - 2);
                                string[] values = in_multi.Split('\0');
                                for (int i = 0; i < values.Length; i++)
                                {
                                    string updatedString = PathReplacer.ReplacePath(values[i]);
                                    values[i] = updatedString;
                                }
                                valueNode.StringArrayValue = values;
                                valueNode.PathInformationTuplesArray = new int[values.Length][];
                            }
                            else
                            {
                                valueNode.StringArrayValue = new string[0];
                            }
                            break;
                    } // end of switch
                }

                uint nChildKeys = reader.ReadUInt32();
                reader.ReadUInt32();

                // Children are created when missing, so every record is consumed and applied.
                for (ulong n = 0; n < nChildKeys; n++)
                {
                    string childKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    VirtualKeyNode child = registryNode.GetKey(childKeyName, true);

                    _LoadModifiedKeyRecurse(reader, child);
                }
            }
        }

        #endregion

        #region Merge Unversioned

        /// <summary>
        /// Reader for sandboxes without xsandbox.bin. Their trees sit under Virtual\DELETED and
        /// Virtual\MODIFIED. The registry file under Virtual uses a 7-byte magic and version 1, and
        /// its deletion section is named DELETED instead of META.
        /// </summary>
        private static class SandboxMergeUnversioned
        {
            // Registry Types
            #region Constants
            private const uint REG_NONE = (0);    // no type
            /// <summary>
            /// Windows registry value type codes, the same as in the other readers.
            /// </summary>
            private const uint REG_SZ = (1);    // string type
            private const uint REG_EXPAND_SZ = (2);    // string, includes %ENVVAR% (expanded by caller)
            private const uint REG_BINARY = (3);    // binary format, callerspecific
            private const uint REG_DWORD = (4);    // DWORD in little endian format
            private const uint REG_DWORD_LITTLE_ENDIAN = (4);   // DWORD in little endian format
            private const uint REG_DWORD_BIG_ENDIAN = (5);   // DWORD in big endian format
            private const uint REG_LINK = (6);    // symbolic link (UNICODE)
            private const uint REG_MULTI_SZ = (7);    // multiple strings, delimited by \0, terminated by \0\0
            private const uint REG_RESOURCE_LIST = (8);    // resource list?
            private const uint REG_FULL_RESOURCE_DESCRIPTOR = (9);    // full resource descriptor?
            private const uint REG_RESOURCE_REQUIREMENTS_LIST = (10);
            private const uint REG_QWORD = (11);    // QWORD in little endian format
            private const uint REG_QWORD_LITTLE_ENDIAN = (11);    // QWORD in little endian format
            #endregion

            /// <summary>
            /// Filesystem, then registry; true when either had data to apply.
            /// </summary>
            public static bool Merge(string sSandboxPath, Configuration config, bool copyFilesToConfig)
            {
                bool returnValue = false;
                if (_LoadFilesystem(sSandboxPath, config, copyFilesToConfig))
                {
                    returnValue = true;
                }
                if (_LoadRegistry(sSandboxPath, config))
                {
                    returnValue = true;
                }
                return returnValue;
            }

            private static bool _LoadFilesystem(string sandboxPath, Configuration config, bool copyFilesToConfig)
            {
                bool returnValue = false;

                // Load deleted keys
                DirectoryInfo diDeleted = new DirectoryInfo(Path.Combine(sandboxPath, "Virtual\\DELETED"));
                if (diDeleted.Exists)
                {
                    foreach (DirectoryInfo di in diDeleted.GetDirectories())
                    {
                        if (di.Name != "@LOCAL@")
                        {
                            foreach (Layer layer in config.Layers.ToArray())
                            {
                                _LoadDeletedFolder(di, layer.Filesystem.GetDir(di.Name, false));
                                returnValue = true;
                            }
                        }
                    }
                }

                // Load modified keys
                Layer topLayer = config.Layers.ActiveLayer;
                string activeLayerFileRootPath = config.GetFilesPathForLayer(topLayer.Name);
                DirectoryInfo diModified = new DirectoryInfo(Path.Combine(sandboxPath, "Virtual\\MODIFIED"));
                if (diModified.Exists)
                {
                    foreach (DirectoryInfo di in diModified.GetDirectories())
                    {
                        if (di.Name != "@LOCAL@")
                        {
                            // The active layer's root is looked up without creating it and used as
                            // found.
                            _LoadModifiedFolder(di, topLayer.Filesystem.GetDir(di.Name, false), copyFilesToConfig, activeLayerFileRootPath);
                            returnValue = true;
                        }
                    }
                }
                return returnValue;
            }

            /// <summary>
            /// Same walk as the 2.0 meta walk. Marker files remove file nodes, marker folders
            /// remove folder nodes, and ordinary folders are followed only where the layer has
            /// them.
            /// </summary>
            private static void _LoadDeletedFolder(DirectoryInfo diRoot, VirtualDirNode node)
            {
                foreach (FileInfo fi in diRoot.GetFiles())
                {
                    if (fi.Name.EndsWith(c_DeletedExt))
                    {
                        VirtualFileNode vfn = node.GetFile(fi.Name.Substring(0, fi.Name.Length - c_DeletedExt.Length), false);
                        if (vfn != null) vfn.RemoveSelf();
                    }
                    else if (!fi.Name.EndsWith(c_MetaExt))
                    {
                        Trace.WriteLine("Unexpected file found in the deleted files sandbox: " + fi.FullName);
                    }
                }
                foreach (DirectoryInfo di in diRoot.GetDirectories())
                {
                    if (di.Name.EndsWith(c_DeletedExt))
                    {
                        string sDirName = di.Name.Substring(0, di.Name.Length - c_DeletedExt.Length);
                        VirtualDirNode vdn = node.GetDir(sDirName, false);
                        if (vdn != null) vdn.RemoveSelf();
                    }
                    else
                    {
                        VirtualDirNode vdn = node.GetDir(di.Name, false);
                        if (vdn != null)
                        {
                            _LoadDeletedFolder(di, vdn);
                        }
                    }
                }
            }

            /// <summary>
            /// Creates nodes for every sandbox file and folder. Files point at a copy under
            /// layerFileRootPath when copyFilesToConfig is set, and at the sandbox file otherwise.
            /// </summary>
            private static void _LoadModifiedFolder(DirectoryInfo diRoot, VirtualDirNode node, bool copyFilesToConfig, string layerFileRootPath)
            {
                foreach (FileInfo fi in diRoot.GetFiles())
                {
                    VirtualFileNode vfn = node.GetFile(fi.Name, true);
                    if (copyFilesToConfig)
                    {
                        string destPath = Path.Combine(layerFileRootPath, vfn.GetFullPath());
                        LongFile.CreateDirectory(LongFile.GetDirectoryName(destPath), true);
                        LongFile.CopyFile(fi.FullName, destPath, true);
                        vfn.SetSourcePath(destPath);
                    }
                    else
                    {
                        vfn.SetSourcePath(fi.FullName);
                    }
                }
                foreach (DirectoryInfo di in diRoot.GetDirectories())
                {
                    VirtualDirNode vdn = node.GetDir(di.Name, true);
                    _LoadModifiedFolder(di, vdn, copyFilesToConfig, layerFileRootPath);
                }
            }

            private static bool _LoadRegistry(string sSandboxPath, Configuration config)
            {
                // Here the registry file sits in the Virtual subfolder.
                string sRegFile = Path.Combine(sSandboxPath, "Virtual\\XRegistry.bin");
                if (!File.Exists(sRegFile))
                {
                    return false;
                }
                using (FileStream fs = new FileStream(sRegFile, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader reader = new BinaryReader(fs, Encoding.BigEndianUnicode);
                    // This header differs from the newer layout only in its 7 magic bytes and
                    // version 1; the skipped fields and the section count follow in the same
                    // order.
                    byte[] bMagic = reader.ReadBytes(7);
                    if (Encoding.UTF8.GetString(bMagic) != "xvmreg\0")
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    uint version = reader.ReadUInt32();
                    if (version != 1)
                        throw new Exception(Messages.SandboxImportRegistryVersionMismatch);

                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt32();

                    uint nTop = reader.ReadUInt32(); // number of top level keys
                    reader.ReadUInt32();

                    for (int n = 0; n < nTop; n++)
                    {
                        string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                        // DELETED takes the place that META has in the newer layout.
                        if (String.Compare(topKeyName, "DELETED", true) == 0)
                            _LoadDeletedKeys(reader, config);
                        else if (String.Compare(topKeyName, "MODIFIED", true) == 0)
                            _LoadModifiedKeys(reader, config);

                        // Check to see if we are at the end
                        if (reader.PeekChar() == -1)
                            return true;
                    }
                }
                return true;
            }

            /// <summary>
            /// Section header: three skipped fields, the root count and a skipped field, then each
            /// root's name and record, resolved against the active layer only.
            /// </summary>
            private static void _LoadDeletedKeys(BinaryReader reader, Configuration config)
            {
                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();

                uint nTop = reader.ReadUInt32(); // number of top level keys

                reader.ReadUInt32();

                for (uint n = 0; n < nTop; n++)
                {
                    string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    _LoadDeletedKeyRecurse(reader, config.Layers.ActiveLayer.Registry.Roots[topKeyName]);
                }
            }

            /// <summary>
            /// Walks one key record, discarding values, and removes keys named with the deleted
            /// suffix under registryNode. When a key is missing, a null node is passed down so its
            /// subtree record is still consumed.
            /// </summary>
            private static void _LoadDeletedKeyRecurse(BinaryReader reader, VirtualKeyNode registryNode)
            {
                uint nValues = reader.ReadUInt32();
                reader.ReadUInt32();
                uint nMaxValueData = reader.ReadUInt32();

                // Go through each value and read it out
                for (uint n = 0; n < nValues; n++)
                {
                    // ValueName
                    Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));

                    // Value Type 
                    reader.ReadUInt32();

                    // Disk Data Size
                    uint nDataLen = reader.ReadUInt32();

                    // Value data longer than the record's maximum marks the file as corrupt.
                    if (nDataLen > nMaxValueData)
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    // Disk Data
                    reader.ReadBytes((int) nDataLen);
                }

                uint nChildKeys = reader.ReadUInt32();
                reader.ReadUInt32();

                for (ulong n = 0; n < nChildKeys; n++)
                {
                    // Child names are length-prefixed UTF-16, like every other name in the stream.
                    string childKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    if (childKeyName.EndsWith(c_DeletedExt))
                    {
                        VirtualKeyNode child = registryNode?.GetKey(childKeyName.Substring(0, childKeyName.Length - c_DeletedExt.Length), false);
                        if (child != null) child.RemoveSelf();
                        _LoadDeletedKeyRecurse(reader, child);
                    }
                    else
                    {
                        VirtualKeyNode child = registryNode?.GetKey(childKeyName, false);
                        if (child != null)
                        {
                            _LoadDeletedKeyRecurse(reader, child);
                        }
                        else
                        {
                            _LoadDeletedKeyRecurse(reader, null);
                        }
                    }
                }
            }

            /// <summary>
            /// Each root from the active layer is cleared and refilled from its record.
            /// </summary>
            private static void _LoadModifiedKeys(BinaryReader reader, Configuration config)
            {
                reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt32();

                uint nTop = reader.ReadUInt32(); // number of top level keys
                reader.ReadUInt32();

                for (uint n = 0; n < nTop; n++)
                {
                    string topKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));

                    _LoadModifiedKeyRecurse(reader, config.Layers.ActiveLayer.Registry.Roots[topKeyName]);
                }
            }

            private static void _LoadModifiedKeyRecurse(BinaryReader reader, VirtualKeyNode registryNode)
            {
                // Replaces the key's Items with the record's content.
                registryNode.Items.Clear();

                uint nValues = reader.ReadUInt32();
                reader.ReadUInt32();
                uint nMaxValueData = reader.ReadUInt32();

                // Go through each value and read it out
                for (uint n = 0; n < nValues; n++)
                {
                    string valueName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    uint nType = reader.ReadUInt32(); // value type

                    uint nDataLen = reader.ReadUInt32();

                    if (nDataLen > nMaxValueData)
                        throw new Exception(Messages.SandboxImportRegistryCorrupt);

                    byte[] disk_data = reader.ReadBytes((int) nDataLen);

                    VirtualValueNode valueNode = registryNode.GetValue(valueName, true, null);

                    switch (nType)
                    {
                        // Little-endian bytes are assembled from last to first, as in the other
                        // readers.
                        case REG_DWORD:
                            uint nValue = 0;
                            // uint32's are stored in hex
                            for (int i = ((int) nDataLen - 1); i >= 0; i--)
                                nValue = (uint) (nValue * 0x100 + disk_data[i]);

                            valueNode.UInt32Value = nValue;
                            break;
                        case REG_QWORD:
                            ulong temp = 0;
                            // uint64's are stored in hex
                            for (int i = ((int) nDataLen - 1); i >= 0; i--)
                                temp = temp * 0x100 + disk_data[i];

                            valueNode.UInt64Value = temp;
                            break;
                        case REG_SZ:
                            string in_string = Encoding.Unicode.GetString(disk_data).Trim('\0');
                            // String values pass through PathReplacer.ReplacePath after NULs are
                            // trimmed from both ends.
                            valueNode.StringValue = PathReplacer.ReplacePath(in_string);
                            break;
                        case REG_EXPAND_SZ:
                            string in_esz = Encoding.Unicode.GetString(disk_data).Trim('\0');
                            valueNode.ExpandStringValue = PathReplacer.ReplacePath(in_esz);
                            break;
                        case REG_BINARY:
                            valueNode.BlobValue = disk_data;
                            break;
                        case REG_MULTI_SZ:
                            string in_multi = Encoding.Unicode.GetString(disk_data);
                            // With more than one character, the two trailing terminators are cut
                            // and the rest is split on NUL; otherwise the value is an empty list.
                            if (in_multi.Length > 1)
                            {
                                in_multi = in_multi.Substring(0, in_multi.Length - 2);
                                string[] values = in_multi.Split('\0');
                                for (int i = 0; i < values.Length; i++)
                                {
                                    string updatedString = PathReplacer.ReplacePath(values[i]);
                                    values[i] = updatedString;
                                }
                                valueNode.StringArrayValue = values;
                                valueNode.PathInformationTuplesArray = new int[values.Length][];
                            }
                            else
                            {
                                valueNode.StringArrayValue = new string[0];
                            }
                            break;
                    } // end of switch
                }

                uint nChildKeys = reader.ReadUInt32();
                reader.ReadUInt32();

                for (ulong n = 0; n < nChildKeys; n++)
                {
                    string childKeyName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32()*2));
                    // Missing child keys are created so each record has a node to load into.
                    VirtualKeyNode child = registryNode.GetKey(childKeyName, true);

                    _LoadModifiedKeyRecurse(reader, child);
                }
            }
        }

        #endregion
    }
}
