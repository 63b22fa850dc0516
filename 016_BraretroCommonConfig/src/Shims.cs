#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using PelvaZa.Core.Images.PE;
using Braretro.Common.Utility;

#endregion //Using directives

namespace Braretro.Common.Config {
    /// <summary>
    /// Represents one item with a parameter.
    /// </summary>
    /// <remarks>
    /// <para>Has the source path, parameter.</para>
    /// </remarks>
    public class Shim {
        public const string ElementName = "Shim";

        // Source.
        const string c_sPathAttribute = "path";

        // Init
        const string c_sParamAttribute = "param";
        const string c_sArchAttribute = "arch";
        const string c_sTypeAttribute = "type";

        const string c_sDllExt = ".dll";

        /// <summary>
        /// Member names are saved through ToString and read back with Enum.Parse. Renaming a member
        /// changes the saved arch values and breaks loading of existing files.
        /// </summary>
        public enum Architecure {
            Unknown,
            x86,
            x64
        }

        public enum ShimType {
            User,
            ActiveDirectory,
            Script
        }

        #region Private fields

        readonly private Shims _shims;

        string _sourcePath;
        string _param;
        Architecure _arch;
        ShimType _type;
        #endregion //Private fields

        #region Internal constructor

        /// <summary>
        /// The path is not required to be rooted here, unlike in the SourcePath setter, so storage
        /// paths beginning with the root token are accepted.
        /// </summary>
        internal Shim(Shims shims, String sourcePath, String param, Architecure arch, ShimType type) {
            if (shims == null)
                throw new ArgumentNullException("shims");
            if (String.IsNullOrEmpty(sourcePath))
                throw new ArgumentException("Must specify a shim dll source path.", "sShimDllSourcePath");
            if (param == null)
                throw new ArgumentNullException("sShimParam");
            _shims = shims;
            _sourcePath = sourcePath;
            _param = param;
            _arch = arch;
            _type = type;
        }

        #endregion //Internal constructor

        #region Public properties

