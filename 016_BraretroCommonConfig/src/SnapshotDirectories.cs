/*
 * Keeps the list of snapshot directories and saves or loads them as Directory elements with
 * rootNode, path and enabled attributes. Adding, copying and union all go through
 * AddSnapshotDirectory, which keeps at most one entry per special-folder root. Adding and clearing
 * set the changed flag, which ResetChanged clears. Load fills the list directly and leaves the
 * flag alone.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

#endregion //Using directives

namespace PelvaZa.Config {
    #region SnapshotDirectories

    public class SnapshotDirectories : IEnumerable<SnapshotDirectory> {
        Configuration _config;
        List<SnapshotDirectory> _aSnapshotDirs;
        bool _fChanged;

        public void MarkChanged() {
        }

        #region SnapshotDirectories

        public SnapshotDirectories(Configuration config) {
            _config = config;
            _aSnapshotDirs = new List<SnapshotDirectory>();
        }

        #endregion //SnapshotDirectories

        #region Properties

        // NOTE: Add is _hidden_, so this list is read only.
        public ReadOnlyCollection<SnapshotDirectory> Directories {
            // AsReadOnly wraps the live list, so callers see later changes but cannot add or
            // remove entries.
            get { return _aSnapshotDirs.AsReadOnly(); }
        }
        public int Count {
            get { return _aSnapshotDirs.Count; }
        }

        #endregion //Properties

        #region Public methods

        public void ClearDirectories() {
            _fChanged = true;
            _aSnapshotDirs.Clear();
        }

        /// <summary>
        /// Replaces the entry with the same root: the first match is removed and the new entry is
        /// appended at the end. The break is needed because removing from the list inside foreach
        /// would make the enumerator throw on its next step.
        /// </summary>
        public void AddSnapshotDirectory(SpecialFolder rootNode, string sPath, bool enabled) {
            foreach (SnapshotDirectory snapshotDirectory in _aSnapshotDirs) {
                if (snapshotDirectory.RootNode == rootNode) {
                    _aSnapshotDirs.Remove(snapshotDirectory);
                    break;
                }
            }
            _fChanged = true;
            _aSnapshotDirs.Add(new SnapshotDirectory(rootNode, sPath, enabled));
        }

        #endregion //Public methods

        #region IEnumerable<SnapshotDirectory> Members

        public IEnumerator<SnapshotDirectory> GetEnumerator() {
            return _aSnapshotDirs.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        #endregion //IEnumerable<SnapshotDirectory> Members

        #region Other Public Methods

        /// <summary>
        /// Each entry is recreated through AddSnapshotDirectory, so any entries that share a root
        /// collapse to the last one. The copy reports Changed as true when it has entries.
        /// </summary>
        public SnapshotDirectories CreateCopy(Configuration config) {
            SnapshotDirectories New = new SnapshotDirectories(config);
            foreach (SnapshotDirectory snapshotDirectory in _aSnapshotDirs) {
                New.AddSnapshotDirectory(snapshotDirectory.RootNode, snapshotDirectory.Path, snapshotDirectory.Enabled);
            }
            return New;
        }

        #endregion //Other Public Methods

        #region Internal Methods

        /// <summary>
        /// Entries from dirs win: any entry here with the same root is replaced and moved to the
        /// end.
        /// </summary>
        internal void Union(SnapshotDirectories dirs) {
            foreach (SnapshotDirectory snapshotDirectory in dirs) {
                AddSnapshotDirectory(snapshotDirectory.RootNode, snapshotDirectory.Path, snapshotDirectory.Enabled);
            }
        }

        #endregion //Internal Methods

        #region Config handler Members

        public string Name {
            get { return "SnapshotDirectories"; }
        }

        public bool Changed {
            get { return _fChanged; }
        }

        public void Save(XmlTextWriter writer) {
            foreach (SnapshotDirectory dir in _aSnapshotDirs) {
                writer.WriteStartElement("Directory");
                writer.WriteAttributeString("rootNode", dir.RootNode.ToString());
                writer.WriteAttributeString("path", dir.Path);
                // Boolean.ToString writes True or False, which Boolean.Parse reads back.
                writer.WriteAttributeString("enabled", dir.Enabled.ToString());
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads until the first end tag, which is this handler's own closing element because
        /// Directory elements are written empty. Entries are appended directly, so the same-root
        /// replacement does not apply. A missing enabled attribute means true. A missing or unknown
        /// rootNode makes Enum.Parse throw.
        /// </summary>
        public void Load(XmlTextReader reader) {
            if (!reader.IsEmptyElement) {
                while (reader.Read()) {
                    if (reader.Name == "Directory") {
                        String sFolder = reader.GetAttribute("rootNode");
                        String sPath = reader.GetAttribute("path");
                        bool enabled = true;
                        string sEnabled = reader.GetAttribute("enabled");
                        if (!String.IsNullOrEmpty(sEnabled)) {
                            enabled = Boolean.Parse(sEnabled);
                        }
                        _aSnapshotDirs.Add(new SnapshotDirectory((SpecialFolder)Enum.Parse(typeof(SpecialFolder), sFolder, true), sPath, enabled));
                    }
                    if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
        }

        public void ResetChanged() {
            _fChanged = false;
        }

        #endregion //Config handler Members
    }

    public class SnapshotDirectory {
        SpecialFolder _node;
        String _sPath;

        #region Properties

        public SpecialFolder RootNode {
            get { return _node; }
        }
        public String Path {
            get { return _sPath; }
        }
        public bool Enabled { get; private set; }

        #endregion //Properties

        #region SnapshotDirectory

        public SnapshotDirectory(SpecialFolder node, String sPath, bool enabled) {
            _node = node;
            _sPath = sPath;
            Enabled = enabled;
        }

        #endregion //SnapshotDirectory
    }

    #endregion //SnapshotDirectories
}
