/*
 * Virtual file node whose content comes from one interchangeable backing: a payload region in the
 * configuration's backing stream, an absolute disk path, or a supplied stream. The PFileData
 * subclasses all expose a stream, size, source path and a lazily computed MD5 hash and PE flag,
 * which are cached once computed or when a caller passes them in. Each SetSource call disposes the
 * previous backing before installing a new one. SetSameSourceAs and CopyNodeMembers copy the
 * backing between nodes, and Save and Read map the flags and the disk path to File element
 * attributes.
 */
namespace Braretro.Common.Config
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.IO;
    using Braretro.Common.Logging;
    using Braretro.Common.Utility;
    using ICSharpCode.SharpZipLib.Zip.Compression;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
    using Braretro.Common.Utility.Compress.Zip.Compression.Streams;
    using Braretro.Common.Config.Properties;
    using System.Xml;

    public class VirtualFileNode : VirtualNode, IDisposable
    {
        // statics
        static MD5CryptoServiceProvider s_md5;

        /// <summary>
        /// Length of an MD5 digest in bytes.
        /// </summary>
        public const int HashSize = 16;

        static VirtualFileNode()
        {
            try
            {
                s_md5 = new MD5CryptoServiceProvider();
            } 
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to initialize MD5: {0}\n{1}", e.Message, e.StackTrace);
            }
        }

        public long FileSize
        {
            get
            {
                // A node with no backing reports 0; a disk-backed node asks the file system on
                // every call.
                return _filedata == null ? 0 : _filedata.FileSize;
            }
        }

        public byte[] FileHash
        {
            get
            {
                // Reading this may open and read the whole content once, when no hash was supplied
                // or computed yet.
                return _filedata == null ? null : _filedata.FileHash;
            }
        }

        public bool IsPE
        {
            get
            {
                return _filedata != null && _filedata.IsPE;
            }
        }

        public string SourcePath
        {
            get
            {
                // Only disk-backed content has a path; payload- and stream-backed nodes return the
                // empty string, so Save writes a source attribute only for disk-backed files.
                return _filedata == null ? string.Empty : _filedata.SourcePath;
            }
        }

        public void Dispose()
        {
            // The backing is disposed and dropped, so afterwards the node behaves as having no
            // content.
            if (_filedata != null) _filedata.Dispose();
            _filedata = null;
        }

        // inner-classes, data source for files
        abstract class PFileData : IDisposable
        {
            /// <summary>
            /// Preset by a constructor when the caller already knows the hash; otherwise filled on
            /// first use.
            /// </summary>
            protected byte[] _hash = null; // first time it calls get filehash
            protected bool? _isPE;

            public abstract Stream GetStream(bool shortLiving = false);

            public abstract string SourcePath { get; }

            public abstract long FileSize { get; }


            public byte[] FileHash
            {
                get
                {
                    // Opens a short-living stream only to hash it and disposes it straight after;
                    // for payload-backed data GetStream already fills _hash while it builds the
                    // stream.
                    if (_hash == null)
                    {
                        using (Stream stm = GetStream(true))
                        {
                            _ComputeHashIf(stm);
                        }
                    }
                    return _hash;
                }
            }

            public bool IsPE
            {
                get
                {
                    if (_isPE == null)
                    {
                        using (Stream stm = GetStream(true))
                        {
                            _GetIsPEIf(stm);
                        }
                    }
                    // _GetIsPEIf always sets _isPE when it was null, so Value does not throw here.
                    return _isPE.Value;
                }
            }

            /// <summary>
            /// Only payload-backed data can answer this; the disk and stream backings throw
            /// NotImplementedException.
            /// </summary>
            public abstract void GetSourceSvm(out long offset, out long compressedSize, out int seed, out byte[] hash, out bool? isPe, out Configuration config);

            public abstract void Dispose();

            // helpers

            protected void _ComputeHashIf(Stream stm)
            {
                if (_hash == null && VirtualFileNode.s_md5 != null)
                {

                    // The position is saved and restored so a caller already holding the stream
                    // keeps its place; the stream must be seekable.
                    long lPos = stm.Position;
                    stm.Position = 0;

                    // compute file hash if required and possible
                    _hash = VirtualFileNode.s_md5.ComputeHash(stm);
                    stm.Position = lPos; // replace position
                }
            }

            protected void _GetIsPEIf(Stream stm)
            {
                if (_isPE == null)
                {
                    long lPos = stm.Position;
                    stm.Position = 0;

                    // The result is cached and never recomputed for this backing.
                    _isPE = PelvaZa.Core.Images.PE.PE.IsPE(stm);
                    stm.Position = lPos; // replace position
                }
            }
        }

        // svm backed data
        class SvmBackedFile : PFileData
        {
            /// <summary>
            /// payloadOffset is relative to the configuration's BackingStreamOffset;
            /// _compressedSize is the number of bytes read from the backing stream and _lFullSize
            /// the size reported to callers.
            /// </summary>
            long payloadOffset, _compressedSize, _lFullSize;
            int _seed;
            Configuration _config;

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

            public override Stream GetStream(bool shortLiving = false)
            {
                Stream stmFile;

                // This moves the shared backing stream's position: an offset of 4096 with
                // BackingStreamOffset 512 seeks to 4608.
                _config.BackingStream.Position = payloadOffset + _config.BackingStreamOffset;
                // The choice uses the compressed size: a short-living request for 50 MiB goes to
                // memory, while 150 MiB, or any request that is not short-living, goes to a
                // temporary file. The limit is 104,857,600 bytes.
                if (shortLiving && _compressedSize < 100 * 1024 * 1024) stmFile = new MemoryStream();
                else stmFile = new TempFileStream();

                // Copy data
                if (_config.VirtualMachine.CompressPayload)
                {
                    // Payload bytes pass through EncryptStream with the stored seed and then
                    // through the inflater before landing in stmFile.
                    using (EncryptStream estm = new EncryptStream(new InflatorOutputStream(stmFile, new Inflater(false)), _seed))
                    {
                        // The size is cast to uint, so a payload is read as at most a 32-bit
                        // unsigned count of bytes.
                        Util.CopyStream(_config.BackingStream, estm, (uint)_compressedSize); ;
                    }
                }
                else
                {
                    Util.CopyStream(_config.BackingStream, stmFile, (uint)_compressedSize);
                }
                // It's a new file, Compute the hash and also determine if it is a PE
                _ComputeHashIf(stmFile);
                _GetIsPEIf(stmFile);

                // Rewound because the copy and the hash steps leave the position at or near the
                // end.
                stmFile.Position = 0;
                return stmFile;
            }

            public override string SourcePath
            {
                get { return string.Empty; }
            }

            public override long FileSize
            {
                get { return _lFullSize; }
            }

            public override void GetSourceSvm(out long offset, out long compressedSize, out int seed, out byte[] hash, out bool? isPe, out Configuration config)
            {
                offset = payloadOffset;
                compressedSize = _compressedSize;
                seed = _seed;
                // Reading FileHash and IsPE here may decompress the payload once when they are not
                // cached yet.
                hash = this.FileHash;
                isPe = this.IsPE;
                config = _config;
            }

            public override void Dispose() { }
        }

        // file-backed data
        class FileBackedData : PFileData
        {
            string _sourcePath;

            public FileBackedData(string sSourcePath, byte[] aHash, bool? fIsPE)
            {
                _sourcePath = sSourcePath;
                _hash = aHash;
                _isPE = fIsPE;
            }

            public override Stream GetStream(bool shortLiving = false)
            {
                // Opened read-only with FileShare.ReadWrite so other handles may keep the file
                // open for writing; shortLiving has no effect, and a missing file raises a plain
                // Exception with the resource message.
                if (LongFile.FileExists(_sourcePath)) return LongFile.Open(_sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                throw new Exception(string.Format(Resources.FileNotFound1, _sourcePath));
            }

            public override string SourcePath
            {
                get { return _sourcePath; }
            }

            public override long FileSize
            {
                // The size is not cached, so it follows the file on disk.
                get { return LongFile.GetFileSize(_sourcePath); }
            }

            public override void GetSourceSvm(out long lOffset, out long lCompressedSize, out int iSeed, out byte[] hash, out bool? isPe, out Configuration config)
            {
                // illegal - we can't get a svm-source if we don't have one
                throw new NotImplementedException();
            }

            public override void Dispose() { }
        }

        // stream-backed
        class StreamBackedFile : PFileData
        {
            Stream _stm;

            public StreamBackedFile(Stream stm, byte[] hash, bool? isPe)
            {
                _hash = hash;
                _isPE = isPe;
                // Hash and PE flag are taken from the given stream at once unless supplied, with
                // its position restored; the backing then owns the stream.
                _ComputeHashIf(stm);
                _GetIsPEIf(stm);

                _stm = stm;
            }

            public override Stream GetStream(bool shortLiving = false)
            {
                // Each call copies the whole source into a new TempFileStream, so a caller
                // disposing its stream leaves the source intact; shortLiving has no effect.
                _stm.Position = 0;
                TempFileStream stmRes = new TempFileStream();
                Util.CopyStream(_stm, stmRes);
                stmRes.Position = 0;
                return stmRes;
            }

            public override string SourcePath
            {
                get { return string.Empty; }
            }

            public override long FileSize
            {
                get { return _stm.Length; }
            }

            public override void GetSourceSvm(out long lOffset, out long lCompressedSize, out int iSeed, out byte[] hash, out bool? isPe, out Configuration config)
            {
                // illegal - we can't get a svm-source if we don't have one
                throw new NotImplementedException();
            }

            public override void Dispose()
            {
                // This disposes the stream handed to SetSourceStream.
                _stm.Dispose();
            }
        }

        // props
        PFileData _filedata = null;

        public Stream GetStream()
        {
            return _filedata == null ? null : _filedata.GetStream();
        }

        public Stream GetStream(bool shortLiving)
        {
            return _filedata == null ? null : _filedata.GetStream(shortLiving);
        }

        VirtualFilesystem _filesystem = null;

        public VirtualFilesystem Filesystem
        {
            get { return _filesystem; }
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

        bool _upgradeable = false;

        public bool Upgradeable
        {
            get { return _upgradeable; }
            // Each of these flag setters marks the configuration changed, including when called
            // from the constructor.
            set { Config.MarkChanged(); _upgradeable = value; }
        }


        bool _privatize = false;

        public bool Privatize
        {
            get { return _privatize; }
            set { Config.MarkChanged(); _privatize = value; }
        }

        bool _system = false;

        public bool SystemFile
        {
            get { return _system; }
            set { Config.MarkChanged(); _system = value; }

        }

        public const string NodeName = "File";

        /// <summary>
        /// Works only for payload-backed content: disk- and stream-backed content throws from
        /// GetSourceSvm, and no content throws here. As a side effect the hash and PE flag get
        /// computed.
        /// </summary>
        public void GetFileSvmInfo(out long offset, out long size)
        {
            if (_filedata != null)
            {
                int seed;
                byte[] hash;
                bool? isPe;
                Configuration configurationSource;

                _filedata.GetSourceSvm(out offset, out size, out seed, out hash, out isPe, out configurationSource);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A null configuration means this node's own Config; the payload is not read until a
        /// stream, hash or PE check is requested.
        /// </summary>
        public void SetSourceSvm(long payloadOffset, long compressedSize, long fullSize, int seed, byte[] hash, bool? isPe, Configuration configuration)
        {
            // forget any old backing
            if (_filedata != null) _filedata.Dispose();

            // assign new
            _filedata = new SvmBackedFile(payloadOffset, compressedSize, fullSize, seed, configuration != null ? configuration : Config, hash, isPe);
        }

        public void SetSourcePath(string sourcePath, byte[] hash = null, bool? isPE = null)
        {
            // The path check comes before the old backing is disposed, so a relative path leaves
            // the current content untouched; a null or empty path clears the content.
            if (!string.IsNullOrEmpty(sourcePath) && !System.IO.Path.IsPathRooted(sourcePath)) throw new ArgumentException("Must specify absolute path.");
            // assign file path
            // forget any old backing
            if (_filedata != null) _filedata.Dispose();

            if (!string.IsNullOrEmpty(sourcePath)) _filedata = new FileBackedData(sourcePath, hash, isPE);
            else _filedata = null;
        }

        public void SetSourceStream(Stream stm, byte[] hash = null, bool? isPe = null)
        {
            // forget any old backing
            if (_filedata != null) _filedata.Dispose();

            // The node takes ownership of stm and disposes it when its backing is replaced or the
            // node is disposed.
            _filedata = new StreamBackedFile(stm, hash, isPe);
        }

        public void SetSameSourceAs(VirtualFileNode nodeSource, bool copyConfig = false)
        {
            // When the source has no content, none of the branches runs and this node keeps its
            // current backing.
            if (nodeSource._filedata is SvmBackedFile)
            {
                long offset, size;
                int seed;
                byte[] hash;
                bool? isPe;
                Configuration config;

                nodeSource._filedata.GetSourceSvm(out offset, out size, out seed, out hash, out isPe, out config);

                // Both nodes then point at the same payload region. With copyConfig false it is
                // read from this node's configuration, with true from the source's.
                SetSourceSvm(offset, size, nodeSource.FileSize, seed, hash, isPe, copyConfig ? config : null);
            }
            else if (nodeSource._filedata is FileBackedData)
            {
                // The path is shared, and the source's hash and PE flag go along, which may read
                // the source file once if they are not cached.
                SetSourcePath(nodeSource.SourcePath, nodeSource.FileHash, nodeSource.IsPE);
            }
            else if (nodeSource._filedata is StreamBackedFile)
            {
                // GetStream hands over a fresh temporary copy, so each node owns and disposes its
                // own stream.
                SetSourceStream(nodeSource._filedata.GetStream(), nodeSource.FileHash, nodeSource.IsPE);
            }
            else if (nodeSource._filedata != null) // should be never
            {
                throw new ArgumentException("Unknown node source file type.");
            }
        }


        // ctor
        VirtualFileNode(VirtualDirNode parent,
                string name, 
                VirtualNodeIsolation? isolation,
                bool? readOnly,
                bool? hide,
                DateTime? created,
                DateTime? modified,
                bool upgradeable = false,
                bool privatize = false,
                bool system = false)
            : base(parent.Config, parent, name, isolation, readOnly, hide, created, modified)
        {
            // Kept so files and directories below a filesystem can reach it without walking the
            // tree.
            _filesystem = parent.Filesystem; // the nearest (immediate) parent in the tree that is a filesystem object. Files and directories "below" here are all in the same filesystem
            
            // props
            Upgradeable = upgradeable;
            Privatize = privatize;
            SystemFile = system;
        }

        // clear All
        public override void Clear()
        {
            base.Clear();
            // This only detaches the backing, so the node reports no content; Dispose is the call
            // that disposes it.
            _filedata = null;
        }

        /// <summary>
        /// copyFileSystemStreams is passed as copyConfig, so payload-backed copies keep reading the
        /// source's configuration only when it is true.
        /// </summary>
        public void CopyNodeMembers(VirtualNode dst, bool copyFileSystemStreams)
        {
            VirtualFileNode dstFile = dst as VirtualFileNode;
            if (dstFile == null) throw new ArgumentException("mismatched type");

            base.CopyNodeMembers(dstFile);   // copy props

            dstFile.Upgradeable = Upgradeable;
            dstFile.Privatize = Privatize;
            dstFile.SystemFile = SystemFile;

            dstFile.SetSameSourceAs(this, copyFileSystemStreams); // copy a way of pulling the source
        }

        public override void CopyNodeMembers(VirtualNode dst)
        {
            VirtualFileNode dstFile = dst as VirtualFileNode;
            if (dstFile == null) throw new ArgumentException("mismatched type");

            base.CopyNodeMembers(dstFile);   // copy props

            dstFile.Upgradeable = Upgradeable;
            dstFile.Privatize = Privatize;
            dstFile.SystemFile = SystemFile;

            // This override always passes true, so a payload-backed copy keeps reading from the
            // source node's configuration.
            dstFile.SetSameSourceAs(this, true); // copy a way of pulling the source
        }


        internal override void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(NodeName);
            SaveAttribs(writer);

            // upgradeable is always written; privatize and system only when true, matching their
            // false defaults on reading.
            writer.WriteAttributeString("upgradeable", Upgradeable.ToString());
            if (Privatize) writer.WriteAttributeString("privatize", Privatize.ToString());
            if (SystemFile) writer.WriteAttributeString("system", SystemFile.ToString());
            // The stored path is made relative to the configuration, and Read turns it back into
            // an absolute one.
            if (!string.IsNullOrEmpty(SourcePath)) writer.WriteAttributeString("source", Config.GetRelativePath(SourcePath));

            writer.WriteEndElement();
        }

        internal static new Dictionary<string, object> ReadAttribs(XmlTextReader reader)
        {
            Dictionary<string, object> dict = VirtualNode.ReadAttribs(reader);

            string sUpgradeable = reader.GetAttribute("upgradeable");
            string sPrivatize = reader.GetAttribute("privatize");
            string sSystem = reader.GetAttribute("system");
            string sourcePath = reader.GetAttribute("source");

            // && binds before ||, so a missing or empty attribute gives true, and otherwise the
            // parsed value is used: absent gives true, "False" gives false.
            dict.Add("upgradeable",!string.IsNullOrEmpty(sUpgradeable) && bool.Parse(sUpgradeable) || string.IsNullOrEmpty(sUpgradeable));
            dict.Add("privatize", !string.IsNullOrEmpty(sPrivatize) && bool.Parse(sPrivatize));
            dict.Add("system", !string.IsNullOrEmpty(sSystem) && bool.Parse(sSystem));
            dict.Add("source", sourcePath);
            return dict;
        }

        /// <summary>
        /// The parent must be a VirtualDirNode or the cast throws; the File element is not scanned
        /// for children.
        /// </summary>
        internal static VirtualFileNode Read(VirtualContainerNode parent, XmlTextReader reader)
        {
            Dictionary<string, object> attribs = ReadAttribs(reader);
            VirtualFileNode node = new VirtualFileNode((VirtualDirNode)parent,
                (string)attribs["name"],
                (VirtualNodeIsolation)attribs["isolation"],
                (bool)attribs["readOnly"],
                (bool)attribs["hide"],
                (DateTime?)attribs["created"],
                (DateTime?)attribs["modified"],
                (bool)attribs["upgradeable"],
                (bool)attribs["privatize"],
                (bool)attribs["system"]);

            // source path is processed last to (possibly) read in short file
            string sourcePath = (string)attribs["source"];
            if (!string.IsNullOrEmpty(sourcePath))
            {
                // Only the path is set, so hash and PE flag are computed later, on first use.
                node.SetSourcePath(node.Config.GetAbsolutePathIf(sourcePath), null, null);
            }
            return node;
        }
         

        /// <summary>
        /// PrivatizeFileName converts a filename like "mylib.dll" into "mylib.prv".
        /// </summary>
        public static string PrivatizeFileName(string name)
        {
            // The suffix check ignores case: "Foo.DLL" becomes "Foo.prv", and any name not ending
            // in .dll throws ArgumentException.
            if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                throw new System.ArgumentException("Only DLL files can be privatized");
            return name.Substring(0, name.Length - 4) + ".prv";
        }

        // The reverse of the above
        public static string UnprivatizeFileName(string name)
        {
            // "a.PRV" becomes "a.dll"; a name without the .prv suffix is returned as it is.
            if (name.EndsWith(".prv", StringComparison.OrdinalIgnoreCase)) 
                return name.Substring(0, name.Length-4) + ".dll";
            return name;
        }
    }
}