        /// <summary>
        /// Gets/sets the shim source path which must not be null and must exist.
        /// <para> May be a path to a virtual file.</para>
        /// </summary>
        public String SourcePath {
            get {
                return _sourcePath;
            }
            set {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("Must specify a shim dll source path.", "SourcePath");
                if (!Path.IsPathRooted(value))
                    throw new ArgumentException("Must specify absolute path.", "SourcePath");
                if (value != _sourcePath) {
                    _sourcePath = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Only config-sourced shims resolve to a node. The system layer is searched first, then
        /// the default layer; the result is null if neither has the file.
        /// </summary>
        public VirtualFileNode SourceNode {
            get {
                if (!this.IsConfigSourced) {
                    return null;
                }
                VirtualFileNode file = this._shims.Config.Layers.GetSystemLayer(Layers.SystemLayer.Braretro).Filesystem.GetFile(SourcePath, false);
                if (file == null) {
                    file = _shims.Config.Layers.DefaultLayer.Filesystem.GetFile(SourcePath, false);
                }
                return file;
            }
            set {
                // Takes the node's path and then checks that it resolves back to the same node. A
                // node outside the storage root or the searched layers throws, and the path stays
                // changed.
                string sourcePath = value.GetFullPath();
                if (sourcePath != _sourcePath) {
                    _sourcePath = sourcePath;
                    MarkChanged();
                }
                if (SourceNode != value) {
                    throw new InvalidOperationException("Invalid source node");
                }
            }
        }

        /// <summary>
        /// Gets/sets the shim parameter which may be any string including the empty string.
        /// </summary>
        public String Parameter {
            get {
                return _param;
            }
            set {
                if (value == null)
                    throw new ArgumentNullException("Parameter");
                if (value != _param) {
                    _param = value;
                    MarkChanged();
                }
            }
        }
        public Architecure ShimArchitecure {
            get {
                return _arch;
            }
            set {
                if (value != _arch) {
                    _arch = value;
                    MarkChanged();
                }
            }
        }
        public ShimType Type {
            get {
                return _type;
            }
        }

        #endregion //Public properties

        #region Internal methods

        /// <summary>
        /// Move the shim to the config if it is outside the config and specified in the
        /// startup or shutdown sequence.  The shim path is updated.
        /// </summary>
        public void MoveSourceToConfigIf() {
            // Already in storage: only check that the file can be found.
            if (IsConfigSourced) {
                if (SourceNode == null) {
                    throw new System.IO.FileNotFoundException("Unable to find source for shim " + this.SourcePath);
                }
                return;
            }

            VirtualDirNode storageFolder = _shims.GetShimStorageFolder();
            
            string archString;
            switch (_arch) {
                case Architecure.x64:
                    archString = "_x64";
                    break;
                case Architecure.x86:
                    archString = "_x86";
                    break;
                default:
                    archString = "";
                    break;
            }
            // The name carries the architecture and the first 16 hash bytes as 32 hex digits.
            // Example: an x64 "a.dll" becomes "a_x64_<32 hex>.dll". Different builds with the same
            // file name get separate entries.
            byte[] binaryHash = Util.FileHash(SourcePath);
            string sHash = string.Concat(binaryHash.Take(16).Select(b => b.ToString("x2")));
            String name = Path.GetFileNameWithoutExtension(SourcePath) + archString + "_" + sHash + Path.GetExtension(SourcePath);

            VirtualFileNode file = storageFolder.GetFile(name, true);
            file.Hide = true;
            file.SetSourcePath(SourcePath, null, null);
            // From here the path is under the storage root, so IsConfigSourced is true and a later
            // call only checks existence.
            _sourcePath = file.GetFullPath();
        }
        #endregion //Internal methods
        
        public void MarkChanged() {
            _shims.MarkChanged();
        }

        #region Internal methods

        /// <summary>
        /// Save the shim to the xml snapshot.path is configured relative to the snapshot path
        /// </summary>
        /// <param name="writer"></param>
        internal void Save(Configuration config, XmlTextWriter writer) {
            writer.WriteStartElement(ElementName);
            string sPath = _sourcePath;
            // Storage paths are not file-system paths, so they are written unchanged; all other
            // paths are written relative to the configuration.
            if (!IsConfigSourced) {
                sPath = config.GetRelativePath(sPath);
            }
            writer.WriteAttributeString(c_sPathAttribute, sPath);
            writer.WriteAttributeString(c_sParamAttribute, _param);
            writer.WriteAttributeString(c_sArchAttribute, _arch.ToString());
            if (_type != ShimType.User)
                writer.WriteAttributeString(c_sTypeAttribute, _type.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Load the shim from the xml snapshot.
        /// </summary>
        /// <param name="reader"></param>
        internal static void Load(Configuration config, Shims shims, XmlTextReader reader) {
            // A missing path throws, and a missing param becomes empty. Arch names match
            // case-insensitively and unknown ones throw. A missing type (User is not written)
            // loads as User.
            string path = reader.GetAttribute(c_sPathAttribute);
            if (String.IsNullOrEmpty(path))
                throw new InvalidConfigException();
            if (!_IsConfigSourced(path)) {
                path = config.GetAbsolutePathIf(path);
            }
            String param = reader.GetAttribute(c_sParamAttribute);
            if (String.IsNullOrEmpty(param)) {
                param = String.Empty;
            }
            Architecure arch = Architecure.Unknown;
            string sArch = reader.GetAttribute(c_sArchAttribute);
            if (!String.IsNullOrEmpty(sArch)) {
                arch = (Architecure)Enum.Parse(typeof(Architecure), sArch, true);
            }
            ShimType type = ShimType.User;
            string sType = reader.GetAttribute(c_sTypeAttribute);
            if (!String.IsNullOrEmpty(sType)) {
                type = (ShimType)Enum.Parse(typeof(ShimType), sType, true);
            }
            // Add marks the collection changed, so a freshly loaded collection reports Changed
            // until ResetChanged.
            shims.Add(path, param, arch, type);
        }
        #endregion //Internal methods

        #region Public methods
        /// <summary>
        /// Any failure, such as a missing file or one that does not parse as PE, gives Unknown.
        /// Anything not x64 counts as x86.
        /// </summary>
        public static Architecure GetArchitectureOfShim(string path) {
            try {
                using (var file = File.OpenRead(path)) {
                    bool isX64 = new PE(file, false, path, true, true, true, null, null).IsX64;
                    return isX64 ? Architecure.x64 : Architecure.x86;
                }
            } catch {
                return Architecure.Unknown;
            }
        }
        #endregion //Public methods                

        public bool IsConfigSourced { get { return _IsConfigSourced(this.SourcePath); } }

        /// <summary>
        /// A textual, case-insensitive prefix match against the storage root token.
        /// </summary>
        private static bool _IsConfigSourced(string path) {
            return path.StartsWith(Shims.RootStoragePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Base class for startup and shutdown shims which contains
    /// common methods and properties.
    /// </summary>
    public abstract class Shims : IEnumerable<Shim>, IConfigHandler {
        /// <summary>
        /// Root token of the hidden shim storage folder. Any path starting with it counts as
        /// config-sourced.
        /// </summary>
        internal const string RootStoragePath = "@APPDIR@\\__Xenocode";

        readonly Configuration _config;
        List<Shim> _shims = new List<Shim>();
        bool _fChanged;

        /// <summary>
        /// This constructor is meant to be inherited by the startup and shutdown shims only.
        /// </summary>
        /// <param name="config">Containing config.</param>
        protected Shims(Configuration config) {
            _config = config;
        }

        public void MarkChanged() {
            _fChanged = true;
        }

        public abstract string Name { get; }

        #region Public properties

        public Configuration Config {
            get {
                return _config;
            }
        }

        /// <summary>
        /// Gets the number of items in the collection.
        /// </summary>
        public int Count {
            get {
                return _shims.Count;
            }
        }
        #endregion //Public properties

        #region Public methods

        /// <summary>
        /// Add a shim to the collection.
        /// </summary>
        /// <param name="sDllSourcePath">Shim dll source path (must not be null or empty).  Not a regular expression.</param>
        /// <param name="sOnInitParam">Shim parameter.  May be empty string but not null.</param>
        public Shim Add(String sDllSourcePath, String sOnInitParam, Shim.Architecure arch, Shim.ShimType type) {
                 // No duplicate check, so the same dll can be added twice. The constructor throws
                 // on an empty path or null param before anything is added.
                 Shim newShim = new Shim(this, sDllSourcePath, sOnInitParam, arch, type);
                 _shims.Add(newShim);
                MarkChanged();
                return newShim;
        }

        /// <summary>
        /// Remove all items from the collection.
        /// </summary>
        public void Clear() {
            _shims.Clear();
            MarkChanged();
        }
        #endregion //Public methods

        #region Internal methods

        internal VirtualDirNode GetShimStorageFolder() {
            // Hide and full isolation are re-applied on every call.
            VirtualDirNode storageFolder = _config.Layers.GetSystemLayer(Layers.SystemLayer.Braretro).Filesystem.GetDir(RootStoragePath, true);
            storageFolder.Hide = true; // Hide folder RootStoragePath from user when they view the project
            storageFolder.Isolation = VirtualNodeIsolation.Full;
            return storageFolder;
        }
        internal void Sort() {
            // Orders by source path ignoring case, so order no longer follows insertion. List.Sort
            // is unstable, so shims with equal paths may swap.
            _shims.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<Shim> {
            public int Compare(Shim x, Shim y) {
                return StringComparer.OrdinalIgnoreCase.Compare(x.SourcePath, y.SourcePath);
            }
        }
        #endregion //Internal methods

        #region IEnumerable Members

        /// <summary>
        /// Gets the enumerator for the collection.
        /// </summary>
        /// <remarks>
        /// <para>Call this when you need to iterate all of the items in the collection.</para>
        /// </remarks>
        public IEnumerator<Shim> GetEnumerator() {
            return _shims.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return _shims.GetEnumerator();
        }
        #endregion //IEnumerable Members

        public Shim this[int index] {
            get { return _shims[index]; }
        }

        #region IConfigHandler Members

        public bool Changed {
            get {
                return _fChanged;
            }
        }

        public void Save(XmlTextWriter writer) {
            foreach (Shim shimInfo in _shims) {
                shimInfo.Save(_config, writer);
            }
        }

        public void Load(XmlTextReader reader) {
            if (!reader.IsEmptyElement) {
                while (reader.Read()) {
                    // Unlike the other handlers, any element other than Shim throws. Text and
                    // whitespace nodes are skipped.
                    if (reader.NodeType == XmlNodeType.Element) {
                        if (reader.Name == Shim.ElementName) {
                            Shim.Load(_config, this, reader);
                        }
                        else {
                            throw new InvalidConfigException();
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
        }

        public void ResetChanged() {
            _fChanged = false;
        }
        #endregion //IConfigHandler Members
    }
}
