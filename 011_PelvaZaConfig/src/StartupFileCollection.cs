/*
 * Keeps a configuration's list of startup files and saves and loads it as StartupFile XML elements
 * through IConfigHandler. GetDefaultFile picks the entry marked Default, otherwise the last one
 * with a blank tag, otherwise the first; SetStartupFile and GetInheritNode build on that choice.
 * SetStartupFile keeps the list to one file: it renames a single existing entry in place, and
 * otherwise clears the list, with its references, before adding the new path. CleanDeletedFiles
 * checks entries against the paths in the configuration's layer filesystems. Sort orders entries
 * with SortComparer, and Contains matches them with Comparer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace PelvaZa.Config
{
    public class StartupFileCollection : IEnumerable<StartupFile>, IConfigHandler
    {
        /// <summary>
        /// Attribute names for the optional version data, which Save writes only when it is set.
        /// </summary>
        private const string c_sProductVersionAttribute = "productVersion";
        private const string c_sFileVersionAttribute = "fileVersion";
        private const string c_sFileVersionStringAttribute = "fileVersionString";
        private const string c_sFileHashAttribute = "fileHash";

        private Configuration _config;
        private List<StartupFile> _alStartupFiles;
        /// <summary>
        /// Set only by the indexer's setter in this class. Add, Remove, Clear, SetStartupFile and
        /// Load leave it as it is, and ResetChanged clears it.
        /// </summary>
        private bool _fChanged;

        public static int XmlReadVersion
        {
            get { return 1; }
        }

        public int Count { get { return _alStartupFiles.Count; } }

        public VirtualFileNode GetInheritNode()
        {
            // An empty list gives no default file and so no node.
            StartupFile file = GetDefaultFile();
            if (file == null)
            {
                return null;
            }

            return file.GetVirtualFilesystemNode();
        }

        public bool HasInheritNode()
        {
            return GetInheritNode() != null;
        }

        public StartupFileCollection(Configuration config)
        {
            _config = config;
            _alStartupFiles = new List<StartupFile>();
        }

        public StartupFile this[int index]
        {
            get { return _alStartupFiles[index]; }
            set
            {
                // A value that compares equal to the current entry is ignored, so both the entry
                // and the changed flag stay as they are.
                if (value.CompareTo(_alStartupFiles[index]) != 0)
                {
                    _alStartupFiles[index] = value;
                    _fChanged = true;
                }
            }
        }

        public void SetStartupFile(string sPath)
        {
            SetStartupFile(sPath, null, null);
        }

        public void SetStartupFile(string sPath, ConfirmStartupFileChangesCallback callback, object oParam)
        {
            // 1. We only support single startup file apps, so if the file specified is
            //    different, then change the whole list to just the one file.
            // 2. If the list was originally empty, then add this file
            StartupFile defaultStartupFile = GetDefaultFile();
            // GetDefaultFile returns null only for an empty list, so the else branch runs only
            // when there is exactly one file and sPath is not empty.
            if (defaultStartupFile == null || string.IsNullOrEmpty(sPath) == true || _alStartupFiles.Count > 1)
            {
                // The callback is asked only when some file has references, and a false answer
                // leaves the list unchanged.
                if (callback != null && HasReferences && !callback(oParam))
                {
                    return;
                }
                
                // Passing true clears each file's references before the files are removed.
                Clear(true);
                if (string.IsNullOrEmpty(sPath) == false)
                {
                    StartupFile file = new StartupFile(_config, sPath, string.Empty, string.Empty, true, TargetArchitecture.AnyCpu);
                    _alStartupFiles.Add(file);
                }
            }
            else
            {
                // The single entry keeps its tag, command line and references and only takes the
                // new path.
                _alStartupFiles[0].FullPath = sPath;
            }
        }

        /// <summary>
        /// Returns the seed when no file uses it as a tag, otherwise appends the first free number
        /// counting from 2. With tags "run" and "run2" present, seed "run" gives "run3". Tags
        /// compare case-sensitively.
        /// </summary>
        public string CreateUniqueTag(string sSeed)
        {
            string sTag = sSeed;
            int cTries = 2;
            while(true)
            {
                bool fDuplicate = false;
                foreach(StartupFile sf in this)
                {
                    if (sf.Tag == sTag)
                    {
                        fDuplicate = true;
                        break;
                    }
                }

                if (!fDuplicate)
                {
                    return sTag;
                }

                sTag = sSeed + cTries.ToString();
                cTries++;
            }
 
        }

        public void Clear(bool fReferences)
        {
            // References are cleared while the files are still in the list, since the list is
            // emptied right after.
            if (fReferences)
            {
                _ClearReferences();
            }

            _alStartupFiles.Clear();
        }

        private void _ClearReferences()
        {
            foreach (StartupFile sf in _alStartupFiles)
            {
                sf.ClearReferences();
            }
        }

        // Indicates whether any of the startup files have them
        public bool HasReferences
        {
            get
            {
                foreach (StartupFile sf in _alStartupFiles)
                {
                    if (sf.HasReferences)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void Add(StartupFile file)
        {
            _alStartupFiles.Add(file);
        }

        public void AddRange(IEnumerable<StartupFile> collection)
        {
            _alStartupFiles.AddRange(collection);
        }

        public void Remove(StartupFile file)
        {
            _alStartupFiles.Remove(file);
        }

        // Returns the default file, (the one with Default = true, or the one with
        // the tag "" if none are marked default, or the first one if none are marked
        // default and none have the tag "").
        public StartupFile GetDefaultFile()
        {
            if (_alStartupFiles.Count == 0)
            {
                return null;
            }

            // With several blank-tag files and none marked Default, the last of them wins: for
            // tags "a", "" and "" the third file is returned. A Default file is returned as soon
            // as it is reached.
            StartupFile fileTagBlank = null;
            foreach (StartupFile file in _alStartupFiles)
            {
                if (file.Default == true)
                {
                    return file;
                }

                if (string.IsNullOrEmpty(file.Tag))
                {
                    fileTagBlank = file;
                }
            }

            if (fileTagBlank != null)
            {
                return fileTagBlank;
            }

            return _alStartupFiles[0];
        }

        // Gets the startup file element that represents the startup file with the given path.
        public StartupFile GetStartupFileFromPath(string sPath)
        {
            return GetStartupFileFromPath(sPath, null);
        }

        /// <summary>
        /// Path and tag compare case-insensitively, and a null trigger matches any tag. The first
        /// match in list order is returned, or null if none matches.
        /// </summary>
        public StartupFile GetStartupFileFromPath(string sPath, string sTrigger)
        {
            foreach (StartupFile file in this)
            {
                if (string.Compare(file.FullPath, sPath, true) == 0)
                {
                    if (sTrigger == null || string.Compare(file.Tag, sTrigger, true) == 0)
                    {
                        return file;
                    }
                }
            }

            return null;
        }

        // Remove the startup file elements that represent filesystem nodes that don't exist in the filesystem anymore
        public void CleanDeletedFiles()
        {
            // Collect the set of full paths of all filesystem nodes in the layers.
            Dictionary<string, bool> htNodes = new Dictionary<string, bool>();
            // Paths are matched exactly with the dictionary's default case-sensitive comparison,
            // so "C:\App.exe" and "c:\app.exe" count as different.
            foreach (Layer layer in _config.Layers)
            {
                foreach (VirtualFileNode node in layer.Filesystem.Files())
                {
                    string sFullPath = node.GetFullPath();
                    if (!htNodes.ContainsKey(sFullPath))
                    {
                        htNodes.Add(sFullPath, true);
                    }
                }
            }

            // Remove the startup files that don't correspond to filesystem nodes.
            List<StartupFile> al = new List<StartupFile>();
            foreach (StartupFile sf in _config.StartupFiles)
            {
                if (!htNodes.ContainsKey(sf.FullPath))
                {
                    al.Add(sf);
                }
            }

            // Removal happens in a second pass because removing from a collection while
            // enumerating it throws.
            foreach (StartupFile sf in al)
            {
                // References are cleared before each file leaves the collection.
                sf.ClearReferences();
                _config.StartupFiles.Remove(sf);
            }
        }

        public bool Contains(StartupFile startupFile)
        {
            // A match needs equal paths and tags that are equal when case is ignored, whereas
            // GetStartupFileFromPath also ignores case in the path.
            StartupFileCollection.Comparer comparer = new Comparer();
            foreach(StartupFile file in _alStartupFiles)
            {
                if(comparer.Compare(file, startupFile) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal void Sort()
        {
            _alStartupFiles.Sort(new SortComparer());
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "StartupFiles"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Writes one StartupFile element per entry inside whatever element the writer currently
        /// has open. node, tag, commandLine and architecture are always written, default only when
        /// true, and the version attributes only when set.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {

            foreach (StartupFile startupFile in _alStartupFiles)
            {

                writer.WriteStartElement("StartupFile");
                writer.WriteAttributeString("node", startupFile.FullPath);
                writer.WriteAttributeString("tag", startupFile.Tag);
                writer.WriteAttributeString("commandLine", startupFile.CommandLine);
                if (startupFile.Default == true)
                {
                    writer.WriteAttributeString("default", "True");
                }


                if (startupFile.ProductVersion != null)
                {
                    writer.WriteAttributeString(c_sProductVersionAttribute, startupFile.ProductVersion.ToString());
                }

                if (startupFile.FileVersion != null)
                {
                    writer.WriteAttributeString(c_sFileVersionAttribute, startupFile.FileVersion.ToString());
                }

                if (!string.IsNullOrEmpty(startupFile.FileVersionString))
                {
                    writer.WriteAttributeString(c_sFileVersionStringAttribute, startupFile.FileVersionString);
                }

                writer.WriteAttributeString("architecture", startupFile.Architecture.ToString());

                writer.WriteEndElement();   // StartupFile
            }
        }

        public delegate bool ConfirmStartupFileChangesCallback(object oParam);

        /// <summary>
        /// Reads only StartupFile elements that are direct children of the current element and
        /// ignores deeper nodes. It stops at the current element's end tag. The list is emptied
        /// first, so afterwards it holds only what was read.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            _alStartupFiles.Clear();
            int startdepth = reader.Depth;

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == startdepth)
                        break;

                    if (reader.NodeType == XmlNodeType.Element && reader.Depth == startdepth + 1)
                    {
                        if (reader.Name == "StartupFile")
                        {
                            StartupFile startupFile = new StartupFile(_config);
                            startupFile.FullPath = reader.GetAttribute("node");
                            startupFile.Tag = reader.GetAttribute("tag");
                            startupFile.CommandLine = reader.GetAttribute("commandLine");

                            string sDefault = reader.GetAttribute("default");
                            if (string.IsNullOrEmpty(sDefault))
                            {
                                startupFile.Default = false;
                            }
                            else
                            {
                                // "True" as Save writes it, or "true", parses to true, and any
                                // other non-empty value falls back to false.
                                if (!bool.TryParse(sDefault, out bool fDefault))
                                {
                                    fDefault = false;
                                }
                                startupFile.Default = fDefault;
                            }

                            string sProductVersion = reader.GetAttribute(c_sProductVersionAttribute);
                            if (!string.IsNullOrEmpty(sProductVersion))
                            {
                                // A value that is not a valid version string throws out of Load,
                                // as does an unknown architecture name below.
                                startupFile.ProductVersion = new System.Version(sProductVersion);
                            }

                            string sFileVersion = reader.GetAttribute(c_sFileVersionAttribute);
                            if (!string.IsNullOrEmpty(sFileVersion))
                            {
                                startupFile.FileVersion = new System.Version(sFileVersion);
                            }

                            startupFile.FileVersionString = reader.GetAttribute(c_sFileVersionStringAttribute);

                            string sArchitecture = reader.GetAttribute("architecture");
                            if (!string.IsNullOrEmpty(sArchitecture))
                            {
                                // Architecture names match with case ignored.
                                startupFile.Architecture = (TargetArchitecture)System.Enum.Parse(typeof(TargetArchitecture), sArchitecture, true);
                            }

                            _alStartupFiles.Add(startupFile);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Orders by Name, CommandLine and Tag with case ignored, then by Architecture, and finally
        /// puts a Default file first. Two files equal in everything else, where only x is Default,
        /// give -1.
        /// </summary>
        class SortComparer : IComparer<StartupFile>
        {
            public int Compare(StartupFile x, StartupFile y)
            {
                int result = System.StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
                if (result != 0)
                {
                    return result;
                }
                result = System.StringComparer.OrdinalIgnoreCase.Compare(x.CommandLine, y.CommandLine);
                if (result != 0)
                {
                    return result;
                }
                result = System.StringComparer.OrdinalIgnoreCase.Compare(x.Tag, y.Tag);
                if (result != 0)
                {
                    return result;
                }
                result = x.Architecture.CompareTo(y.Architecture);
                if (result != 0)
                {
                    return result;
                }
                if (x.Default == y.Default)
                {
                    return 0;
                }
                if (!x.Default)
                {
                    return 1;
                }
                return -1;
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion
        #region IEnumerable Members

        public IEnumerator<StartupFile> GetEnumerator()
        {
            return _alStartupFiles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// Used by Contains. Paths are compared first, then tags with case ignored under the
        /// invariant culture.
        /// </summary>
        class Comparer : IComparer<StartupFile>
        {

            #region IComparer Members

            public int Compare(StartupFile x, StartupFile y)
            {
                if (x.FullPath != y.FullPath)
                    return x.FullPath.CompareTo(y.FullPath);

                return System.Collections.CaseInsensitiveComparer.DefaultInvariant.Compare(x.Tag, y.Tag);
            }

            #endregion
        }
        #endregion
    }
}
