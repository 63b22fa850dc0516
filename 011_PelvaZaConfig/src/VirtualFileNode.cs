/*
 * Represents one file in a layer's virtual filesystem: its flags, an optional symbolic link,
 * code-signing attributes and the data behind it. That data lives in one private PFileData
 * subclass: a disk file or factory-provided source, a region of an SVM payload, or a
 * caller-supplied stream. SetSourcePath, SetSourceSvm and SetSourceStream each dispose any earlier
 * data before installing the new one. Size, hash, PE detection and stream creation all defer to
 * that object. When SymbolicLink is set, the node instead reports zero size, an empty stream and a
 * fixed hash. Property setters call Layer.Config.MarkChanged, and Save and Read map the node to
 * and from a File XML element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Braretro.Common.Utility;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Braretro.Common.Utility.Compress.Zip.Compression.Streams;
using PelvaZa.Config.Properties;
using PelvaZa.Core.Images.PE;

namespace PelvaZa.Config
{
    public class VirtualFileNode : VirtualNode, IDisposable
    {
        #region Data
        private string _symbolicLink;
        /// <summary>
        /// Kept null until assigned. Save writes it only when it is non-null and non-empty.
        /// </summary>
        private IDictionary<string, byte[]> _codeSigningAttributes;
        /// <summary>
        /// The current data backend, or null when the node has no content yet. The node owns it and
        /// disposes it when the backend is replaced or the node is disposed.
        /// </summary>
        private PFileData _filedata;
        private readonly VirtualFilesystem _filesystem;

        private bool _upgradeable;
        /// <summary>
        /// Null means not decided yet. The Precacheable getter then fills it from the data's PE
        /// check.
        /// </summary>
        private bool? _precacheable;

        private bool _privatize = false;
        private bool _system = false;
        public const string NodeName = "File";

        /// <summary>
        /// The length in bytes of an MD5 digest. It matches the fixed symbolic-link hash below.
        /// </summary>
        public const int HashSize = 16;
        /// <summary>
        /// One MD5 instance shared by all nodes. Hashing locks on it, and it stays null if the
        /// static constructor fails to create it.
        /// </summary>
        static private MD5CryptoServiceProvider s_md5;

        public string SymbolicLink
        {
            get { return _symbolicLink; }
            // The target is validated before the layer is marked changed. An invalid target
            // therefore throws with nothing modified.
            set
            {
                MacFileMetadata.ValidateTarget(value);
                Layer.Config.MarkChanged();
                _symbolicLink = value;
            }
        }
        public IDictionary<string, byte[]> CodeSigningAttributes
        {
            get { return MacCodeSigningAttributes.Clone(_codeSigningAttributes); }
            // The setter clones the incoming dictionary before marking the layer changed and
            // storing the result.
            set
            {
                var copy = MacCodeSigningAttributes.Clone(value);
                Layer.Config.MarkChanged();
                _codeSigningAttributes = copy;
            }
        }
        /// <summary>
        /// A symbolic link, or a node without data, reports size 0. Otherwise the size comes from
        /// the backend, which for disk files may open the source.
        /// </summary>
        public long FileSize { get { return SymbolicLink == null && _filedata != null ? _filedata.FileSize : 0; } }
        /// <summary>
        /// A symbolic link returns this constant 16-byte hash instead of hashing data. A node with
        /// no data returns null, and otherwise the backend computes the hash lazily.
        /// </summary>
        public byte[] FileHash { get { return SymbolicLink != null ? new byte[] { 212, 29, 140, 217, 143, 0, 178, 4, 233, 128, 9, 152, 236, 248, 66, 126 } : _filedata != null ? _filedata.FileHash : null; } }

        /// <summary>
        /// Note that because this value can be unset until late, it should NEVER
        /// be used as a side-effect free way to see if this is a PE or not!
        /// </summary>
        public bool IsPE { get { return SymbolicLink == null && _filedata != null && _filedata.IsPE; } }
        /// <summary>
        /// Only disk-backed data has a path. SVM and stream data report string.Empty, and so does a
        /// node with no data.
        /// </summary>
        public string SourcePath { get { return _filedata != null ? _filedata.SourcePath : string.Empty; } }

        public Stream CreateStream()
        {
            return CreateStream(false);
        }
        /// <summary>
        /// shortLiving lets SVM data decompress into memory instead of a temp file. A symbolic link
        /// gets a fresh empty MemoryStream, consistent with its zero size, and a node without data
        /// gets null.
        /// </summary>
        public Stream CreateStream(bool shortLiving)
        {
            if (SymbolicLink == null)
            {
                return _filedata != null ? _filedata.CreateStream(shortLiving) : null;
            }
            return new MemoryStream();
        }

        public VirtualFilesystem Filesystem
        {
            get { return _filesystem; }
        }

        public new VirtualDirNode Parent
        {
            get { return base.Parent as VirtualDirNode; }
            set { base.Parent = value; }
        }

        public bool Upgradeable
        {
            get { return _upgradeable; }
            set
            {
                Layer.Config.MarkChanged();
                _upgradeable = value;
            }
        }

        public bool? Precacheable {
            get
            {
                // A symbolic link is never precacheable, whatever was stored.
                if (SymbolicLink != null)
                {
                    return false;
                }
                // The computed value is cached in the field without calling MarkChanged. Reading
                // this property can open the file to run the PE check.
                if (!_precacheable.HasValue && _filedata != null)
                {
                    // compute from files if they're PEs
                    _precacheable = _filedata.IsPE;
                }
                return _precacheable;
            }
            set
            {
                Layer.Config.MarkChanged();
                _precacheable = value;
            }
        }

        public bool Privatize
        {
            get { return _privatize; }
            set
            {
                Layer.Config.MarkChanged();
                _privatize = value;
            }
        }

        public bool SystemFile
        {
            get { return _system; }
            set
            {
                Layer.Config.MarkChanged();
                _system = value;
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// If MD5 creation fails, the error is only traced. Hashes are then left null, because
        /// _ComputeHashIf skips hashing when s_md5 is null.
        /// </summary>
        static VirtualFileNode()
        {
            try
            {
                s_md5 = new MD5CryptoServiceProvider();
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Unable to initialize MD5: {0}\n{1}", e.Message, e.StackTrace));
            }
        }
        internal VirtualFileNode(VirtualDirNode nodeParent, string name,
            VirtualNodeIsolation? isolation = null, bool? readOnly = null, bool? hide = null,
            DateTime? created = null, DateTime? modified = null, bool upgradeable = true, bool privatize = false,
            bool system = false,
            bool? precacheable = null)
            : base(nodeParent.Layer, nodeParent, name, isolation ?? VirtualNodeIsolation.Full, readOnly, hide, created, modified)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("File must have non-empty name");
            }

            // Files may keep Full or Hide isolation. Defaulted survives only when the parent
            // directory is not Full. For example, Defaulted under a Full parent is traced and
            // forced to Full, and any other mode is forced to Full as well.
            if (Isolation != VirtualNodeIsolation.Full && Isolation != VirtualNodeIsolation.Hide)
            {
                if (Isolation != VirtualNodeIsolation.Defaulted || (Isolation == VirtualNodeIsolation.Defaulted && nodeParent.Isolation == VirtualNodeIsolation.Full))
                {
                    Trace.WriteLine(string.Format(
                        "Changing invalid isolation '{0}' for file node with path '{1}' to Full isolation",
                        Isolation, Path.Combine(nodeParent.GetFullPath(), name)));
                    Isolation = VirtualNodeIsolation.Full;
                }
            }
            // The file inherits its parent directory's filesystem. The parent must therefore
            // already belong to one.
            _filesystem = nodeParent.Filesystem;

            _upgradeable = upgradeable;
            _privatize = privatize;
            _system = system;
            _precacheable = precacheable;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Disposing releases only the data backend. Stream-backed data closes its stream, and the
        /// other backends hold nothing to release.
        /// </summary>
        public void Dispose()
        {
            if (_filedata != null) {
                _filedata.Dispose();
                _filedata = null;
            }
        }

        /// <summary>
        /// Returns the information required to extract this file from an SVM file.
        /// </summary>
        /// <param name="offset">Offset into VM payload file where source data can be found.</param>
        /// <param name="size">Size of source data in VM payload file.</param>
        public void GetFileSvmInfo(out long offset, out long size)
        {
            // Only SVM-backed data can supply an offset and size. Disk- and stream-backed data
            // throw from GetSourceSvm, and a node with no data throws here.
            if (_filedata != null) {
                //  Seed and hash are ignored.
                _filedata.GetSourceSvm(out offset, out size, out var seed, out var hash, out var isPE, out var config);
            } else {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A null configuration falls back to this layer's config. That config's BackingStream is
        /// later read at payloadOffset plus BackingStreamOffset.
        /// </summary>
        public void SetSourceSvm(long payloadOffset, long compressedSize, long fullSize, int seed, byte[] hash, bool? isPe, Configuration configuration)
        {
            _filedata?.Dispose();

            _filedata = new SvmBackedFile(payloadOffset, compressedSize, fullSize, seed, configuration ?? Layer.Config, hash, isPe);
        }

        /// <summary>
        /// A non-empty path must be rooted. Passing null or empty disposes the current data and
        /// leaves the node with none.
        /// </summary>
        public void SetSourcePath(string sourcePath, byte[] hash = null, bool? isPE = null)
        {
            if (!string.IsNullOrEmpty(sourcePath) && !Path.IsPathRooted(sourcePath))
            {
                throw new ArgumentException("Must specify absolute path.");
            }

            // After disposal, no data stays referenced if sourcePath is empty.
            if (_filedata != null) { _filedata.Dispose(); _filedata = null; }
            if (!string.IsNullOrEmpty(sourcePath))
            {
                _filedata = new FileBackedData(Layer.Config, sourcePath, hash, isPE);
            }
        }
        /// <summary>
        /// The new backend hashes the stream and checks it for PE at once, unless hash and isPe are
        /// supplied, and it takes ownership of stm.
        /// </summary>
        public void SetSourceStream(Stream stm, byte[] hash = null, bool? isPe = null)
        {
            if (_filedata != null) { _filedata.Dispose(); }
            _filedata = new StreamBackedFile(stm, hash, isPe);
        }

        /// <summary>
        /// This makes this node's data match nodeSource's by rebuilding the same kind of backend
        /// rather than sharing the object. When the source is a symbolic link, its SourcePath is
        /// checked and the node otherwise receives an empty stream. Stream data is copied through
        /// CreateStream, so each node owns a separate stream. For SVM data, copyConfig keeps the
        /// source's configuration and backing stream; otherwise this layer's config is used. If the
        /// source has no data, nothing changes.
        /// </summary>
        public void SetSameSourceAs(VirtualFileNode nodeSource, bool copyConfig = false)
        {
            if (nodeSource.SymbolicLink != null)
            {
                if (!string.IsNullOrEmpty(nodeSource.SourcePath))
                {
                    SetSourcePath(nodeSource.SourcePath);
                }
                else
                {
                    SetSourceStream(new MemoryStream());
                }
            }
            else if (nodeSource._filedata is SvmBackedFile)
            {
                nodeSource._filedata.GetSourceSvm(out var offset, out var cs, out var seed, out var hash, out var isPE, out var config);
                // The full size comes from nodeSource.FileSize, because GetSourceSvm reports only
                // the compressed size.
                SetSourceSvm(offset, cs, nodeSource.FileSize, seed, hash, isPE, copyConfig ? config : null);
            }
            else if (nodeSource._filedata is FileBackedData) {
                SetSourcePath(nodeSource.SourcePath, nodeSource.FileHash, nodeSource.IsPE);
            } else if (nodeSource._filedata is StreamBackedFile) {
                SetSourceStream(nodeSource._filedata.CreateStream(), nodeSource.FileHash, nodeSource.IsPE);
            } else if (nodeSource._filedata != null) {
                throw new ArgumentException("Unknown node source file type.");
            }
        }

        /// <summary>
        /// This clears the link, the attributes and the data reference. The data object is dropped
        /// without being disposed.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            _symbolicLink = null;
            _codeSigningAttributes = null;
            _filedata = null;
        }

        /// <summary>
        /// The source's flags and data are copied into dst, which must be a VirtualFileNode.
        /// copyFileSystemStreams is passed on as SetSameSourceAs's copyConfig. Precacheable is read
        /// through its getter, so an undecided value may be computed from this node's data first.
        /// </summary>
        public void CopyNodeMembers(VirtualNode dst, bool copyFileSystemStreams)
        {
            VirtualFileNode fiCopy = dst as VirtualFileNode;
            if (fiCopy == null)
            {
                throw new ArgumentException("mismatched type");
            }

            base.CopyNodeMembers(fiCopy);
            fiCopy.SymbolicLink = SymbolicLink;
            fiCopy.CodeSigningAttributes = CodeSigningAttributes;
            fiCopy.Upgradeable = Upgradeable;
            fiCopy.Privatize = Privatize;
            fiCopy.SystemFile = SystemFile;
            fiCopy.Precacheable = Precacheable;
            fiCopy.SetSameSourceAs(this, copyFileSystemStreams);
        }
        /// <summary>
        /// This behaves like the two-argument overload with copyFileSystemStreams set to true, so
        /// SVM copies keep the source configuration.
        /// </summary>
        public override void CopyNodeMembers(VirtualNode dst)
        {
            VirtualFileNode fiCopy = dst as VirtualFileNode;
            if (fiCopy == null)
            {
                throw new ArgumentException("mismatched type");
            }

            base.CopyNodeMembers(fiCopy);
            fiCopy.SymbolicLink = SymbolicLink;
            fiCopy.CodeSigningAttributes = CodeSigningAttributes;
            fiCopy.Upgradeable = Upgradeable;
            fiCopy.Privatize = Privatize;
            fiCopy.SystemFile = SystemFile;
            fiCopy.Precacheable = Precacheable;
            fiCopy.SetSameSourceAs(this, true);
        }

        #endregion

        #region Save
        /// <summary>
        /// Flags that default to false are written only when true, while upgradeable and
        /// precacheable are always written. The source path is stored relative to the layer config,
        /// and Read makes it absolute again.
        /// </summary>
        internal override void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            SaveAttribs(writer);

            if (SymbolicLink != null)
            {
                writer.WriteAttributeString("symbolicLink", SymbolicLink);
            }
            if (_codeSigningAttributes != null && _codeSigningAttributes.Count > 0)
            {
                writer.WriteAttributeString("macCodeSigningAttributes", Convert.ToBase64String(MacCodeSigningAttributes.Encode(_codeSigningAttributes)));
            }

            writer.WriteAttributeString("upgradeable", Upgradeable.ToString());
            // This writes the possibly computed value, so an undecided Precacheable is saved as a
            // concrete true or false.
            writer.WriteAttributeString("precacheable", (Precacheable ?? false).ToString());
            if (Privatize) { writer.WriteAttributeString("privatize", Privatize.ToString()); }
            if (SystemFile) { writer.WriteAttributeString("system", SystemFile.ToString()); }
            if (!string.IsNullOrEmpty(SourcePath))
            {
                writer.WriteAttributeString("source", Layer.Config.GetRelativePath(SourcePath));
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// This extends the base attributes with the file-specific ones. A missing upgradeable
        /// means true, a missing privatize or system means false, and a missing precacheable stays
        /// null. Any present value must parse as a bool, or bool.Parse throws.
        /// </summary>
        internal static Dictionary<string, object> ReadAttribs(XmlTextReader reader)
        {
            Dictionary<string, object> attribs = VirtualNode.ReadAttribs(reader);
            string upgradeable = reader.GetAttribute("upgradeable");
            string precacheable = reader.GetAttribute("precacheable");
            string privatize = reader.GetAttribute("privatize");
            string system = reader.GetAttribute("system");

            attribs.Add("upgradeable", string.IsNullOrEmpty(upgradeable) || bool.Parse(upgradeable));
            attribs.Add("precacheable", !string.IsNullOrEmpty(precacheable) ? bool.Parse(precacheable) : (bool?)null);
            attribs.Add("privatize", !string.IsNullOrEmpty(privatize) && bool.Parse(privatize));
            attribs.Add("system", !string.IsNullOrEmpty(system) && bool.Parse(system));
            attribs.Add("source", reader.GetAttribute("source"));

            attribs.Add("symbolicLink", reader.GetAttribute("symbolicLink"));
            attribs.Add("macCodeSigningAttributes", reader.GetAttribute("macCodeSigningAttributes"));
            return attribs;
        }

        internal static VirtualFileNode Read(VirtualContainerNode parent, XmlTextReader reader)
        {
            Dictionary<string, object> attribs = ReadAttribs(reader);

            VirtualFileNode fi = new VirtualFileNode((VirtualDirNode)parent,
                (string)attribs["name"], (VirtualNodeIsolation)attribs["isolation"], (bool)attribs["readOnly"], (bool)attribs["hide"],
                (DateTime?)attribs["created"], (DateTime?)attribs["modified"], (bool)attribs["upgradeable"],
                (bool)attribs["privatize"], (bool)attribs["system"], (bool?)attribs["precacheable"]);

            string sSource = (string)attribs["source"];

            // UnixMode is set before the symbolic-link checks below so they can see it.
            fi.UnixMode = (int?)attribs["unixMode"];

            fi.SymbolicLink = (string)attribs["symbolicLink"];
            string macCodeSigningAttributesBase64 = (string)attribs["macCodeSigningAttributes"];
            if (macCodeSigningAttributesBase64 != null)
            {
                fi.CodeSigningAttributes = MacCodeSigningAttributes.DecodeXml(macCodeSigningAttributesBase64);
            }
            // A symbolic link may carry neither code-signing attributes nor a unixMode. Either
            // combination is rejected as invalid data.
            if (fi.SymbolicLink != null && fi.CodeSigningAttributes.Count > 0)
            {
                throw new InvalidDataException("Symbolic links cannot contain code signing attributes.");
            }
            if (fi.SymbolicLink != null && fi.UnixMode.HasValue)
            {
                throw new InvalidDataException("Symbolic links cannot contain unixMode.");
            }

            if (!string.IsNullOrEmpty(sSource))
            {
                fi.SetSourcePath(fi.Layer.Config.GetAbsolutePathIf(sSource));
            }

            // The loop skips any content inside the File element until the end tag at the
            // element's own depth, leaving the reader on that end tag.
            if (!reader.IsEmptyElement)
            {
                int nDepth = reader.Depth;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == nDepth)
                    {
                        break;
                    }
                }
            }
            return fi;
        }
        #endregion

        #region Static Helpers
        /// <summary>
        /// Only .dll names are accepted, compared case-insensitively. The last four characters are
        /// replaced, so "a.dll" becomes "a.prv".
        /// </summary>
        public static string PrivatizeFileName(string name)
        {
            if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Only DLL files can be privatized");
            }
            return name.Substring(0, name.Length - 4) + ".prv";
        }

        /// <summary>
        /// This reverses PrivatizeFileName for .prv names, so "a.prv" becomes "a.dll". Any other
        /// name is returned unchanged.
        /// </summary>
        public static string UnprivatizeFileName(string name)
        {
            if (name.EndsWith(".prv", StringComparison.OrdinalIgnoreCase))
            {
                return name.Substring(0, name.Length - 4) + ".dll";
            }
            return name;
        }

        #endregion

        #region FileData classes

        /// <summary>
        /// The base class for the three data backends. It caches the MD5 hash and the PE flag once
        /// known, either passed in by the creator or computed lazily from a stream.
        /// </summary>
        private abstract class PFileData : IDisposable
        {
            protected byte[] _hash;
            protected bool? _isPE;

            public abstract Stream CreateStream(bool shortLiving = false);
            public abstract string SourcePath { get; }
            public abstract long FileSize { get; }
            public abstract void GetSourceSvm(out long offset, out long compressedSize, out int seed, out byte[] hash, out bool? isPe, out Configuration config);

            public abstract void Dispose();

            /// <summary>
            /// The shared MD5 instance is locked while hashing. The stream position is restored in
            /// finally, so callers keep their place even if hashing throws.
            /// </summary>
            protected void _ComputeHashIf(Stream stm)
            {
                if (_hash == null && s_md5 != null) {
                    var iOriginalPos = stm.Position;
                    try {
                        stm.Position = 0;
                        lock (s_md5) {
                            _hash = s_md5.ComputeHash(stm);
                        }
                    } finally {
                        stm.Position = iOriginalPos;
                    }
                }
            }

            /// <summary>
            /// This runs PE.IsPE from position 0 and then restores the caller's position. It does
            /// nothing once _isPE has a value.
            /// </summary>
            protected void _GetIsPEIf(Stream stm)
            {
                if (!_isPE.HasValue) {
                    var iOriginalPos = stm.Position;
                    stm.Position = 0;

                    _isPE = PE.IsPE(stm);

                    stm.Position = iOriginalPos;
                }
            }

            /// <summary>
            /// A short-lived stream is opened and disposed just to compute a missing hash. The
            /// result can still be null if MD5 is unavailable.
            /// </summary>
            public byte[] FileHash {
                get {
                    if (_hash == null) {
                        using (var stm = CreateStream(true)) {
                            _ComputeHashIf(stm);
                        }
                    }
                    return _hash;
                }
            }
            public bool IsPE {
                get {
                    if (!_isPE.HasValue) {
                        using (var stm = CreateStream(true)) {
                            _GetIsPEIf(stm);
                        }
                    }
                    return _isPE.Value;
                }
            }
        }

        /// <summary>
        /// Data read from a path, or from the configuration's FileSourceStreamFactory when one is
        /// set.
        /// </summary>
        private class FileBackedData : PFileData
        {
            private string _sourcePath = null;
            private readonly Configuration _sourceConfig;

            public FileBackedData(Configuration sourceConfig, string sSourcePath, byte[] aHash, bool? fIsPE)
            {
                _sourceConfig = sourceConfig;
                _sourcePath = sSourcePath;
                _hash = aHash;
                _isPE = fIsPE;
            }

            /// <summary>
            /// The factory takes priority over the disk file, and a null result from it throws.
            /// Without a factory, the file is opened read-only and shares ReadWrite so other
            /// writers are not blocked. A missing file throws.
            /// </summary>
            public override Stream CreateStream(bool shortLiving = false)
            {
                var sourceFactory = _sourceConfig.FileSourceStreamFactory;

                if (sourceFactory != null) {
                    return sourceFactory(_sourcePath) ?? throw new InvalidOperationException("The file source factory returned no stream.");
                } else if (LongFile.FileExists(_sourcePath)) {
                    return LongFile.Open(_sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                throw new Exception(string.Format(Resources.FileNotFound1, _sourcePath));
            }
            #region PFileData Members

            public override string SourcePath
            {
                get { return _sourcePath; }
            }

            public override long FileSize
            {
                get
                {
                    // With a factory, the size can only be learned by opening a stream and reading
                    // its Length.
                    if (_sourceConfig.FileSourceStreamFactory != null) {
                        using (var source = CreateStream(true)) {
                            return source.Length;
                        }
                    }

                    return LongFile.GetFileSize(_sourcePath);
                }
            }

            public override void GetSourceSvm(out long offset, out long compressedSize, out int seed, out byte[] hash, out bool? isPe, out Configuration config)
            {
                throw new NotImplementedException();
            }

            #endregion

            public override void Dispose()
            {
                // nothing to dispose
            }
        }

        /// <summary>
        /// Data stored as a region of the configuration's backing stream. The region may be
        /// compressed, and when compressed it is passed through EncryptStream keyed by _seed.
        /// </summary>
        private class SvmBackedFile : PFileData
        {
            private readonly long payloadOffset;
            private readonly long _compressedSize;
            private readonly long _lFullSize;
            private readonly Configuration _config;

            private readonly int _seed;
            public SvmBackedFile(long lPayloadOffset, long lCompressedSize, long lFullSize, int seed, Configuration config, byte[] hash, bool? isPe)
            {
                payloadOffset = lPayloadOffset;
                _compressedSize = lCompressedSize;
                _lFullSize = lFullSize;
                _seed = seed;
                _config = config;
                _hash = hash;
                _isPE = isPe;
            }

            public override Stream CreateStream(bool shortLiving = false)
            {
                // Seeking the shared backing stream means every call moves that stream's position.
                _config.BackingStream.Position = payloadOffset + _config.BackingStreamOffset;
                Stream stm;
                // A short-lived request for a payload under 100 * 1024 * 1024 compressed bytes
                // (104,857,600) is decompressed into memory. Anything larger, or any request that
                // is not short-lived, goes to a TempFileStream.
                if (shortLiving && _compressedSize < 100 * 1024 * 1024)
                {
                    stm = new MemoryStream();
                }
                else
                {
                    stm = new TempFileStream();
                }
                // With CompressPayload, the bytes flow through EncryptStream with the seed into an
                // Inflater that writes into stm. Otherwise they are copied unchanged. Either way,
                // exactly _compressedSize bytes are read.
                if (_config.VirtualMachine.CompressPayload)
                {
                    using (var encStm = new EncryptStream(new InflatorOutputStream(stm, new Inflater(false)), _seed)) {
                        Util.CopyStream(_config.BackingStream, encStm, (uint)_compressedSize);
                    }
                } else {
                    Util.CopyStream(_config.BackingStream, stm, (uint)_compressedSize);
                }

                // Each extraction fills the cached hash and PE flag if they are still unknown,
                // before the stream is rewound for the caller.
                _ComputeHashIf(stm);
                _GetIsPEIf(stm);
                stm.Position = 0;
                return stm;
            }
            #region PFileData Members

            public override string SourcePath
            {
                get { return string.Empty; }
            }

            public override long FileSize
            {
                get { return _lFullSize; }
            }

            /// <summary>
            /// Reading FileHash and IsPE here may extract the payload once to compute them.
            /// </summary>
            public override void GetSourceSvm(out long offset, out long compressedSize, out int seed, out byte[] hash, out bool? isPe, out Configuration config)
            {
                offset = payloadOffset;
                compressedSize = _compressedSize;
                seed = _seed;
                hash = FileHash;
                isPe = IsPE;
                config = _config;
            }
            #endregion


            public override void Dispose()
            {
                // nothing to dispose
            }
        }

        /// <summary>
        /// Data held in a caller-supplied stream, which this object owns and disposes.
        /// </summary>
        private class StreamBackedFile : PFileData
        {
            private Stream _stm;

            public StreamBackedFile(Stream stm, byte[] hash, bool? isPe)
            {
                _hash = hash;
                _isPE = isPe;
                // The hash and PE flag are computed immediately from the supplied stream, unless
                // the creator passed them in.
                _ComputeHashIf(stm);
                _GetIsPEIf(stm);
                _stm = stm;
            }

            /// <summary>
            /// Each call copies the whole held stream into a new TempFileStream. Callers may
            /// dispose their copy without affecting _stm.
            /// </summary>
            public override Stream CreateStream(bool shortLiving = false)
            {
                _stm.Position = 0;
                var ts = new TempFileStream();
                Util.CopyStream(_stm, ts);
                ts.Position = 0;
                return ts;
            }
            #region PFileData Members

            public override string SourcePath {
                get { return string.Empty; }
            }

            public override long FileSize
            {
                get { return _stm.Length; }
            }

            public override void GetSourceSvm(out long lOffset, out long lCompressedSize, out int iSeed, out byte[] hash, out bool? isPe, out Configuration config)
            {
                throw new NotImplementedException();
            }

            #endregion

            public override void Dispose()
            {
                _stm.Dispose();
            }
        }
        #endregion
    }
}
