/*
 * Converts a Configuration to a binary image and reads such an image back. On save, _WriteConfig
 * writes a signature, the schema version and a CRC header, then a tree of tagged records, most of
 * them length-prefixed and encrypted with a per-record seed. Meanwhile _SerializeFile streams each
 * distinct file content into a separate payload stream; contents are deduplicated by MD5 and
 * optionally deflated, and Save appends that stream after an alignment gap. On load, _LoadConfig
 * checks the header and CRC, and _LoadComplexTypeCore walks the records. It uses a collection bit,
 * per-item type tags and a context object (layer, directory, key, ProgId, shortcut folder) to
 * attach each item to its parent. Instance fields carry per-call state (the property bag, the
 * version read, the shim phase, the dedupe table, the ProgId maps), and the static helpers create
 * a new instance for every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Braretro.Common.Utility;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using PelvaZa.Config.Properties;
using PelvaZa.Core;
using PelvaZa.Core.Images.Icon;
using MessagesX2 = PelvaZa.Config.Messages;

namespace PelvaZa.Config
{
    /// <summary>
    /// One instance serves one Save or one Load. Fields such as _tblEmbeddedInfo, _properties,
    /// _version and _startupShimLoadComplete build up during that call and are never reset.
    /// </summary>
    public class ConfigStreamerBinary
    {
        #region Public Constants & Fields

        /// <summary>
        /// Six-byte signature that _WriteConfigHeader writes first and _LoadConfigHeader compares
        /// byte for byte. The Signature property can replace it per instance.
        /// </summary>
        private static byte[] s_abSignature = new byte[] { (byte)'x', (byte)'l', (byte)'a', (byte)'y', (byte)'e', (byte)'r' };
        /// <summary>
        /// Four-byte signature used by SaveSetupConfig and GetSetupConfigNoThrow. The header check
        /// compares every byte of whichever signature is set, so an image saved with one signature
        /// fails to load under the other.
        /// </summary>
        private static byte[] s_abSetupSignature = new byte[] { (byte)'x', (byte)'r', (byte)'e', (byte)'g' };

        /// <summary>
        /// Semantic content-validation version.
        /// </summary>
        public static int FileSourceContentValidationVersion => 1;

        /// <summary>
        /// When enabled, every file copied into the package is checked against its
        /// recorded hash and size, and any change is rejected.
        /// </summary>
        public bool VerifyFileSourceContents { get; set; }

        /// <summary>
        /// Semantic version for the unknown-system-layer compatibility contract.
        /// </summary>
        public static int UnknownSystemLayerReadVersion => 1;

        /// <summary>
        /// When enabled, unknown System! layers of a loaded image are kept
        /// instead of being dropped.
        /// </summary>
        public bool PreserveUnknownSystemLayers { get; set; }

        /// <summary>
        /// Semantic version of the native Mac filesystem metadata.
        /// </summary>
        public static int MacFilesystemMetadataVersion => 1;

        /// <summary>
        /// Semantic version of the Mach-O code-signing metadata inside native Mac
        /// filesystem metadata.
        /// </summary>
        public static int MacCodeSigningMetadataVersion => 2;

        /// <summary>
        /// Semantic version of child-directory persistence inside filesystem payloads.
        /// </summary>
        public static int MacDirectoryInheritanceVersion => 1;

        /// <summary>
        /// Semantic version of the native platform condition.
        /// </summary>
        public static int MacPlatformConditionVersion => 1;

        /// <summary>
        /// Semantic version of this reader's unknown-condition preservation contract.
        /// </summary>
        public static int UnknownLayerConditionReadVersion => 1;

        /// <summary>
        /// Semantic version for additive icon metadata.
        /// </summary>
        public static int ImageMetadataProjectionVersion => 1;

        /// <summary>
        /// When enabled, the metadata icon is the configured icon resource only
        /// rather than the icon resolved from the configuration.
        /// </summary>
        public bool UseConfiguredIconOnly { get; set; }

        /// <summary>
        /// Semantic version for image environment projections.
        /// </summary>
        public static int ImageEnvironmentProjectionVersion => 1;

        /// <summary>
        /// Enumerates every layer of the configuration that can contribute files or
        /// environment descriptors.
        /// </summary>
        public static IEnumerable<Layer> EnumerateImageEnvironmentLayers(Configuration configuration)
        {
            // Passes GetAllLayers through unchanged. Nothing is filtered here, so every layer that
            // call yields is included.
            return configuration.Layers.GetAllLayers();
        }

        /// <summary>
        /// Enumerates every virtual-filesystem node of every layer of the configuration.
        /// </summary>
        public static IEnumerable<VirtualNode> EnumerateMacFilesystemNodes(Configuration configuration)
        {
            // Flattens each layer's Filesystem.All() nodes into one sequence, in layer order.
            // SelectMany is deferred, so the result reflects the layers as they are when it is
            // enumerated.
            return configuration.Layers.GetAllLayers()
                .SelectMany(layer => layer.Filesystem.All());
        }

        #endregion

        #region Protected Readonly & Constant Fields

        /// <summary>
        /// The static helpers assign this before Save or Load. Both the header writer and the
        /// header check use whichever array is set at that time.
        /// </summary>
        protected byte[] Signature { get { return _abSignature; } set { _abSignature = value; } }

        /// <summary>
        /// Stamped into every image header. _LoadConfigHeader rejects a newer major version and
        /// only traces a warning for a newer minor version within this major.
        /// </summary>
        static internal int BinarySchemaMajorVersion = 3;
        /// <summary>
        /// Together with the major version this gives 3.5, the same value as
        /// MacMetadataImageVersion. Images written by this code therefore always pass the &gt;= 3.5
        /// gates on native Mac metadata.
        /// </summary>
        static internal int BinarySchemaMinorVersion = 5;

        static internal long XLayerAlignment = 64 * 1024; 
        /// <summary>
        /// Payload alignment: uncompressed payloads of 16MB or more are aligned
        /// to the nearest 64 KB boundary, smaller payloads are not aligned.
        /// AV software can interpret the VM EXE with XLayer appended as a resource in other
        /// executable types. By reducing the number of 64KB chunks appended to VM.EXEs
        /// AV software is likely to have less false-positives.
        /// </summary>
        static internal long XLayerPayloadAlignment = 64 * 1024;
        /// <summary>
        /// _IsFontCandidate lowercases the extension before the lookup, so every entry here must be
        /// lowercase and include the leading dot.
        /// </summary>
        static private List<string> _asFontExtensions = new List<string> { ".fon", ".fnt", ".ttf", ".ttc", ".fot", ".otf", ".mmm", ".pfb", ".pfm" };

        #endregion

        #region Public Types

        /// <summary>
        /// Adapts a Progress object to the Util.CopyStatus callback Save passes to
        /// Util.CopyStreamStatus. Each callback reports the running byte count through StartObject.
        /// </summary>
        private class CopyStreamStatus
        {
            Progress _status;
            public CopyStreamStatus(Progress status) { _status = status; }
            public void OnCopyStatus(long cbCopied) { _status.StartObject(cbCopied); }
        }

        /// <summary>
        /// The numeric value of each member is written as a uint in front of every record. Values
        /// are implicit and sequential, so a member's position fixes its number: Invalid is 0,
        /// Unspecified is 1 and Directory is 12. Inserting a member anywhere but the end would
        /// renumber the later ones and misread every existing image.
        /// </summary>
        [Flags]
        public enum ObjectType : uint
        {
            // add all new items to the end of this enumeration only!!
            Invalid = 0,
            /// <summary>
            /// As an item type it is rejected as corrupt. As the type of a collection it disables
            /// the per-item type check, which lets a layer's shortcut collection mix ShortcutDir
            /// and Shortcut items.
            /// </summary>
            Unspecified,
            ConfigBase,
            Licensing,
            AppMetadata,
            Splash,
            MessageStrings,
            StartupFile,
            ChildProcessException,
            Layer,
            LayerHeader,
            LayerCondition,
            Directory,
            DirectoryHeader,
            File,
            RegKey,
            RegKeyHeader,
            RegValue,
            ShortcutDir,
            ShortcutDirHeader,
            Shortcut,
            ProgId,
            ProgIdHeader,
            Extension,
            ExtensionHeader,
            Verb,
            Service, 
            EnvironmentVariable, 
            Font,
            ShimInfo,
            XLayersInfo,
            SnapshotDirectory,
            NamedObjectIsolation,
            DefaultProgram,
            DefaultProgramHeader,
            DefaultExtension,
            DefaultProtocol,
            SimpleMapi,
            BraretroData,
            DnsEntry,
            EnvironmentStats,
            NetworkProxy,
            RemoteServer,
            RemoteFolder,
            Clipboard,
            PortMap,
            Dependencies,
            Dependency,
            EnvironmentVariableExGlobalSettings,
            EnvironmentVariableEx,
            Requirements,
            Requirement,
            ObjectMap,
            Device,
            DeviceSystemProduct,
            DeviceNetworkAdapter,
            ShellExtension,
            ExternalComServerException,
            Properties,
            Property,
            SemanticFile,

            /// <summary>
            /// OR-ed into a type tag to mark a collection header, for example 0x80000000 | 12 =
            /// 0x8000000C for a collection of directories. _LoadComplexTypeCore strips the bit
            /// again before comparing item types.
            /// </summary>
            CollectionBit = 0x80000000,
        }

        /// <summary>
        /// Written as the first uint of the ConfigBase record. The bit values are stored in images,
        /// so an existing bit must keep its value.
        /// </summary>
        [Flags]
        public enum VmFlag : uint
        {
            SpawnVm = 0x00000001,
            ReadOnly = 0x00000002,
            SuppressLogging = 0x00000004,
            SuppressBranding = 0x00000008,
            HookMsi = 0x00000010,
            ExeOptimization = 0x00000020,
            EnableLegacySecurityPassthrough = 0x00000040,
            SpawnComServers = 0x00000080,
            DisableXCmdLine = 0x00000100,
            CompressPayload = 0x00000200,
            IsolateWindowClasses = 0x00000400,
            DeleteSandbox = 0x00001000,
            AccurateFolders = 0x00002000,
            NotifyProcessStarts = 0x00004000,
            ForceReadShareFiles = 0x00008000,
            EnableArmadilloShim = 0x00010000,
            EnableAVStubExeShim = 0x00020000,
            LaunchChildProcsAsUser = 0x00040000,
            ShutdownProcessTree = 0x00100000,
            EnhancedDEPCompatibility = 0x00200000,
            /// <summary>
            /// Read back by _LoadBaseConfigSettings to set _fPageAlignedPayloadData. That field
            /// tells Load to skip the alignment padding before the payload.
            /// </summary>
            PayloadPageAligned = 0x00800000,
            UseX64Folders = 0x01000000,
            /// <summary>
            /// Checked before CompiledArm64 and CompiledX86 when the target architecture is rebuilt
            /// on load, so it wins if several of these bits are set.
            /// </summary>
            CompiledAnyCPU = 0x02000000,
            CompiledX86 = 0x04000000,
            ForceIndicateRunningElevated = 0x08000000,
            NullifyLpcSID = 0x10000000,
            DisableDllInjection = 0x40000000,
            FaultExecutablesIntoSandbox = 0x80000000, 
        }

        /// <summary>
        /// Second flag word, stored as a ulong. Members marked obsolete still reserve their bits,
        /// so older images that set them still decode to the same values.
        /// </summary>
        [Flags]
        public enum VmFlagEx : ulong
        {
            HonorWow6464AccessFlag = 0x0000000000000001,
            RequireSessionTicket = 0x0000000000000002,
            SuppressPopups = 0x0000000000000004,
            HideShellWindow = 0x0000000000000008,
            PeriodicRegFlush = 0x0000000000000010,
            [Obsolete("Always enabled by default. Use DisableAllDrm to disable.")]
            EnableActiveDrm = 0x0000000000000020,
            DisableAllDrm = 0x0000000000000040,
            EnableDiagnostics = 0x0000000000000080,
            ForceWriteCopyIsolation = 0x0000000000000100,
            SuppressSandboxCollisionCheck = 0x0000000000000200,
            eEnableCrashLogging = 0x0000000000000400,
            [Obsolete("Old buggy mode that has been removed from VM")]
            AdvancedComSupport = 0x0000000000000800,
            AttachConsole = 0x0000000000001000,
            MergePathEnvVars = 0x0000000000002000,
            MergeVmSettings = 0x0000000000004000,
            DumpStdStreams = 0x0000000000008000,
            IsDriverSVM = 0x0000000000010000,
            [Obsolete("Was made the default behavior")]
            InheritFolderMaps = 0x0000000000020000,
            RuntimePatching = 0x0000000000040000,
            ForceEntryLayerIsolation = 0x0000000000080000,
            WaitForChildOnly = 0x0000000000100000,
            ForceEnvironmentVariablesWriteCopyIsolation = 0x0000000000200000,
            IsContainer = 0x0000000000400000,
            HttpUrlPassthrough = 0x0000000000800000,
            MergeStartupDir = 0x0000000001000000,
            AllowGlobalWindowHooks = 0x0000000002000000,
            BreakIdenticalSendMessageRecursion = 0x0000000004000000,
            ExtendedWinXPCompatibility = 0x0000000008000000,
            IsolateProcessNames = 0x0000000010000000,
            IsolateNonSystemDrives = 0x0000000020000000,
            IsolateNetworkShares = 0x0000000040000000,
            TrimUACManifest = 0x0000000080000000,
            ForceFIPSCompliance = 0x0000000100000000,
            DisableProxySupportForRouteMaps = 0x0000000200000000,
            IsolateDDE = 0x0000000400000000,
            [Obsolete("Incompatibility with AppLocker was fixed")]
            ExtendedAppLockerCompatibility = 0x0000000800000000,
            AggressiveRegistrySandboxCachePolicy = 0x0000002000000000,
            ChromiumSupport = 0x0000004000000000,
            HandleExplorerShellEx = 0x0000008000000000,
            BootstrapWait = 0x0000010000000000,
            DisableFontPreload = 0x0000020000000000,
            UseDllInjection = 0x0000040000000000,
            HideElevated = 0x0000080000000000,
            IsolateComActiveObjects = 0x0000100000000000,
            IsolateProcessEnumeration = 0x0000200000000000,
            IsolateDragDrop = 0x0000400000000000,
            CacheFileInfo = 0x0000800000000000,
            IsolatePrinters = 0x0001000000000000,
            FastPathResolution = 0x0002000000000000,
            IsolateScreenCapture = 0x0004000000000000,
            UseNativeConsoleHost = 0x0008000000000000,
            /// <summary>
            /// Only consulted when CompiledAnyCPU is clear. If neither of the two is set, the
            /// CompiledX86 bit decides between x86 and x64.
            /// </summary>
            CompiledArm64 = 0x0010000000000000,
            TargetsMacOS = 0x0020000000000000,
            SuppressAgentPill = 0x0040000000000000,
            SandboxedProject = 0x0080000000000000,
            IsolateOfficeSppLicensing = 0x0100000000000000,
        }

        /// <summary>
        /// Set on the layer header of every layer that comes from GetSystemLayers. On load it
        /// selects a lookup among system layers instead of a lookup or creation by name.
        /// </summary>
        [Flags]
        public enum LayerFlag : int
        {
            SystemLayer = 0x00000001,
        }

        /// <summary>
        /// flags applied to virtual files and folders
        /// </summary>
        [Flags]
        public enum FileRegFlag : int
        {
            Hidden = 0x00000001,
            Isolated = 0x00000002,
            Merged = 0x00000004,
            /// <summary>
            /// Written whenever a key or directory has no children at all. The loaders shown never
            /// test this bit.
            /// </summary>
            Empty = 0x00000008,
            ReadOnly = 0x00000010,
            Upgradeable = 0x00000020,
            Deleted = 0x00000040,
            NoSync = 0x00000080,
            System = 0x00000100,
            Privatize = 0x00000200,
            Precacheable = 0x00000400,
            /// <summary>
            /// Written alone, without Isolated, Merged or Deleted. That combination is the only one
            /// _LoadDirectoryHeader maps to VirtualNodeIsolation.Defaulted;
            /// ContainerIsolationFromFlags would throw on it.
            /// </summary>
            Defaulted = 0x00000800,
            /// <summary>
            /// Only meaningful together with Isolated. ContainerIsolationFromFlags reads Isolated |
            /// Snapshot as Snapshot, and Isolated alone as Full.
            /// </summary>
            Snapshot = 0x00001000,
        }
        [Flags]
        public enum ServiceFlag : int
        {
            /// <summary>
            /// Zero, so it can't be tested as a bit. A service counts as on-demand when neither
            /// AutoStart nor Disabled is set.
            /// </summary>
            ManualStart = 0,
            AutoStart = 0x00000001,
            KeepAlive = 0x00000002,
            Wow64 = 0x00000004,
            Disabled = 0x00000008,
        }

        /// <summary>
        /// Written as a ushort after the value name. Deleted marks a value hidden by isolation and
        /// is followed by no data.
        /// </summary>
        public enum RegValueType : int
        {
            String = 0,
            Binary = 1,
            DWORD = 2,
            QWORD = 3,
            StringArray = 4, // w/null delimiters
            ExpandString = 5,
            Deleted = 255,
        }

        /// <summary>
        /// Stored as an int. _WriteBaseConfigSettings never writes 0; the loader handles 0 by
        /// choosing from whether a specific directory is present.
        /// </summary>
        public enum WorkingDirOption : int
        {
            Unspecified = 0,
            UseStartupDir = 1,
            UseCurrentDir = 2,
            UseSpecifiedDir = 3,
        }

        public enum LicenseMode : int
        {
            Unspecified = -1,
            Disabled = 0,
            Commercial = 1,
            Startup = 2,
            Site = 3,
            Standard = 4,
        }

        [Flags]
        public enum LicenseFlag : int
        {
            TrialMode = 0x00000001
        }

        /// <summary>
        /// The wire form of OSArchitecture in shim records. Any unmapped architecture is written as
        /// Unknown (0), and Unknown loads back as a null architecture.
        /// </summary>
        enum ShimArchitecture : int
        {
            Unknown = 0,
            x86 = 1,
            x64 = 2,
            Arm64 = 3,
        }

        /// <summary>
        /// Where one file's content sits in the payload stream. StartOffset counts from the start
        /// of the payload data, CompressedSize is the number of bytes stored there, FullSize is the
        /// source length, and RandomSeed is the seed the content was encrypted with. Created and
        /// Modified are null when unknown and are written as 0.
        /// </summary>
        public struct PackageFileInfo
        {
            public long StartOffset;
            public long CompressedSize;
            public long FullSize;
            public int RandomSeed;
            public DateTime? Created;
            public DateTime? Modified;
            public byte[] abHash;
        }
        #endregion

        #region Private Constants & Fields

        /// <summary>
        /// Middle segment of the per-ProgId property keys, as in
        /// Configuration.Layers.{layer}.ProgIds.{progid}.{name}.
        /// </summary>
        private const string ProgIdsPropertyName = "ProgIds";
        private const string ProgIdUrlProtocolPropertyName = "UrlProtocol";
        private const string ProgIdMacIcnsPropertyName = "MacIcns";

        /// <summary>
        /// Key/value bag saved as the Properties record. On save, _WriteProgIdHeader fills it while
        /// the layers are written; on load, _LoadProperties must fill it before _LoadProgIdHeader
        /// looks keys up.
        /// </summary>
        ConfigProperties _properties = new ConfigProperties();
        /// <summary>
        /// Schema version read from the image header. It gates native Mac metadata and the precache
        /// default, and it is only assigned during Load.
        /// </summary>
        Version _version;
        /// <summary>
        /// Stays false until the first ShimInfo collection has been read in full. _LoadShim uses it
        /// to route shims to the startup or the shutdown list.
        /// </summary>
        bool _startupShimLoadComplete;
        Configuration _config;
        byte[] _abSignature = s_abSignature;
        /// <summary>
        /// Fixed seed that _GetSeed returns in place of a random one, so records and payload
        /// written under those conditions come out byte-identical between saves.
        /// </summary>
        const int c_iSeed = 1195667303;
        /// <summary>
        /// Filled by _LoadProgIdHeader. Legacy extension headers use it to find the layer that owns
        /// their ProgId.
        /// </summary>
        Dictionary<ProgId, Layer> _dictProgIdLayers = new Dictionary<ProgId, Layer>();
        /// <summary>
        /// Filled by legacy extension headers so that _LoadVerbLegacy can attach a verb nested
        /// under an extension to that extension's ProgId.
        /// </summary>
        Dictionary<Extension, ProgId> _dictExtensionProgIds = new Dictionary<Extension, ProgId>();
        /// <summary>
        /// Dedupe table for _SerializeFile. The first file with a given hash stores its content;
        /// every later file with the same hash reuses that PackageFileInfo.
        /// </summary>
        Dictionary<string, PackageFileInfo> _tblEmbeddedInfo; // key is a MD5 hash as a string
        /// <summary>
        /// Source of random seeds when compressing. It is seeded in the constructor from
        /// config.RandomHash.GetHashCode(), so the sequence of seeds follows from that hash code.
        /// </summary>
        System.Random _rand;
        bool _fSetupOnly;
        bool _fCopyStream = true;
        bool _fSkipRegistry;
        bool _fNormalize;
        /// <summary>
        /// Set from the PayloadPageAligned flag in the ConfigBase record. Load checks it after the
        /// config has been parsed.
        /// </summary>
        bool _fPageAlignedPayloadData;
        /// <summary>
        /// Sixteen-byte placeholder hash written for hidden files, which have no payload.
        /// </summary>
        static byte[] _abEmptyHash = new byte[16];  // an MD5 hash has 128 bits ==> 16 bytes.
        /// <summary>
        /// Never null on a constructed instance: both constructors reject or supply a Progress, and
        /// nothing reassigns the field. The _status != null checks below therefore always pass.
        /// </summary>
        Progress _status;
        /// <summary>
        /// Images from this schema version on may carry native Mac metadata after directory and
        /// file records, shortcut icons and the application icon. Older images are read without it.
        /// </summary>
        static readonly Version MacMetadataImageVersion = new Version(3, 5);

        #endregion

        #region ctor - Create from configuration

        /// <summary>
        /// Supplies a fresh Progress, so callers that don't track progress still satisfy the
        /// non-null rule of the main constructor.
        /// </summary>
        public ConfigStreamerBinary( Configuration config)
            : this( config, new Progress())
        {
        }

        public ConfigStreamerBinary( Configuration config, Progress status)
        {
            if( config == null)
                throw new System.ArgumentNullException("config");
            if( status == null)
                throw new System.ArgumentNullException("status");

            _config = config;
            // Created once per instance. Seeds drawn during one Save therefore form a single
            // sequence in write order, and adding or moving a record shifts every later seed.
            _rand = new Random(config.RandomHash.GetHashCode());
            _status = status;
            // Starts empty, so payload deduplication only spans files written by this instance.
            _tblEmbeddedInfo = new Dictionary<string, PackageFileInfo>();
        }
        #endregion

        #region ConfigStreamerBinary Properties

        /// <summary>
        /// Write-only. On save it makes the writers skip most records; on load it makes _SkipIf
        /// jump over the records a setup reader doesn't need, and Load then leaves the payload
        /// alone.
        /// </summary>
        public bool SetupOnly { set { _fSetupOnly = value; } }
        /// <summary>
        /// Only affects loading: RegKey and RegValue records are skipped whole when this is set.
        /// </summary>
        public bool SkipRegistry { set { _fSkipRegistry = value; } }
        /// <summary>
        /// Defaults to true. Load then copies the payload into a temporary file instead of keeping
        /// the caller's stream as backing store.
        /// </summary>
        public bool CopyStream { set { _fCopyStream = value; } }
        /// <summary>
        /// A normalized save writes one stream without payload. The writers lowercase strings,
        /// leave out per-build data and icons, and don't encrypt records.
        /// </summary>
        public bool Normalize { get { return _fNormalize; } set { _fNormalize = value; } }

        #endregion

        #region Save - Save uncompiled config (.config) or signed config (.dll)

        /// <summary>
        /// Writes the configuration records to stm and, unless normalizing, appends the file
        /// payload after an alignment gap.
        /// </summary>
        public void Save( Stream stm)
        {
            // Normalized output has no payload stream. _SerializeFile returns before touching the
            // null stream it receives.
            if (_fNormalize)
            {
                _WriteConfig( stm, null);
                stm.Flush();
            }
            else
            {
                // Collects file contents while the records are written. The records need each
                // file's offset and size, and those are only known once its bytes have gone into
                // this stream.
                using (TempFileStream stmPayloadData = new TempFileStream(_config.OutputLocation))
                {
                    // Fills stm with the records and stmPayloadData with the file contents in a
                    // single pass over the configuration.
                    _WriteConfig( stm, stmPayloadData);
                    stm.Flush();
                    // Moves to the end so the payload is appended after everything _WriteConfig
                    // wrote, even if the writer left the position elsewhere.
                    stm.Position = stm.Length;
                    stmPayloadData.Flush();
                    // Rewinds so the whole payload is copied from its first byte.
                    stmPayloadData.Position = 0;
                    Util.CopyStatus copyStatus = null;
                    if (_status != null)
                    {
                        // The phase label depends on whether an executable or a layer is being
                        // emitted, and its total is the payload length in bytes, matching the byte
                        // counts the copy callback reports.
                        _status.StartPhase(_config.IsExecutableProjectType ? MessagesX2.StatusEmit : MessagesX2.StatusEmitLayer, stmPayloadData.Length);
                        copyStatus = new Util.CopyStatus((new CopyStreamStatus(_status)).OnCopyStatus);
                    }

                    //Add padding bytes to align payloads to the payload alignment boundary
                    stm.Position = Util.AlignToNearest(stm.Position, XLayerPayloadAlignment);
                    //Append payload Data
                    Util.CopyStreamStatus(stmPayloadData, stm, copyStatus);
                    // The payload now starts on a multiple of XLayerPayloadAlignment, for example
                    // a config ending at 70,000 bytes is padded to 131,072. StartOffset values in
                    // file records are relative to the payload start, so Load must reach exactly
                    // this position before it records BackingStreamOffset.
                    stm.Flush();
                }
            }
        }

        /// <summary>
        /// Chooses the seed for one encrypted record or one payload entry. The fixed seed is used
        /// when normalizing for macOS or when the payload is not compressed; otherwise the next
        /// value from _rand is used.
        /// </summary>
        private int _GetSeed()
        {
            if (_fNormalize && _config.VirtualMachine.TargetPlatform == TargetPlatformEnum.macOS)
                return c_iSeed;

            if (!_config.VirtualMachine.CompressPayload)
                return c_iSeed;

            return _rand.Next();
        }
        #endregion

        #region Load - Load an uncompiled config (.config) or signed config (.dll)

        /// <summary>
        /// Parses the records, then positions the stream at the payload and hands the payload to
        /// the configuration as its backing stream.
        /// </summary>
        public void Load( Stream stm)
        {
            // Unicode encoding matches the encoding of the writers that produce every string in
            // the records.
            BinaryReader reader = new BinaryReader(stm, System.Text.Encoding.Unicode);
            _LoadConfig(reader);

            // Repeats the padding step of Save so that BackingStreamOffset lands on the first
            // payload byte, which is where file StartOffset values are counted from.
            if (_fPageAlignedPayloadData)
            {
                //Skip the padding bytes that align payloads to the payload alignment boundary
                long aligned = Util.AlignToNearest(stm.Position, XLayerPayloadAlignment);
                stm.Position = aligned;
            }

            // A setup-only load never needs file contents, so no backing stream is attached.
            if (!_fSetupOnly)
            {
                // Copies everything after the config into a temporary file at offset 0. The
                // caller's stream can then be closed, which the path-based GetPackageConfig does
                // when copying.
                if (_fCopyStream)
                {
                    TempFileStream fs = new TempFileStream();
                    Util.CopyStream(stm, fs);
                    _config.BackingStream = fs;
                    _config.BackingStreamOffset = 0;
                }
                else
                {
                    // Keeps the caller's stream and remembers where the payload begins. The stream
                    // must stay open for as long as the configuration reads file contents.
                    _config.BackingStream = stm;
                    _config.BackingStreamOffset = stm.Position;
                }
            }
        }

        /// <summary>
        /// Dispatches one record by its type tag. The context is the object created by the
        /// enclosing complex record (a Layer, VirtualDirNode, VirtualKeyNode, Shortcut, ProgId,
        /// Extension or DefaultProgram), or null at the top level.
        /// </summary>
        private void _LoadItem( ObjectType type, BinaryReader reader, object context)
        {
            switch( type)
            {
                // Valid images never contain these tags, so seeing one means the record stream is
                // misaligned or damaged.
                case ObjectType.Invalid:
                case ObjectType.Unspecified:
                {
                    throw new InvalidDataException(Resources.XLayerCorrupt);
                }

                // Must come before any ProgId header, which reads UrlProtocol and icon properties
                // from _properties. In non-normalized images the Properties record is placed in
                // front of the body for this reason.
                case ObjectType.Properties:
                {
                    _LoadProperties(reader);
                }
                break;

                case ObjectType.ConfigBase:
                {
                    _LoadBaseConfigSettings( reader);
                }
                break;

                case ObjectType.BraretroData:
                {
                    // Setup-only loads skip records that only a full load needs; _SkipIf consumes
                    // the whole record so the next tag lines up.
                    if( _SkipIf( reader))
                        break;

                    _LoadBraretroData( reader);
                }
                break;

                case ObjectType.AppMetadata:
                {
                    _LoadMetadata( reader);
                }
                break;

                case ObjectType.StartupFile:
                {
                    _LoadStartupFile( reader);
                }
                break;

                case ObjectType.ChildProcessException:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadChildProcessException( reader);
                }
                break;

                case ObjectType.ExternalComServerException:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadExternalComServerException( reader);
                }
                break;

                case ObjectType.DnsEntry:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadDnsEntry( reader);
                }
                break;

                case ObjectType.EnvironmentStats:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadEnvironmentStats( reader);
                }
                break;

                case ObjectType.Layer:
                {
                    // A layer is a complex record. Its header creates or finds the Layer, which
                    // then becomes the context for the condition, directories, keys and the other
                    // children that follow.
                    _LoadComplexType( reader, context);
                }
                break;

                case ObjectType.LayerCondition:
                {
                    // The context must be the Layer built by the enclosing layer header.
                    _LoadCondition( reader, context as Layer);
                }
                break;

                case ObjectType.Directory:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadComplexType( reader, context);
                }
                break;

                case ObjectType.File:
                {
                    if( _SkipIf( reader))
                        break;

                    // The enclosing directory header supplies the parent VirtualDirNode the file
                    // is added to.
                    _LoadFile( reader, context as VirtualDirNode);
                }
                break;

                case ObjectType.SemanticFile:
                {
                    _LoadSemanticFile( reader, context as Layer);
                }
                break;

                case ObjectType.RegKey:
                {
                    // Registry records are skipped whole when SkipRegistry is set, which the
                    // static helpers tie to setup-only loads.
                    if( _SkipIfRegistry( reader))
                        break;

                    _LoadComplexType( reader, context);
                }
                break;

                case ObjectType.RegValue:
                {
                    if( _SkipIfRegistry( reader))
                        break;

                    _LoadRegValue( reader, context as VirtualKeyNode);
                }
                break;

                case ObjectType.ShortcutDir:
                {
                    _LoadComplexType( reader, context);
                }
                break;

                case ObjectType.Shortcut:
                {
                    _LoadShortcut( reader, context as Shortcut);
                }
                break;

                case ObjectType.ProgId:
                {
                    _LoadComplexType( reader, context);
                }
                break;

                case ObjectType.Extension:
                {
                    // A ProgId context means the legacy layout, where an extension is a complex
                    // record with a header nested under a ProgId. A Layer context means the flat
                    // layout that _WriteExtension produces.
                    if( context is ProgId)
                        _LoadComplexType( reader, context);
                    else
                        _LoadExtension( reader, context as Layer);
                }
                break;

                case ObjectType.Verb:
                {
                    // An Extension context only arises inside legacy extension records. Otherwise
                    // a verb belongs to the ProgId whose header opened the record.
                    if( context is Extension)
                        _LoadVerbLegacy( reader, context as Extension);
                    else
                        _LoadVerb( reader, context as ProgId);
                }
                break;

                case ObjectType.Service:
                {
                    _LoadService( reader, context as Layer);
                }
                break;

                case ObjectType.EnvironmentVariable:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadEnvironmentVariable( reader, context as Layer);
                }
                break;

                case ObjectType.EnvironmentVariableEx:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadEnvironmentVariableEx( reader, context as Layer);
                }
                break;

                case ObjectType.PortMap:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadPortMap( reader, context as Layer);
                }
                break;

                case ObjectType.ObjectMap:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadObjectMap( reader, context as Layer);
                }
                break;

                case ObjectType.XLayersInfo:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadXLayersInfo( reader);
                }
                break;

                case ObjectType.NamedObjectIsolation:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadNamedObjIsolationInfo( reader);
                }
                break;

                case ObjectType.SnapshotDirectory:
                {
                    if( _SkipIf( reader))
                        break;

                    _LoadSnapshotInfo( reader, context as Layer);
                }
                break;

                case ObjectType.DefaultProgram:
                {
                    _LoadComplexType( reader, context);
                }
                break;

                case ObjectType.DefaultExtension:
                {
                    _LoadDefaultExtension( reader, context as DefaultProgram);
                }
                break;

                case ObjectType.DefaultProtocol:
                {
                    _LoadDefaultProtocol( reader, context as DefaultProgram);
                }
                break;

                case ObjectType.NetworkProxy:
                {
                    _LoadNetworkProxy( reader);
                }
                break;

                case ObjectType.Clipboard:
                {
                    _LoadClipboard( reader);                    
                }
                break;

                case ObjectType.EnvironmentVariableExGlobalSettings:
                {
                    _LoadEnvironmentVariableExGlobalSettings( reader);
                }
                break;

                case ObjectType.Device:
                {
                    _LoadDevice( reader);
                }
                break;

                case ObjectType.Dependencies:
                {
                    _LoadDependencies( reader);
                }
                break;

                case ObjectType.Requirements:
                {
                    _LoadRequirements( reader);
                }
                break;

                case ObjectType.ShimInfo:
                {
                    _LoadShim( reader);
                }
                break;

                case ObjectType.ShellExtension:
                {
                    _LoadShellExtension( reader, context as Layer);
                }
                break;

                case ObjectType.Licensing:
                {
                    _LoadLicense( reader);
                }
                break;

                case ObjectType.Font:
                {
                    _LoadFont( reader);
                }
                break;

                case ObjectType.Splash:
                {
                    _LoadSplash( reader);
                }
                break;

                case ObjectType.MessageStrings:
                {
                    _LoadStringTable( reader);
                }
                break;

                // An unknown tag is skipped as a whole sized record, so images from a newer minor
                // version still load, minus the features this reader doesn't know.
                default:
                {
                    // skip unknown object types
                    using (new SizeReader(reader))
                    { }
                }
                break;
            }
        }

        /// <summary>
        /// Returns true after consuming the whole record when setup-only loading is on; the caller
        /// then moves to the next record.
        /// </summary>
        private bool _SkipIf( BinaryReader reader)
        {
            if( _fSetupOnly)
            {
                // skip this object
                using( new SizeReader( reader))
                { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same skip as _SkipIf, but controlled by SkipRegistry instead of SetupOnly.
        /// </summary>
        private bool _SkipIfRegistry( BinaryReader reader)
        {
            if( _fSkipRegistry)
            {
                using( new SizeReader(reader)) { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the header record that opens a complex type and returns the object that becomes
        /// the context for its children. Only header tags are valid here.
        /// </summary>
        private object _LoadComplexItemHeader( ObjectType type, BinaryReader reader, object context)
        {
            object item = null;
            switch( type)
            {
                case ObjectType.Invalid:
                case ObjectType.Unspecified:
                {
                    throw new InvalidDataException(Resources.XLayerCorrupt);
                }

                case ObjectType.LayerHeader:
                {
                    item = _LoadLayerHeader( reader);
                }
                break;

                case ObjectType.DirectoryHeader:
                {
                    item = _LoadDirectoryHeader( reader, context);
                }
                break;

                case ObjectType.RegKeyHeader:
                {
                    item = _LoadRegistryKeyHeader( reader, context);
                }
                break;

                case ObjectType.ShortcutDirHeader:
                {
                    item = _LoadShortcutDirHeader( reader, context);
                }
                break;

                case ObjectType.ProgIdHeader:
                {
                    item = _LoadProgIdHeader( reader, context as Layer);
                }
                break;

                case ObjectType.ExtensionHeader:
                {
                    item = _LoadExtensionLegacyHeader( reader, context as ProgId);
                }
                break;

                case ObjectType.DefaultProgramHeader:
                {
                    item = _LoadDefaultProgramHeader( reader, context as Layer);
                }
                break;

                default:
                {
                    throw new InvalidDataException(Resources.XLayerCorrupt);
                }
            }
            return item;
        }

        /// <summary>
        /// A complex record holds a header record followed by child records until its size runs
        /// out. The header object, if any, becomes the context for every child.
        /// </summary>
        private void _LoadComplexType( BinaryReader reader, object context)
        {
            using( SizeReader sizeReader = new SizeReader(reader))
            {
                ObjectType type = (ObjectType)sizeReader.ReadUInt32();
                object complexObject = _LoadComplexItemHeader( type, sizeReader, context);
                // A null header, for example an unknown system layer that is not being preserved,
                // leaves the body unparsed. Disposing sizeReader then moves past it, the same way
                // the skip paths work.
                if( complexObject != null)
                {
                    _LoadComplexTypeCore( sizeReader, complexObject);
                }
            }
        }

        /// <summary>
        /// The outermost record has no header object, so top-level records get a null context.
        /// </summary>
        private void _LoadConfig( BinaryReader reader)
        {
            using( SizeReader sizeReader = new SizeReader(reader, false))
            {
                _LoadConfigHeader( sizeReader);
                _LoadComplexTypeCore( sizeReader, null);
            }
        }

        /// <summary>
        /// Reads tag after tag until the enclosing size is used up. Each tag is either a single
        /// record or a collection.
        /// </summary>
        private void _LoadComplexTypeCore( SizeReader sizeReader, object complexObject)
        {
            while( sizeReader.CanRead)
            {
                ObjectType type = (ObjectType)sizeReader.ReadUInt32();

                // The collection layout is the tagged type with the collection bit, then a sized
                // block holding an item count and that many tagged items.
                if( (type & ObjectType.CollectionBit) == ObjectType.CollectionBit)
                {
                    type &= ~ObjectType.CollectionBit;
                    using( SizeReader itemSizeReader = new SizeReader(sizeReader))
                    {
                        int count = itemSizeReader.ReadInt32();
                        for( int i = 0; i < count; i++)
                        {
                            ObjectType itemType = (ObjectType)itemSizeReader.ReadUInt32();
                            // Every item tag must equal the collection's type. For example, a
                            // 0x8000000C collection may only hold Directory (12) items, unless the
                            // collection is Unspecified.
                            if( type != ObjectType.Unspecified && type != itemType)
                            {
                                throw new InvalidDataException(Resources.XLayerCorrupt);
                            }
                            _LoadItem( itemType, itemSizeReader, complexObject);
                        }
                    }
                    // The writer emits the startup shims and then the shutdown shims as two
                    // ShimInfo collections. Marking the end of the first one sends every later
                    // shim to the shutdown list.
                    if (type == ObjectType.ShimInfo && !_startupShimLoadComplete)
                    {
                        _startupShimLoadComplete = true;
                    }
                }
                else
                {
                    _LoadItem( type, sizeReader, complexObject);
                }
            }
        }

        /// <summary>
        /// Checks the signature and the version, then verifies the CRC over the body before any
        /// record is parsed.
        /// </summary>
        private void _LoadConfigHeader( SizeReader sizeReader)
        {
            // A truncated stream returns fewer bytes than the signature length, and that is
            // rejected the same way as a mismatch.
            byte[] ab = sizeReader.ReadBytes( Signature.Length);
            if( ab.Length != Signature.Length)
                throw new InvalidDataException(Resources.OldXlayerFormatUnsupported);
            for( int i = 0; i < ab.Length; i++)
            {
                if( ab[i] != Signature[i])
                    throw new InvalidDataException(Resources.OldXlayerFormatUnsupported);
            }

            // The two version ints follow the signature, in the order _WriteConfigHeader writes
            // them.
            int iMajor = sizeReader.ReadInt32();
            int iMinor = sizeReader.ReadInt32();
            _version = new Version( iMajor, iMinor);

            // Major version 1 images use an older layout this reader can't parse.
            if( iMajor == 1)
                throw new InvalidDataException(Resources.OldXlayerFormatUnsupported);
            if (iMajor == 4)
                throw new InvalidDataException("Images of version 4.x (the macOS prototype) are not supported.");

            // A newer major version may change the record layout, so it is refused; a newer minor
            // version only adds records, which the default case skips.
            if( iMajor > BinarySchemaMajorVersion)
                throw new InvalidDataException(Resources.UnsupportedNewXLayer);

            // Example: an image of version 3.6 read by this 3.5 reader loads, with only this trace
            // line as a warning.
            if((iMajor == BinarySchemaMajorVersion) && (iMinor > BinarySchemaMinorVersion))
                Trace.WriteLine( string.Format( "Minor version in config {0}.{1} is higher than this reader version {2}.{3}. Some features required by this layer may not be available.", iMajor, iMinor, BinarySchemaMajorVersion, BinarySchemaMinorVersion));

            sizeReader.OnSizeValue();
            // The CRC comes before the length field, and the range it covers starts at the length
            // field.
            int nCrc = sizeReader.ReadInt32();

            long lStartPos = sizeReader.BaseStream.Position;
            int nLength = sizeReader.ReadInt32();

            long lEndPos = sizeReader.BaseStream.Position;

            // The CRC covers nLength bytes starting at the length field itself. For example, with
            // the length field at offset 24 and nLength 1,000, bytes 24 to 1,023 are folded.
            if( _ComputeCrc( sizeReader.BaseStream, lStartPos, lStartPos + nLength) != nCrc)
                throw new InvalidDataException(Resources.XLayerCorrupt);
            // _ComputeCrc leaves the stream at the end of the range, so the position is put back
            // just after the length field, where the records begin.
            sizeReader.BaseStream.Position = lEndPos;
        }

        /// <summary>
        /// Reads fields in the order _WriteBraretroData writes them: digest, config id, recipe id
        /// (empty for Guid.Empty), build id. Normalized configs omit this record, so these
        /// properties keep their defaults.
        /// </summary>
        private void _LoadBraretroData(BinaryReader reader)
        {
            // Reads the digest and identifier record. The order matches the writer: digest, config
            // id, recipe id, build id.
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                _config.Digest = sizeReader.ReadString();
                // The writer stores the GUID as uppercase text, which the Guid string constructor
                // parses.
                _config.ConfigId = new Guid(sizeReader.ReadString());
                string recipe = sizeReader.ReadString();
                _config.RecipeId = recipe == string.Empty ? Guid.Empty : new Guid(recipe);
                _config.BuildId = new Guid(sizeReader.ReadString());
            }
        }

        /// <summary>
        /// Reads the ConfigBase record in the exact order _WriteBaseConfigSettings writes it; the
        /// fields have no tags, so only position identifies them.
        /// </summary>
        private void _LoadBaseConfigSettings( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                VmFlag flag = (VmFlag)sizeReader.ReadUInt32();
                uint brandingTextColor = sizeReader.ReadUInt32();

                string sSandboxLocation = sizeReader.ReadString();
                string sSpecificWorkDir = sizeReader.ReadString();
                string sVersionString = sizeReader.ReadString();
                WorkingDirOption wdOption = (WorkingDirOption)sizeReader.ReadInt32();
                string sSqlInstanceName = sizeReader.ReadString();
                string sAvExceptionList = sizeReader.ReadString();
                Guid guidBuildId = new Guid();
                // If fewer than 16 bytes remain the build id stays Guid.Empty instead of throwing.
                byte[] buildIdBytes = sizeReader.ReadBytes(16);
                if (buildIdBytes.Length == 16)
                {
                    guidBuildId = new Guid(buildIdBytes);
                }
                VmFlagEx flagEx = (VmFlagEx)sizeReader.ReadUInt64();
                bool fAvailableLimitEnabled = sizeReader.ReadBoolean();
                int nMinimumSandboxSpaceAvail = sizeReader.ReadInt32();
                string sStubExeCachePath = sizeReader.ReadString();
                // The writer puts an empty string in this slot. The value is read so that later
                // fields stay aligned.
                string sCacheKey = sizeReader.ReadString();
                string sSpoonCachePath = sizeReader.ReadString();
                VmFlag disabledFlags = (VmFlag)sizeReader.ReadUInt32();
                VmFlagEx disabledFlagsEx = (VmFlagEx)sizeReader.ReadUInt64();
                // Subsystem and MinimumStackSize were added at the end of the record. Older images
                // simply run out of bytes, so both reads are guarded by CanRead.
                if (sizeReader.CanRead)
                {
                    _config.VirtualMachine.SubSystem = (Subsystem)sizeReader.ReadUInt32();
                }
                int minStackSizeFromFile = 0;
                if (sizeReader.CanRead)
                {
                    minStackSizeFromFile = sizeReader.ReadInt32();
                }

                // The enabled flags are applied first and the disabled flags after them.
                _config.ApplyFlags((uint)flag, (ulong)flagEx);
                _config.ApplyDisabledFlags(disabledFlags, disabledFlagsEx);

                // Rebuilds the architecture from the flag bits in priority order: AnyCPU, then
                // Arm64, then x86, and x64 when none of them is set.
                if ((flag & ConfigStreamerBinary.VmFlag.CompiledAnyCPU) != 0)
                    _config.VirtualMachine.TargetArchitecture = TargetArchitecture.AnyCpu;
                else if ((flagEx & VmFlagEx.CompiledArm64) != 0)
                    _config.VirtualMachine.TargetArchitecture = TargetArchitecture.Arm64;
                else
                    _config.VirtualMachine.TargetArchitecture = (flag & ConfigStreamerBinary.VmFlag.CompiledX86) != 0 ? TargetArchitecture.x86 : TargetArchitecture.x64;

                _fPageAlignedPayloadData = (flag & ConfigStreamerBinary.VmFlag.PayloadPageAligned) != 0;

                _config.VirtualMachine.SandboxLocation = sSandboxLocation;
                _config.VirtualMachine.StubExeCachePath = sStubExeCachePath;
                _config.VirtualMachine.SpoonCachePath = sSpoonCachePath;
                _config.WorkingDirectory.SpecificDirectory = sSpecificWorkDir;
                // Maps the stored option back to the WorkingDirectory enum. A stored 0
                // auto-detects: CurrentDirectory when no specific directory was stored,
                // SpecificDirectory otherwise.
                if (wdOption == WorkingDirOption.UseCurrentDir)
                    _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
                else if (wdOption == WorkingDirOption.UseStartupDir)
                    _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.StartupFileDirectory;
                else if (wdOption == WorkingDirOption.UseSpecifiedDir)
                    _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecificDirectory;
                else if ((int)wdOption == 0) // uninitialized, auto-detect the setting based on the sSpecificWorkDir
                {
                    if (string.IsNullOrEmpty(_config.WorkingDirectory.SpecificDirectory))
                        _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
                    else
                        _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecificDirectory;
                }
                _config.VirtualMachine.SqlInstanceName = sSqlInstanceName;
                _config.VirtualMachine.AntiVirusExceptionList = sAvExceptionList;
                _config.BuildId = guidBuildId;
                // The writer stores an enabled flag plus the value. A disabled limit loads as -1,
                // which the writer turns back into a false flag because -1 is below 0.
                _config.VirtualMachine.MinimumSandboxSpaceAvail = fAvailableLimitEnabled ? nMinimumSandboxSpaceAvail : -1;
                _config.VirtualMachine.MinimumStackSize = minStackSizeFromFile;
            }
        }

        /// <summary>
        /// Writes the header, builds the body (outside normalized mode in a temporary stream),
        /// writes the Properties record, copies the body after it, and then fixes up the CRC and
        /// length.
        /// </summary>
        private void _WriteConfig(Stream stm, Stream stmPayloadData = null)
        {
            using( SizeWriter sizeWriter = new SizeWriter(stm, false))
            {
                // Leaves placeholder CRC and length fields and returns their position for the
                // fix-up at the end.
                long lCrc32Pos = _WriteConfigHeader( sizeWriter, sizeWriter);

                // Outside normalized mode the body goes to a temporary file first. The Properties
                // record can then be written to stm ahead of the body even though _properties is
                // only complete after the layers have been written.
                using (BinaryWriter stmCompleteConfig = _fNormalize ? sizeWriter : new BinaryWriter(new TempFileStream(_config.OutputLocation)))
                {
                    long start = stmCompleteConfig.BaseStream.Position;
                    // A setup-only image leaves out the identifiers, settings and license, and
                    // keeps metadata, startup files and the lighter layer sections.
                    if( !_fSetupOnly)
                    {
                        _WriteBraretroData(stmCompleteConfig);
                        _WriteBaseConfigSettings( stmCompleteConfig);
                        _WriteLicense( stmCompleteConfig);
                    }

                    _WriteMetadata( stmCompleteConfig);

                    if( !_fSetupOnly)
                    {
                        _WriteSplash( stmCompleteConfig);
                        _WriteStringTable( stmCompleteConfig);

                        // The startup and shutdown shim lists are written as two separate ShimInfo
                        // collections, in this order. The loader tells them apart only by which
                        // collection comes first.
                        stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.ShimInfo));
                        using (SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                        {
                            itemSizeWriter.Write(_config.StartupShims.Count);
                            foreach (var shim in _config.StartupShims)
                            {
                                _WriteShim(itemSizeWriter, shim);
                            }
                        }
                        stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.ShimInfo));
                        using (SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                        {
                            itemSizeWriter.Write(_config.ShutdownShims.Count);
                            foreach (var shim in _config.ShutdownShims)
                            {
                                _WriteShim(itemSizeWriter, shim);
                            }
                        }

                        _WriteXLayersInfo(stmCompleteConfig);

                        _WriteNamedObjIsolationInfo( stmCompleteConfig);
                        _WriteNetworkProxy( stmCompleteConfig);
                        _WriteClipboard( stmCompleteConfig);
                        _WriteDependencies( stmCompleteConfig);
                        _WriteEnvironmentVariableExGlobalSettings( stmCompleteConfig);
                        _WriteRequirements( stmCompleteConfig);
                        _WriteDevice( stmCompleteConfig);
                    }

                    // Startup files are written even for setup-only images; GetStartupFileFromPath
                    // on load relies on them for shortcut targets.
                    stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.StartupFile));
                    using (SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                    {
                        itemSizeWriter.Write(_config.StartupFiles.Count);
                        foreach (StartupFile file in _config.StartupFiles)
                        {
                            _WriteStartupFile(itemSizeWriter, file);
                        }
                    }            

                    if(!_fSetupOnly)
                    {
                        stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.ChildProcessException));
                        using (SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                        {
                            itemSizeWriter.Write(_config.VirtualMachine.ChildProcessVirtualization.Exceptions.Count);
                            foreach (ChildProcessException exception in _config.VirtualMachine.ChildProcessVirtualization.Exceptions)
                            {
                                _WriteChildProcessException(itemSizeWriter, exception);
                            }
                        }

                        stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.ExternalComServerException));
                        using(SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                        {
                            itemSizeWriter.Write(_config.VirtualMachine.ChildProcessVirtualization.ExternalComServerExceptions.Count);
                            foreach(Guid guid in _config.VirtualMachine.ChildProcessVirtualization.ExternalComServerExceptions)
                            {
                                _WriteExternalComServerException(itemSizeWriter, guid);
                            }
                        }

                        stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.DnsEntry));
                        using (SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                        {
                            itemSizeWriter.Write(_config.Dns.Count);
                            foreach (DnsEntry entry in _config.Dns)
                            {
                                _WriteDnsEntry(itemSizeWriter, entry);
                            }
                        }

                        _WriteEnvironmentStats( stmCompleteConfig, _config.EnvironmentStats);
                    }

                    // Size of the body alone, used to compute where the CRC range ends.
                    long configSize = stmCompleteConfig.BaseStream.Position - start;

                    // The compile phase is sized by the number of files across the configuration's
                    // layers, one StartObject per file in _WriteFilesystemFileNode.
                    if( !_fSetupOnly && _status != null)
                    {
                        int countFiles = 0;
                        foreach (Layer layer in _config.Layers)
                        {
                            countFiles += layer.Filesystem.Files().Count();
                        }
                        _status.StartPhase(MessagesX2.StatusCompile, countFiles);
                    }
                    // System layers come first and carry the SystemLayer flag; the declared count
                    // covers both groups.
                    stmCompleteConfig.Write((uint)(ObjectType.CollectionBit | ObjectType.Layer));
                    using (SizeWriter itemSizeWriter = new SizeWriter(stmCompleteConfig.BaseStream))
                    {
                        Layers layers = _config.Layers;
                        IEnumerable<Layer> systemLayers = _config.Layers.GetSystemLayers();
                        // Example: 2 system layers and 3 configured layers give a count of 5, and
                        // exactly 5 layer records must follow.
                        itemSizeWriter.Write(layers.Count() + systemLayers.Count());
                        foreach (Layer layer in systemLayers)
                        {
                            _WriteLayer(itemSizeWriter, stmPayloadData, layer, true);
                        }
                        foreach (Layer layer in layers)
                        {
                            _WriteLayer(itemSizeWriter, stmPayloadData, layer, false);
                        }
                    }

                    // Written only now because _WriteProgIdHeader fills _properties while the
                    // layers are written. It goes to stm ahead of the copied body, so the loader
                    // reads the properties before any ProgId header.
                    long pointerDataSize = _WriteProperties(sizeWriter);

                    stmCompleteConfig.Flush();

                    // Rewinds the body so all of it is appended after the Properties record.
                    stmCompleteConfig.BaseStream.Position = 0;
                    Util.CopyStream(stmCompleteConfig.BaseStream, sizeWriter.BaseStream);

                    // The CRC end is lCrc32Pos plus the body size plus the Properties record size.
                    _ComputeAndUpdateCrcValue(sizeWriter, lCrc32Pos, lCrc32Pos + configSize + pointerDataSize);
                }
            }
            stm.Flush();
        }

        /// <summary>
        /// Writes the length, then computes and writes the CRC. The CRC range begins at the length
        /// field, so the length must be in place first. Example: lCrcPos 20 and lCrcEndPos 1,024
        /// give a length of 1,000 at offset 24 and a CRC over bytes 24 to 1,023.
        /// </summary>
        private void _ComputeAndUpdateCrcValue( BinaryWriter writer, long lCrcPos, long lCrcEndPos)
        {
            long lCurrentPos = writer.BaseStream.Position;
            int nLength = (int)(lCrcEndPos - lCrcPos - 4);
            writer.BaseStream.Position = lCrcPos + 4;
            writer.Write( nLength);
            int nCrc = _ComputeCrc( writer.BaseStream, lCrcPos + 4, lCrcEndPos);
            writer.BaseStream.Position = lCrcPos;
            writer.Write( nCrc);
            writer.BaseStream.Position = lCurrentPos;
        }

        /// <summary>
        /// Writes signature, major and minor version, then two zero ints where the CRC and length
        /// go, and returns the CRC position.
        /// </summary>
        private long _WriteConfigHeader( BinaryWriter writer, SizeWriter sizeWriter)
        {
            // Runs before any byte is written, so a configuration with invalid Mac file metadata
            // fails without leaving a partial header.
            MacFileMetadata.Validate(_config);

            writer.Write( Signature);
            writer.Write( BinarySchemaMajorVersion);
            writer.Write( BinarySchemaMinorVersion);
            sizeWriter.OnSizeLocation();
            long lCrc32Pos = writer.BaseStream.Position;
            writer.Write( 0);
            writer.Write( 0);
            return lCrc32Pos;
        }

        /// <summary>
        /// Writes the digest and identifier record. Normalized images leave it out, so values
        /// unique to one build don't affect comparisons.
        /// </summary>
        private void _WriteBraretroData(BinaryWriter writer)
        {
            if (_fNormalize)
                return;

            writer.Write((uint)ObjectType.BraretroData);
            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(_NotNull(_config.Digest));
                    // GUIDs are written as uppercase text; the loader parses them back with the
                    // Guid string constructor.
                    stmEncrypted.Write(_config.ConfigId.ToString().ToUpper());
                    string recipe = _config.RecipeId == Guid.Empty ? string.Empty : _config.RecipeId.ToString().ToUpper();
                    stmEncrypted.Write(recipe);
                    stmEncrypted.Write(_config.BuildId.ToString().ToUpper());
                }
            }
        }

        /// <summary>
        /// Writes the ConfigBase record. The loader reads these fields strictly by position, so any
        /// change must be mirrored in _LoadBaseConfigSettings.
        /// </summary>
        private void _WriteBaseConfigSettings( BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.ConfigBase);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    uint uiFlags; ulong uiFlagsEx;
                    _config.GetFlags(out uiFlags, out uiFlagsEx);
                    uint disabledFlags; ulong disabledFlagsEx;
                    _config.GetDisabledFlags(out disabledFlags, out disabledFlagsEx);
                    WorkingDirOption wdOption;
                    // Any option other than CurrentDirectory or StartupFileDirectory is stored as
                    // UseSpecifiedDir, so this writer never stores 0.
                    if (_config.WorkingDirectory.DirectoryOption == WorkingDirectory.Option.CurrentDirectory)
                        wdOption = WorkingDirOption.UseCurrentDir;
                    else if (_config.WorkingDirectory.DirectoryOption == WorkingDirectory.Option.StartupFileDirectory)
                        wdOption = WorkingDirOption.UseStartupDir;
                    else
                        wdOption = WorkingDirOption.UseSpecifiedDir;
                    // A negative minimum turns the limit off; the value itself is still written.
                    bool fAvailableLimitEnabled = _config.VirtualMachine.MinimumSandboxSpaceAvail >= 0;
                    int dwMinimumSandboxSpaceAvail = _config.VirtualMachine.MinimumSandboxSpaceAvail;

                    stmEncrypted.Write(uiFlags);
                    // The loader reads this colour but doesn't apply it.
                    stmEncrypted.Write(ConfigSettings.BrandingTextColor);
                    stmEncrypted.Write(_config.VirtualMachine.SandboxLocation);
                    stmEncrypted.Write(_config.WorkingDirectory.SpecificDirectory);
                    // The loader reads the writing tool's version string but doesn't apply it.
                    stmEncrypted.Write(Braretro.Common.Utility.AppSettings.VersionStringWithBuild);
                    stmEncrypted.Write((int)wdOption);
                    if (!_fNormalize)
                    {
                        stmEncrypted.Write(_NotNull(_config.VirtualMachine.SqlInstanceName));
                    }
                    stmEncrypted.Write(_NotNull(_config.VirtualMachine.AntiVirusExceptionList));
                    // A GUID is exactly 16 bytes. The loader reads it back with ReadBytes(16) and
                    // no length prefix.
                    stmEncrypted.Write(_config.BuildId.ToByteArray());
                    stmEncrypted.Write((ulong)uiFlagsEx);
                    stmEncrypted.Write(fAvailableLimitEnabled);
                    stmEncrypted.Write(dwMinimumSandboxSpaceAvail);
                    stmEncrypted.Write(_config.VirtualMachine.StubExeCachePath);
                    // This empty string fills the slot the loader reads as sCacheKey.
                    stmEncrypted.Write(string.Empty);
                    stmEncrypted.Write(_config.VirtualMachine.SpoonCachePath);

                    stmEncrypted.Write(disabledFlags);
                    stmEncrypted.Write(disabledFlagsEx);

                    // Written as an int and read back as a uint; the bits are the same.
                    stmEncrypted.Write((int)_config.VirtualMachine.SubSystem);

                    stmEncrypted.Write(_config.VirtualMachine.MinimumStackSize);
                }
            }            
        }

        /// <summary>
        /// Writes every VM message string as key/value pairs, replacing three of them with the
        /// configured timebomb messages when those are set.
        /// </summary>
        private void _WriteStringTable( BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.MessageStrings);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    foreach (KeyValuePair<string, string> pair in StringTable.Vm.GetAllStrings())
                    {
                        string value = pair.Value;
                        if (pair.Key == "NonTrialLicenseHasExpired" && !string.IsNullOrEmpty(_config.Timebomb.ExpiredMessage))
                            value = _config.Timebomb.ExpiredMessage;
                        else if (pair.Key == "NonTrialLicenseExpirationWarning" && !string.IsNullOrEmpty(_config.Timebomb.ExpirationWarning))
                            value = _config.Timebomb.ExpirationWarning;
                        else if (pair.Key == "DefaultUnreachableWarning" && !string.IsNullOrEmpty(_config.Timebomb.UnreachableWarning))
                            value = _config.Timebomb.UnreachableWarning;
                        stmEncrypted.Write(pair.Key);
                        stmEncrypted.Write(value);
                    }
                    // An empty key ends the table. The loader stops at it even if bytes remain.
                    stmEncrypted.Write(string.Empty);
                }
            }
        }

        /// <summary>
        /// Only the three timebomb message keys are kept; every other string in the table is read
        /// and discarded.
        /// </summary>
        private void _LoadStringTable( BinaryReader reader)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                while (sizeReader.CanRead)
                {
                    string key = sizeReader.ReadString();
                    if (key.Length == 0)
                        break;
                    string value = sizeReader.ReadString();
                    if (key == "NonTrialLicenseHasExpired")
                        _config.Timebomb.ExpiredMessage = value;
                    else if (key == "NonTrialLicenseExpirationWarning")
                        _config.Timebomb.ExpirationWarning = value;
                    else if (key == "DefaultUnreachableWarning")
                        _config.Timebomb.UnreachableWarning = value;
                }
            }
        }

        /// <summary>
        /// Folds bytes into a 32-bit value by XOR, byte i going into byte lane i mod 4. Example:
        /// the bytes 01 02 03 04 05 give 0x04030201 ^ 0x05 = 0x04030204.
        /// </summary>
        private static int _ComputeCrc( Stream stm, long lStartPos, long lEndPosition)
        {
            if( lEndPosition < lStartPos)
                throw new InvalidOperationException("Invalid crc range");
            stm.Position = lStartPos;
            int nCrc = 0;
            int left = 0;
            while( stm.Position < lEndPosition)
            {
                int ch = stm.ReadByte();
                // A range that runs past the end of a cut-off stream ends the fold early; the sum
                // then differs and the caller reports the data as corrupt.
                if( ch == -1)
                    break;
                // left cycles 0,1,2,3,0,... so byte i lands in bits 8*(i%4).
                nCrc ^= ch << left * 8;
                // Advances the lane 0, 1, 2, 3, then back to 0.
                left = ++left % 4;
            }
            return nCrc;
        }

        /// <summary>
        /// Writes the icon as a length-prefixed blob, the layout _ReadCountedBytes expects.
        /// </summary>
        private static void _WriteIcon( BinaryWriter writer, ResourceIcon icon)
        {
            byte[] ab = ResourceIcon.WriteToBinary( icon);
            writer.Write(ab.Length);
            writer.Write(ab);
        }

        /// <summary>
        /// Reads a length-prefixed blob and converts it back to a ResourceIcon.
        /// </summary>
        private ResourceIcon _ReadIcon( SizeReader reader)
        {
            return ResourceIcon.CreateFromBinary( _ReadCountedBytes(reader));
        }

        /// <summary>
        /// Writes the length-delimited native Mac icon artwork of the icon, if it has any.
        /// </summary>
        private static void _WriteMacIcnsIf(BinaryWriter writer, ResourceIcon icon)
        {
            // Writes nothing for a null icon or an icon without Mac artwork. The reader tells
            // absence from presence by whether bytes remain in the record.
            byte[] icns = icon?.MacIcns;
            if (icns != null)
            {
                writer.Write(icns.Length);
                writer.Write(icns);
            }
        }

        /// <summary>
        /// Reads the optional Mac artwork that follows an icon. Images before 3.5 and records with
        /// no bytes left are skipped; a zero length means no artwork.
        /// </summary>
        private void _ReadMacIcnsIf(SizeReader reader, ResourceIcon icon)
        {
            // Images before schema v3.5 contain no native Mac icon artwork here.
            if (_version < MacMetadataImageVersion || !reader.CanRead)
                return;

            byte[] icns = _ReadCountedBytes(reader);
            SetMacIcnsIf(icon, (icns.Length == 0) ? null : icns, "record");
        }

        /// <summary>
        /// Rejects a negative length or one larger than what is left in the record. For example, a
        /// length of 500 with 120 bytes left throws instead of reading past the record.
        /// </summary>
        private static byte[] _ReadCountedBytes(SizeReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > reader.RemainingBytes)
                throw new InvalidDataException(String.Format("Invalid icon length {0}.", length));
            return reader.ReadBytes(length);
        }
        #endregion

        #region Metadata (Version + License + Icon)

        /// <summary>
        /// Attaches Mac artwork to an icon only when both exist. Artwork without an icon, or
        /// artwork the setter rejects, is traced and dropped instead of failing the load.
        /// </summary>
        internal static void SetMacIcnsIf(ResourceIcon icon, byte[] icns, string where)
        {
            if (icns == null)
                return;
            if (icon == null)
            {
                Trace.WriteLine(String.Format("Ignoring native Mac {0} icon artwork without an ICO preview.", where));
                return;
            }
            // The MacIcns setter throws InvalidDataException for artwork it doesn't accept, and
            // that is caught here.
            try
            {
                icon.MacIcns = icns;
            }
            catch (InvalidDataException ex)
            {
                Trace.WriteLine(String.Format("Ignoring invalid native Mac {0} icon artwork: {1}", where, ex.Message));
            }
        }

        /// <summary>
        /// Reads the metadata record. The icon and the Mac artwork are optional trailing parts, so
        /// the reader checks for remaining bytes before each.
        /// </summary>
        private void _LoadMetadata(BinaryReader reader)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                _config.StandardMetadata.Title = sizeReader.ReadString();
                _config.StandardMetadata.Version = sizeReader.ReadString();
                _config.StandardMetadata.Description = sizeReader.ReadString();
                _config.StandardMetadata.Publisher = sizeReader.ReadString();
                _config.StandardMetadata.Website = sizeReader.ReadString();

                // Each custom entry is a property string followed by a value string, as
                // _WriteMetadata writes them.
                int count = sizeReader.ReadInt32();
                for (int p = 0; p < count; p++)
                {
                    string sProperty = sizeReader.ReadString();
                    string sValue = sizeReader.ReadString();
                    _config.CustomMetadata.Add(new CustomMetadataItem(sProperty, sValue));
                }

                // The ICO length is always written by this code, but older records may end before
                // it.
                if (sizeReader.CanRead)
                {
                    int cb = sizeReader.ReadInt32();
                    // Lengths outside 0 to 1 GB (1 << 30 bytes) only trigger a warning; the read
                    // still goes ahead.
                    if (cb < 0 || cb > (1 << 30)) // 1 GB
                        Trace.WriteLine(String.Format("Unusual IconResource length, may fail to read: {0}", cb));
                    if (cb > 0)
                    {
                        byte[] ab = sizeReader.ReadBytes(cb);
                        using (MemoryStream fs = new MemoryStream(ab))
                        {
                            _config.IconResource = ResourceIcon.CreateResource(fs);
                        }
                    }
                }

                if (sizeReader.CanRead)
                {
                    // Application icon artwork stored as native Mac artwork.
                    byte[] icnsPayload = null;
                    // From 3.5 on, the artwork is a plain length-prefixed block. A length that
                    // doesn't fit in what remains is traced and ignored.
                    if (_version >= MacMetadataImageVersion)
                    {
                        // Fewer than 4 bytes left yields -1, which takes the invalid-length
                        // branch.
                        int cbIcns = sizeReader.RemainingBytes >= 4 ? sizeReader.ReadInt32() : -1;
                        if (cbIcns > 0 && cbIcns <= sizeReader.RemainingBytes)
                            icnsPayload = sizeReader.ReadBytes(cbIcns);
                        else if (cbIcns != 0)
                            Trace.WriteLine(String.Format("Ignoring native application icon of invalid length {0}.", cbIcns));
                    }
                    else if (sizeReader.RemainingBytes >= 8 && sizeReader.ReadUInt32() == 0x314E4349u)
                    {
                        // Older images are only accepted after a 4-byte marker, and only when the
                        // length exactly equals the bytes left.
                        int cbIcns = sizeReader.ReadInt32();
                        if (cbIcns > 0 && cbIcns == sizeReader.RemainingBytes)
                            icnsPayload = sizeReader.ReadBytes(cbIcns);
                    }

                    // The artwork is dropped unless an ICO icon was loaded above.
                    SetMacIcnsIf(_config.IconResource, icnsPayload, "application");
                }
            }
        }

        /// <summary>
        /// Writes the metadata record: five standard strings, the custom entries, the ICO bytes,
        /// and the Mac artwork if there is any.
        /// </summary>
        private void _WriteMetadata( BinaryWriter writer)
        {
            writer.Write( (uint)ObjectType.AppMetadata);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(_NotNull(_config.StandardMetadata.Title));
                    stmEncrypted.Write(_NotNull(_config.StandardMetadata.Version));
                    stmEncrypted.Write(_NotNull(_config.StandardMetadata.Description));
                    stmEncrypted.Write(_NotNull(_config.StandardMetadata.Publisher));
                    stmEncrypted.Write(_NotNull(_config.StandardMetadata.Website));

                    stmEncrypted.Write(_config.CustomMetadata.Count);
                    foreach (CustomMetadataItem item in _config.CustomMetadata)
                    {
                        stmEncrypted.Write(_NotNull(item.Property));
                        stmEncrypted.Write(_NotNull(item.Value));
                    }

                    // With UseConfiguredIconOnly the configured icon resource is used as is;
                    // otherwise the icon the configuration resolves.
                    ResourceIcon icon = ( UseConfiguredIconOnly ?_config.IconResource : _config.GetResourceIcon());
                    byte[] icoData = new byte[0];

                    // A null icon leaves icoData empty, so a zero length is written and the loader
                    // sets no icon.
                    if (icon != null)
                    {
                        using( MemoryStream stmIcon = new MemoryStream())
                        {
                            icon.CreateIcoFile(stmIcon, true);
                            icoData = stmIcon.ToArray();
                        }
                    }
                    //write the ICO byte sequence, or 'zero' if the icon is NULL
                        stmEncrypted.Write(icoData.Length);
                        stmEncrypted.Write(icoData);
                    //write the Mac ICNS file byte sequence
                    byte[] icns = icon?.MacIcns;
                    // Only written when present. The loader recognises its absence by the record
                    // ending after the ICO bytes.
                    if (icns != null)
                    {
                        stmEncrypted.Write(icns.Length);
                        stmEncrypted.Write(icns);
                    }
                }
            }
        }
        #endregion

        #region Shims

        /// <summary>
        /// Writes one shim as an encrypted record: a placeholder bool, the parameter, the module
        /// file name, the architecture and the shim type.
        /// </summary>
        private void _WriteShim( BinaryWriter writer, Shim shim)
        {
            writer.Write((uint)ObjectType.ShimInfo);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    // A constant true that the loader reads and discards.
                    stmEncrypted.Write(true);
                    stmEncrypted.Write(_NotNull(shim.Parameter));

                    // Only the file name is stored; the loader rebuilds the full path under a
                    // fixed folder below @APPDIR@.
                    string shimModuleName = System.IO.Path.GetFileName(shim.SourcePath);
                    stmEncrypted.Write(_NotNull(shimModuleName));

                    // Maps OSArchitecture to the stored enum. Anything else becomes Unknown and
                    // loads back as a null architecture.
                    ShimArchitecture architecture =
                        shim.Architecture == OSArchitecture.x86 ? ShimArchitecture.x86 :
                        shim.Architecture == OSArchitecture.x64 ? ShimArchitecture.x64 :
                        shim.Architecture == OSArchitecture.Arm64 ? ShimArchitecture.Arm64 :
                            ShimArchitecture.Unknown;

                    stmEncrypted.Write((int)architecture);
                    stmEncrypted.Write((int)shim.Type);
                }
            }
        }

        /// <summary>
        /// Reads one shim and routes it by type. Directory and script shims change configuration
        /// settings; every other type is added to the startup or shutdown shim list.
        /// </summary>
        private void _LoadShim( BinaryReader reader)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                // The placeholder bool that _WriteShim always writes.
                sizeReader.ReadBoolean();
                string parameter = sizeReader.ReadString();
                string shimModuleName = sizeReader.ReadString();
                ShimArchitecture shimArchitecture = (ShimArchitecture)sizeReader.ReadInt32();

                OSArchitecture? architecture;
                switch (shimArchitecture)
                {
                    case ShimArchitecture.Arm64:
                        architecture = OSArchitecture.Arm64;
                        break;
                    case ShimArchitecture.x64:
                        architecture = OSArchitecture.x64;
                        break;
                    case ShimArchitecture.x86:
                        architecture = OSArchitecture.x86;
                        break;
                    default:
                        architecture = null;
                        break;
                }

                Shim.ShimType type = (Shim.ShimType)sizeReader.ReadInt32();
                switch (type)
                {
                    // Only the x64 entry of an ActiveDirectory shim is applied, so entries for
                    // other architectures don't apply the same settings again.
                    case Shim.ShimType.ActiveDirectory:
                    {
                        if (architecture == OSArchitecture.x64)
                            _config.ActiveDirectory.FromShimParameter(parameter);
                    }
                    break;

                    // Only x64 script shims are applied. Startup shims set the startup script and
                    // its exit behaviour, shutdown shims set the shutdown script. RunAsAdmin is
                    // overwritten by each one, so the last one read wins.
                    case Shim.ShimType.Script:
                    {
                        if (architecture == OSArchitecture.x64)
                        {
                            string scriptPath;
                            bool runAsAdmin;
                            bool exitOnNonZeroReturnValue;
                            Scripts.FromShimParameter(parameter, out scriptPath, out runAsAdmin, out exitOnNonZeroReturnValue);
                            _config.Scripts.RunAsAdmin = runAsAdmin;
                            if (!_startupShimLoadComplete)
                            {
                                _config.Scripts.StartupScriptPath = scriptPath;
                                _config.Scripts.ExitOnNonZeroReturnValue = exitOnNonZeroReturnValue;
                            }
                            else
                            {
                                _config.Scripts.ShutdownScriptPath = scriptPath;
                            }
                        }
                    }
                    break;

                    // User shims and unknown types keep their type and architecture, with the
                    // module path rebuilt under a fixed folder below @APPDIR@.
                    case Shim.ShimType.User:
                    default:
                    {
                        string shimPath = Path.Combine(@"@APPDIR@\__Xenocode", shimModuleName);
                        if (!_startupShimLoadComplete)
                            _config.StartupShims.Add(shimPath, parameter, architecture, type);
                        else
                            _config.ShutdownShims.Add(shimPath, parameter, architecture, type);
                    }
                    break;
                }
            }
        }
        #endregion

        #region XLayers Info

        /// <summary>
        /// Writes the search pattern, then a count and the names of the required layers.
        /// </summary>
        private void _WriteXLayersInfo( BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.XLayersInfo);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(_NotNull(_config.XLayers.XLayerSearchPattern));
                    stmEncrypted.Write(_config.XLayers.RequiredXLayers.Count);
                    foreach (string sXLayerName in _config.XLayers.RequiredXLayers)
                    {
                        stmEncrypted.Write(sXLayerName);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the fields in the order _WriteXLayersInfo writes them and adds each required name
        /// through AddRequiredXLayer.
        /// </summary>
        private void _LoadXLayersInfo( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                _config.XLayers.XLayerSearchPattern = sizeReader.ReadString();
                int count = sizeReader.ReadInt32();
                for( int p = 0; p < count; p++)
                {
                    _config.XLayers.AddRequiredXLayer( sizeReader.ReadString());
                }
            }
        }

        #endregion

        #region Named Object Isolation info

        /// <summary>
        /// Writes the enabled flag and a count, then all regex strings, then all replacement
        /// strings. The loader pairs them by index.
        /// </summary>
        private void _WriteNamedObjIsolationInfo( BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.NamedObjectIsolation);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( _config.NamedObjectIsolation.Enabled);
                    stmEncrypted.Write( _config.NamedObjectIsolation.ExceptionList.Count);
                    foreach( NamedObjectIsolation.RegexException ex in _config.NamedObjectIsolation.ExceptionList)
                    {
                        stmEncrypted.Write( ex.Regex);
                    }
                    foreach( NamedObjectIsolation.RegexException ex in _config.NamedObjectIsolation.ExceptionList)
                    {
                        stmEncrypted.Write( ex.Replacement);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the regexes into a list first, then pairs each with the next replacement string by
        /// index.
        /// </summary>
        private void _LoadNamedObjIsolationInfo( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                _config.NamedObjectIsolation.Enabled = sizeReader.ReadBoolean();
                int count = sizeReader.ReadInt32();
                // Each string takes at least one byte, so a count larger than the bytes left can't
                // be valid and is rejected before the list is allocated.
                if( count < 0 || count > sizeReader.RemainingBytes)
                    throw new InvalidDataException(Resources.XLayerCorrupt);
                List<string> list = new List<string>( count);
                for( int p = 0; p < count; p++)
                {
                    list.Add( sizeReader.ReadString());
                }
                for( int p = 0; p < count; p++)
                {
                    NamedObjectIsolation.RegexException ex = new NamedObjectIsolation.RegexException( list[p], sizeReader.ReadString());
                    _config.NamedObjectIsolation.AddException( ex);
                }
            }
        }

        /// <summary>
        /// The enabled flag was appended later; when it is missing the snapshot directory loads as
        /// enabled.
        /// </summary>
        private void _LoadSnapshotInfo( BinaryReader reader, Layer layer)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                SpecialFolder folder = (SpecialFolder)sizeReader.ReadInt32();
                string path = sizeReader.ReadString();
                bool enabled = sizeReader.CanRead ? sizeReader.ReadBoolean() : true;
                layer.SnapshotDirectories.AddSnapshotDirectory(folder, path, enabled);
            }
        }

        #endregion

        #region Splash Screen

        /// <summary>
        /// Reads the flag, the transparency as an ARGB int, and the display time. The flag is read
        /// only to keep the fields aligned; the splash path itself is not stored.
        /// </summary>
        private void _LoadSplash( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                bool hasImage = sizeReader.ReadBoolean();
                _config.Splash.SplashTransparency = System.Drawing.Color.FromArgb( sizeReader.ReadInt32());
                _config.Splash.DisplaySeconds = sizeReader.ReadInt32();
            }
        }

        /// <summary>
        /// Writes whether a splash path is set, the transparency colour as ARGB, and the display
        /// time.
        /// </summary>
        private void _WriteSplash( BinaryWriter writer)
        {
            bool bSplashPresent = !string.IsNullOrEmpty( _config.Splash.SplashPath);
            int iTransparency = _config.Splash.SplashTransparency.ToArgb();

            writer.Write((uint)ObjectType.Splash);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( bSplashPresent);

                    stmEncrypted.Write( iTransparency);

                    stmEncrypted.Write(_config.Splash.DisplaySeconds);
                }
            }
        }
        #endregion

        #region Licensing Info

        /// <summary>
        /// Writes the licensing record. Trial mode takes its date and warning days from
        /// ConfigSettings; otherwise they come from the timebomb settings and web-time URL.
        /// Normalized images leave the record out.
        /// </summary>
        private void _WriteLicense( BinaryWriter writer)
        {
            if(_fNormalize)
                return;

            LicenseFlag flag = 0;
            string strLicenseFileName = string.Empty;
            string strEmailAddress = string.Empty;
            bool requireRunTimeKey = false;
            string proxyAddress = string.Empty;
            string proxyUser = string.Empty;
            int proxyPort = 0;
            long expDate = 0L;
            int warningDays;
            int daysLimit = 0;
            bool disallowUnreachable = true;
            bool trialMode = false;

            DateTime expDateTime = DateTime.MaxValue;
            // Fills the file name, email, trial flag, expiry and warning days. An expiry of
            // DateTime.MaxValue means none, and expDate stays 0.
            ConfigSettings.GetLicenseInfo( out strLicenseFileName, out strEmailAddress, out trialMode, out expDateTime, out warningDays);
            if (expDateTime != DateTime.MaxValue)
                expDate = expDateTime.ToFileTimeUtc();
            if (trialMode)
            {
                flag |= LicenseFlag.TrialMode;
            }
            else
            {
                // Dates before NoTimebombDate count as a real expiry; the loader turns a stored 0
                // back into NoTimebombDate.
                if( _config.Timebomb.ExpirationDate < TimebombConfig.NoTimebombDate)
                {
                    DateTime date = _config.Timebomb.ExpirationDate;
                    expDate = date.ToFileTimeUtc();
                }
                daysLimit = _config.Timebomb.DaysLimit;
                warningDays = _config.Timebomb.ExpirationWarningDays;
                // The web-time URL is split into fields: https becomes a bool, the host and port
                // go in the proxy slots, and the path with query goes in the user slot.
                if( _config.Timebomb.WebTimeUrl != null)
                {
                    requireRunTimeKey = string.Compare(_config.Timebomb.WebTimeUrl.Scheme, Uri.UriSchemeHttps, true) == 0;
                    proxyAddress = _config.Timebomb.WebTimeUrl.Host;
                    proxyUser = _config.Timebomb.WebTimeUrl.PathAndQuery;
                    proxyPort = _config.Timebomb.WebTimeUrl.Port;
                    disallowUnreachable = _config.Timebomb.DisallowUnreachable;
                }
            }

            writer.Write((uint)ObjectType.Licensing);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                // Format number written after the flags; the loader reads it but doesn't branch on
                // it.
                const Int32 iDataFormat = 3;
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    // Written first; the loader reads this slot into fileVersion.
                    stmEncrypted.Write((int)flag);

                    stmEncrypted.Write(iDataFormat);

                    stmEncrypted.Write( strEmailAddress);
                    stmEncrypted.Write("");

                    stmEncrypted.Write( expDate);

                    // Four placeholder strings that the loader reads as customer name, license
                    // key, start date and hardware key.
                    stmEncrypted.Write( string.Empty);
                    stmEncrypted.Write(string.Empty);
                    stmEncrypted.Write(string.Empty);
                    stmEncrypted.Write(string.Empty);
                    stmEncrypted.Write( daysLimit);

                    // A new braced GUID on every save, so two saves of the same configuration
                    // differ here. The loader reads and discards it.
                    stmEncrypted.Write(Guid.NewGuid().ToString("B").ToUpper());
                    stmEncrypted.Write( warningDays);
                    stmEncrypted.Write( requireRunTimeKey);
                    stmEncrypted.Write(proxyAddress);
                    stmEncrypted.Write(proxyUser);
                    stmEncrypted.Write(proxyPort);
                    stmEncrypted.Write(disallowUnreachable);
                    // Today's UTC date as a file time; the loader skips it with ReadInt64.
                    stmEncrypted.Write(DateTime.UtcNow.Date.ToFileTimeUtc());
                    stmEncrypted.Write(strLicenseFileName);
                }
            }
        }

        /// <summary>
        /// Reads the licensing record in _WriteLicense's order and rebuilds the timebomb settings,
        /// the web-time URL and the License.
        /// </summary>
        private void _LoadLicense( BinaryReader reader)
        {
            string sUserID;
            string email;
            int fileVersion;
            int iDataFormat;

            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                fileVersion = sizeReader.ReadInt32();

                iDataFormat = sizeReader.ReadInt32();

                email = sizeReader.ReadString();
                sUserID = sizeReader.ReadString();

                long expDate = sizeReader.ReadInt64();
                // A stored 0 is the writer's marker for no expiry.
                if (expDate == 0)
                    _config.Timebomb.ExpirationDate = TimebombConfig.NoTimebombDate;
                else
                    _config.Timebomb.ExpirationDate = DateTime.FromFileTimeUtc(expDate);

                string sCustomerName = sizeReader.ReadString();
                string sLicenseKey = sizeReader.ReadString();
                string sStartDate = sizeReader.ReadString();
                string sHardwareKey = sizeReader.ReadString();

                _config.Timebomb.DaysLimit = sizeReader.ReadInt32();
                string guid = sizeReader.ReadString();
                _config.Timebomb.ExpirationWarningDays = sizeReader.ReadInt32();
                bool fUseHttps = sizeReader.ReadBoolean();
                string proxyHost = sizeReader.ReadString();
                string proxyPath = sizeReader.ReadString();
                int proxyPort = sizeReader.ReadInt32();
                // An empty host means no web-time URL was set. Otherwise the query is split off
                // the stored path, so "/a?b=1" becomes path "/a" and query "?b=1" for UriBuilder.
                if (!string.IsNullOrEmpty(proxyHost))
                {
                    int queryPos = proxyPath.IndexOf('?');
                    string pathOnly = proxyPath;
                    string queryOnly = "";
                    if (queryPos >= 0)
                    {
                        pathOnly = proxyPath.Substring(0, queryPos);
                        queryOnly = proxyPath.Substring(queryPos);
                    }
                    UriBuilder builder = new UriBuilder(fUseHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, proxyHost, proxyPort, pathOnly, queryOnly);
                    _config.Timebomb.WebTimeUrl = builder.Uri;
                }
                _config.Timebomb.DisallowUnreachable = sizeReader.ReadBoolean();
                // The save date the writer stored is skipped.
                sizeReader.ReadInt64();
                string strLicenseFileName = sizeReader.ReadString();
                _config.License = new License( strLicenseFileName);
            }
        }

        #endregion

        #region LayersLoad & Write

        /// <summary>
        /// Resolves the layer named in a layer header. System layers are only looked up, or created
        /// when PreserveUnknownSystemLayers is set; other layers are reused by name or created.
        /// </summary>
        private Layer _LoadLayerHeader( BinaryReader reader)
        {
            Layer layer = null;
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sName = sizeReader.ReadString();
                LayerFlag flag = (LayerFlag)sizeReader.ReadInt32();
                // A null result for an unknown system layer makes _LoadComplexType skip the whole
                // layer body.
                if (0 != (flag & LayerFlag.SystemLayer))
                {
                    layer = _config.Layers.GetSystemLayer(sName);
                    if (null == layer && PreserveUnknownSystemLayers)
                    {
                        layer = _config.Layers.GetOrCreateImageSystemLayer(sName);
                    }
                }
                else if (_config.Layers.Contains(sName))
                {
                    // Reusing a layer with the same name merges the loaded contents into it
                    // instead of adding a duplicate.
                    layer = _config.Layers[sName];
                }
                else
                {
                    // A new layer is registered with AddOrReplace before its children load, so the
                    // children can find it through the configuration.
                    layer = new Layer(_config);
                    layer.Name = sName;
                    _config.Layers.AddOrReplace(layer);
                }
            }
            return layer;
        }

        /// <summary>
        /// Writes one layer record: header, condition, and then each section as a collection. Some
        /// sections are left out in setup-only mode.
        /// </summary>
        private void _WriteLayer( BinaryWriter writer, Stream stmPayloadData, Layer layer, bool systemLayer)
        {
            writer.Write((uint)ObjectType.Layer);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                List<string> fontCandidateFiles = new List<string>();
                // Font candidates are the files directly inside the two font folders whose
                // extension is in _asFontExtensions; subfolders are not searched.
                if (!_fSetupOnly)
                {
                    //look for font candidates in the font dirs of the project
                    string[] aPaths = { @"@WINDIR@\Fonts", @"@APPDATALOCAL@\Microsoft\Windows\Fonts" };
                    foreach (string path in aPaths)
                    {
                        VirtualDirNode dir = layer.Filesystem.GetDir(path, false);
                        if (dir == null)
                            continue;
                        foreach (VirtualFileNode node in dir.Items)
                        {
                            if (_IsFontCandidate(node.Name))
                            {
                                string strFullPath = node.GetFullPath();
                                fontCandidateFiles.Add(strFullPath);
                            }
                        }
                    }
                }

                // The header must be the first child, because the loader builds the Layer from it
                // before it reads anything else.
                _WriteLayerHeader(sizeWriter, layer, systemLayer);
                // Always written, even for a null condition, which becomes three empty strings and
                // loads back as no condition.
                _WriteCondition(sizeWriter, layer.Condition);

                if (!_fSetupOnly)
                {
                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.Directory));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        // Each root directory is written recursively by _WriteFilesystemDirNode,
                        // which also fills the payload stream.
                        itemSizeWriter.Write(layer.Filesystem.Roots.Count);
                        foreach (VirtualDirNode dir in layer.Filesystem.Roots)
                        {
                            _WriteFilesystemDirNode(itemSizeWriter, dir, stmPayloadData);
                        }
                    }

                    // Semantic files are written whenever the layer is not setup-only.
                    sizeWriter.Write((uint) (ObjectType.CollectionBit|ObjectType.SemanticFile));
                    using (SizeWriter itemSizeWriter = new SizeWriter( sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write(layer.SemanticFiles.Count);
                        foreach (var files in layer.SemanticFiles)
                        {
                            _WriteSemanticFile(itemSizeWriter, files);
                        }
                    }

                    // Registry roots are written recursively, values before subkeys.
                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.RegKey));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write( layer.Registry.Roots.Count);
                        foreach( VirtualKeyNode key in layer.Registry.Roots)
                        {
                            _WriteRegistryKeyNode( itemSizeWriter, key);
                        }
                    }
                }

                // Services are written even in setup-only mode, so a setup image carries them.
                sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.Service));
                using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write( layer.Services.Count);
                    foreach( Service service in layer.Services)
                    {
                        _WriteService( itemSizeWriter, service);
                    }
                }

                if( !_fSetupOnly)
                {
                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.EnvironmentVariable));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write( layer.EnvironmentVariables.Count);
                        foreach( EnvironmentVariable variable in layer.EnvironmentVariables)
                        {
                            _WriteEnvironmentVariable( itemSizeWriter, variable);
                        }
                    }

                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.EnvironmentVariableEx));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write( layer.EnvironmentVariablesEx.Count);
                        foreach( EnvironmentVariableEx variable in layer.EnvironmentVariablesEx)
                        {
                            _WriteEnvironmentVariableEx( itemSizeWriter, variable);
                        }
                    }

                    sizeWriter.Write((uint)( ObjectType.CollectionBit | ObjectType.PortMap));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write(layer.PortMaps.Count);
                        foreach (string item in layer.PortMaps)
                        {
                            _WritePortMap(itemSizeWriter, item);
                        }
                    }

                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.ObjectMap));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write(layer.ObjectMaps.Count);
                        foreach (string item in layer.ObjectMaps)
                        {
                            _WriteObjectMap(itemSizeWriter, item);
                        }
                    }

                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.ShellExtension));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write(layer.ShellExtensions.Count);
                        foreach (ShellExtension extension in layer.ShellExtensions)
                        {
                            _WriteShellExtension(itemSizeWriter, extension);
                        }
                    }
                }
                // Typed Unspecified because a layer's shortcut list mixes folders and shortcuts;
                // the loader's item-type check is off for this type.
                sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.Unspecified));
                using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write(layer.Shortcuts.Count);
                    foreach (Shortcut shortcut in layer.Shortcuts)
                    {
                        _WriteShortcut(itemSizeWriter, shortcut);
                    }
                }
                // ProgIds are written before extensions; writing their headers also adds their
                // properties to _properties.
                sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.ProgId));
                using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write(layer.ProgIds.Count);
                    foreach (ProgId progId in layer.ProgIds)
                    {
                        _WriteProgId(itemSizeWriter, progId);
                    }
                }

                // Extensions use the flat layout and load with the Layer as context through
                // _LoadExtension.
                sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.Extension));
                using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write(layer.Extensions.Count);
                    foreach (Extension extension in layer.Extensions)
                    {
                        _WriteExtension(itemSizeWriter, extension);
                    }
                }
                if (!_fSetupOnly)
                {
                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.Font));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write(fontCandidateFiles.Count);
                        foreach (string candidate in fontCandidateFiles)
                        {
                            _WriteFontCandidate(itemSizeWriter, candidate);
                        }
                    }

                    sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.SnapshotDirectory));
                    using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write(layer.SnapshotDirectories.Count);
                        foreach (SnapshotDirectory dir in layer.SnapshotDirectories)
                        {
                            _WriteSnapshotDir(itemSizeWriter, dir);
                        }
                    }
                }

                sizeWriter.Write((uint)(ObjectType.CollectionBit | ObjectType.DefaultProgram));
                using (SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write(layer.DefaultPrograms.Count);
                    foreach (DefaultProgram defaultProgram in layer.DefaultPrograms)
                    {
                        _WriteDefaultPrograms(itemSizeWriter, defaultProgram);
                    }
                }

            }
        }

        /// <summary>
        /// A semantic file record must sit inside a layer, so a missing Layer context means the
        /// image is corrupt.
        /// </summary>
        private void _LoadSemanticFile(BinaryReader reader, Layer layer)
        {
            if (layer == null)
                throw new InvalidDataException(Resources.XLayerCorrupt);

            using (SizeReader contribution = _GetDecryptingReader(reader))
            {
                string path = contribution.ReadString();
                string definition = contribution.ReadString();
                layer.SemanticFiles.Add(new SemanticFileContribution(path, definition));
            }
        }

        /// <summary>
        /// Writes the path and definition as one encrypted record; the loader reads them back in
        /// the same order.
        /// </summary>
        private void _WriteSemanticFile(BinaryWriter writer, SemanticFileContribution contribution)
        {
            writer.Write((uint)ObjectType.SemanticFile);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            using (BinaryWriter encryptedWriter = _GetEncryptionWriter(sizeWriter))
            {
                encryptedWriter.Write(contribution.Path);
                encryptedWriter.Write(contribution.Definition);
            }
        }

        /// <summary>
        /// Writes the name and the layer flags; SystemLayer is set for layers from GetSystemLayers.
        /// </summary>
        private void _WriteLayerHeader( BinaryWriter writer, Layer layer, bool systemLayer)
        {
            writer.Write((uint)ObjectType.LayerHeader);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(layer.Name);
                    LayerFlag flag = 0;
                    if (systemLayer)
                        flag |= LayerFlag.SystemLayer;
                    stmEncrypted.Write( (int)flag);
                }
            }
        }

        /// <summary>
        /// A null result, meaning an empty variable, leaves the layer's current condition
        /// unchanged.
        /// </summary>
        private void _LoadCondition( BinaryReader reader, Layer layer)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                LayerCondition condition = _InnerLoadCondition( sizeReader);
                if( condition != null)
                    layer.Condition = condition;
            }
        }

        /// <summary>
        /// Reads a condition as three strings: variable, operator and value. BOOL conditions are
        /// followed by as many child conditions as their value gives, read recursively. An empty
        /// variable returns null.
        /// </summary>
        private LayerCondition _InnerLoadCondition( SizeReader decryptSizeReader)
        {
            string variable = decryptSizeReader.ReadString();
            string op = decryptSizeReader.ReadString();
            string value = decryptSizeReader.ReadString();

            if (!string.IsNullOrEmpty(variable))
            {
                // The name as stored is kept for unknown conditions so that they are written back
                // unchanged; only the switch uses the uppercase form.
                string canonicalName = variable;
                variable = variable.ToUpperInvariant();
                LayerCondition.Operator eOp;
                // An operator this reader doesn't know turns the condition into a
                // LayerUnknownCondition that is written back unchanged.
                if (!Enum.TryParse<LayerCondition.Operator>(op, true, out eOp))
                {
                    // A BOOL group with an unknown operator still has children after it, so they
                    // must be read to keep the stream aligned, and they are kept with the group.
                    if (variable == "BOOL")
                    {
                        int count;
                        // The child count must be a non-negative integer; anything else can't be
                        // skipped and is treated as an invalid configuration.
                        if (!int.TryParse(value, out count) || count < 0)
                        {
                            throw new InvalidConfigException("Invalid condition group count: " + value);
                        }
                        List<LayerCondition> conditions = new List<LayerCondition>();
                        for (int i = 0; i < count; i++)
                        {
                            LayerCondition child = _InnerLoadCondition( decryptSizeReader);
                            if (null != child)
                                conditions.Add(child);
                        }
                        return LayerUnknownCondition.ForGroup(canonicalName, op, conditions);
                    }
                    return new LayerUnknownCondition(canonicalName, op, value);
                }

                switch (variable)
                {
                    case "OS":
                    {
                        LayerOSCondition.OSValue eValue;
                        if (!Enum.TryParse<LayerOSCondition.OSValue>(value, true, out eValue))
                        {
                            // "win2k" is accepted from older images with the operator adjusted:
                            // LessEqual becomes Less, and Equal, GreaterEqual and Greater become
                            // GreaterEqual. Any other unparsable OS value throws.
                            if (value.Equals("win2k", StringComparison.OrdinalIgnoreCase)) // backward compat for v2.x
                            {
                                variable = LayerOSCondition.OSValue.WinXP.ToString();
                                if (eOp == LayerCondition.Operator.LessEqual)
                                    eOp = LayerCondition.Operator.Less; 
                                else if (eOp == LayerCondition.Operator.Equal || eOp == LayerCondition.Operator.GreaterEqual || eOp == LayerCondition.Operator.Greater)
                                    eOp = LayerCondition.Operator.GreaterEqual;
                            }
                            else
                            {
                                throw new InvalidConfigException("Unknown OS value: " + value);
                            }
                        }
                        return new LayerOSCondition(eOp, eValue);
                    }

                    // int.Parse throws on a non-numeric count. A count of zero or less reads no
                    // children.
                    case "BOOL":
                    {
                        LayerBoolCondition c = new LayerBoolCondition(eOp);
                        int count = int.Parse(value);
                        for (int i = 0; i < count; i++)
                        {
                            LayerCondition child = _InnerLoadCondition( decryptSizeReader);
                            if( null != child)
                                c.Conditions.Add( child);
                        }
                        return c;
                    }
                    case "IE":
                    {
                        // The version must parse as an int; int.Parse throws otherwise.
                        return new LayerIECondition(eOp, int.Parse(value));
                    }

                    case "PLATFORM":
                    {
                        // The value is parsed by ParsePlatform; the writer only accepts these
                        // conditions for macOS targets.
                        return new LayerPlatformCondition(eOp, LayerPlatformCondition.ParsePlatform(value));
                    }

                    // legacy MachineRuntime condition always applied to app arch
                    case "APPARCHITECTURE":
                    // MACHINE is an older name read as an app-architecture condition. Enum.Parse
                    // ignores case and throws on an unknown architecture.
                    case "MACHINE":
                    {
                        return new LayerAppArchitectureCondition((OSArchitecture)Enum.Parse(typeof(OSArchitecture), value, true));
                    }

                    // legacy OSRuntime condition always applied to OS arch
                    case "OSARCHITECTURE":
                    // MACHINERUNTIME is an older name read as an OS-architecture condition.
                    case "MACHINERUNTIME":
                    {
                        return new LayerOSArchitectureCondition((OSArchitecture)Enum.Parse(typeof(OSArchitecture), value, true));
                    }

                    case "KEY":
                    {
                        return new LayerKeyCondition(eOp, value);
                    }

                    case "FILE":
                    {
                        return new LayerFileCondition(eOp, value);
                    }

                    case "LAYERVARIABLE":
                    {
                        return LayerVariableCondition.FromPackedValue(eOp, value);
                    }

                    // A known operator on an unknown variable is also kept as an unknown condition
                    // for a later save.
                    default:
                    {
                        return new LayerUnknownCondition(canonicalName, op, value);
                    }
                }
            }
            // An empty variable is how a null condition is written.
            return null;
        }

        /// <summary>
        /// Wraps the condition tree in one encrypted LayerCondition record.
        /// </summary>
        private void _WriteCondition( BinaryWriter writer, LayerCondition condition)
        {
            writer.Write( (uint)ObjectType.LayerCondition);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    _InnerWriteCondition( stmEncrypted, condition);
                }
            }
        }

        /// <summary>
        /// Writes the condition and then its children depth-first; a BOOL's value is its child
        /// count, so the loader knows how many to read back.
        /// </summary>
        private void _InnerWriteCondition( BinaryWriter writer, LayerCondition condition)
        {
            string variable = string.Empty;
            string op = string.Empty;
            string value = string.Empty;
            List<LayerCondition> children = new List<LayerCondition>();

            // A null condition writes three empty strings.
            if (condition != null)
            {
                if (condition is LayerOSCondition)
                {
                    LayerOSCondition osCondition = (LayerOSCondition)condition;
                    variable = "OS";
                    op = osCondition.Op.ToString();
                    value = osCondition.Value;
                    // Win11 passes ENVIRONMENT_OPS... which is >= comparison
                    if (value == LayerOSCondition.OSValue.Win11.ToString() && osCondition.Op == LayerCondition.Operator.Equal)
                    {
                        // A Win11 Equal condition is stored as GreaterEqual.
                        op = LayerCondition.Operator.GreaterEqual.ToString();
                    }
                }
                else if (condition is LayerBoolCondition)
                {
                    LayerBoolCondition boolCondition = (LayerBoolCondition)condition;
                    variable = "BOOL";
                    op = boolCondition.Op.ToString();
                    value = boolCondition.Conditions.Count.ToString();
                    children = boolCondition.Conditions;
                }
                else if (condition is LayerIECondition)
                {
                    LayerIECondition ieCondition = (LayerIECondition)condition;
                    variable = "IE";
                    op = ieCondition.Op.ToString();
                    value = ieCondition.Value;
                }
                else if (condition is LayerPlatformCondition)
                {
                    // A PLATFORM condition in a configuration whose target platform isn't macOS
                    // fails the save.
                    if (_config.VirtualMachine.TargetPlatform != TargetPlatformEnum.macOS)
                    {
                        throw new InvalidConfigException("PLATFORM conditions require a Mac image runtime.");
                    }
                    variable = condition.Name;
                    op = condition.Op.ToString();
                    value = condition.Value;
                }
                else if (condition is LayerAppArchitectureCondition)
                {
                    LayerAppArchitectureCondition appCondition = (LayerAppArchitectureCondition)condition;
                    variable = "APPARCHITECTURE";
                    op = appCondition.Op.ToString();
                    value = appCondition.Value;
                }
                else if (condition is LayerOSArchitectureCondition)
                {
                    LayerOSArchitectureCondition osCondition = (LayerOSArchitectureCondition)condition;
                    variable = "OSARCHITECTURE";
                    op = osCondition.Op.ToString();
                    value = osCondition.Value;
                }
                else if (condition is LayerKeyCondition)
                {
                    LayerKeyCondition registryCondition = (LayerKeyCondition)condition;
                    variable = "KEY";
                    op = registryCondition.Op.ToString();
                    value = registryCondition.Value;
                }
                else if (condition is LayerFileCondition)
                {
                    LayerFileCondition fileCondition = (LayerFileCondition)condition;
                    variable = "FILE";
                    op = fileCondition.Op.ToString();
                    value = fileCondition.Value;
                }
                else if (condition is LayerVariableCondition)
                {
                    LayerVariableCondition variableCondition = (LayerVariableCondition)condition;
                    variable = "LAYERVARIABLE";
                    op = variableCondition.Op.ToString();
                    value = variableCondition.Value;
                }
                else if (condition is LayerUnknownCondition)
                {
                    // Writes back the raw variable, operator and value kept at load, with any
                    // group children, so a newer reader sees its own condition again.
                    LayerUnknownCondition unknown = (LayerUnknownCondition)condition;
                    variable = unknown.Variable ?? String.Empty;
                    op = unknown.RawOperator ?? String.Empty;
                    value = unknown.Value ?? String.Empty;
                    if (unknown.Conditions != null)
                        children = new List<LayerCondition>(unknown.Conditions);
                }
                else
                {
                    //its not something we know about
                    throw new InvalidPackageException();
                }
            }

            writer.Write(variable);
            writer.Write(op);
            writer.Write(value);

            // For BOOL and group conditions the children follow their parent; for other types the
            // list is empty.
            foreach (var item in children)
                _InnerWriteCondition(writer, item);
        }

        /// <summary>
        /// Reads a key header and returns the key, with isolation and NoSync applied, as context
        /// for the key's values and subkeys.
        /// </summary>
        private static VirtualKeyNode _LoadRegistryKeyHeader( BinaryReader reader, object parent)
        {
            VirtualKeyNode key = null;
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                FileRegFlag flags = (FileRegFlag)sizeReader.ReadInt32();
                string name = sizeReader.ReadString();
                // A root key is requested from the layer's registry and a subkey from its parent
                // key, each with its own creation flag.
                if( parent is Layer)
                    key = (parent as Layer).Registry.GetKey( name, false);
                else
                    key = (parent as VirtualKeyNode).GetKey( name, true);
                // Throws for flags that carry no isolation bits.
                key.Isolation = ContainerIsolationFromFlags( flags);
                key.NoSync = (flags & FileRegFlag.NoSync) != 0;
            }
            return key;
        }

        /// <summary>
        /// Writes the header, then the values, then the subkeys, each subkey recursively.
        /// </summary>
        private void _WriteRegistryKeyNode( BinaryWriter writer, VirtualKeyNode node)
        {
            writer.Write( (uint)ObjectType.RegKey);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                _WriteRegistryKeyHeader( sizeWriter, node);

                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.RegValue));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write( node.Items.Count);
                    foreach( VirtualValueNode value in node.Items)
                    {
                        _WriteRegistryValueNode( itemSizeWriter, value);
                    }
                }

                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.RegKey));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write(node.Containers.Count);
                    foreach( VirtualKeyNode child in node.Containers)
                    {
                        _WriteRegistryKeyNode( itemSizeWriter, child);
                    }
                }
            }
        }

        /// <summary>
        /// Combines isolation bits with Empty and NoSync; the encrypted header holds the flags and
        /// the key name.
        /// </summary>
        private void _WriteRegistryKeyHeader( BinaryWriter writer, VirtualKeyNode node)
        {
            FileRegFlag flags = ContainerIsolationFlags(node.Isolation);
            if (node.AllChildrenCount == 0)
                flags |= FileRegFlag.Empty;
            if (node.NoSync)
                flags |= FileRegFlag.NoSync;
            writer.Write( (uint)ObjectType.RegKeyHeader);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (int)flags);
                    stmEncrypted.Write( node.Name);
                }
            }
        }

        /// <summary>
        /// Reads the name and its path tuples, then a ushort type tag and the value data for that
        /// type.
        /// </summary>
        private void _LoadRegValue( BinaryReader reader, VirtualKeyNode parent)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string name = sizeReader.ReadString();
                int[] aPathInformationTuples = _ReadTupleInformation( sizeReader);

                VirtualValueNode value = parent.GetValue( name, true, aPathInformationTuples);
                // The tag's meaning picks the layout that follows; an unknown tag throws.
                RegValueType type = (RegValueType)sizeReader.ReadUInt16();
                if( type == RegValueType.String)
                {
                    value.StringValue = sizeReader.ReadString();
                    value.PathInformationTuples = _ReadTupleInformation( sizeReader);
                }
                else if( type == RegValueType.ExpandString)
                {
                    value.ExpandStringValue = sizeReader.ReadString();
                    value.PathInformationTuples = _ReadTupleInformation( sizeReader);
                }
                else if( type == RegValueType.Binary)
                {
                    int length = sizeReader.ReadInt32();
                    // A blob longer than what is left in the record is rejected before it is
                    // allocated.
                    if( length < 0 || length > sizeReader.RemainingBytes)
                        throw new InvalidDataException(Resources.XLayerCorrupt);
                    value.BlobValue = sizeReader.ReadBytes(length);
                }
                else if( type == RegValueType.DWORD)
                {
                    value.UInt32Value = sizeReader.ReadUInt32();
                }
                else if( type == RegValueType.QWORD)
                {
                    value.UInt64Value = sizeReader.ReadUInt64();
                }
                else if( type == RegValueType.StringArray)
                {
                    int count = sizeReader.ReadInt32();
                    // Each string takes at least one byte, so a count above the bytes left is
                    // rejected.
                    if( count < 0 || count > sizeReader.RemainingBytes)
                        throw new InvalidDataException(Resources.XLayerCorrupt);
                    string[] aStrings = new string[count];
                    int[][] aaPathInformationTuples = new int[count][];
                    for( int i = 0; i < count; i++)
                    {
                        aStrings[i] = sizeReader.ReadString();
                        aaPathInformationTuples[i] = _ReadTupleInformation( sizeReader);
                    }
                    value.StringArrayValue = aStrings;
                    value.PathInformationTuplesArray = aaPathInformationTuples;
                }
                else if( type == RegValueType.Deleted)
                {
                    // No data follows a deleted value; it loads as a hidden value.
                    value.Isolation = VirtualNodeIsolation.Hide;
                }
                else
                {
                    // unknown type
                    throw new InvalidDataException(Resources.XLayerCorrupt);
                }
            }
        }

        /// <summary>
        /// Writes the name, its tuples, and then the first value form that is set, checked in this
        /// order: hidden, string, expand string, DWORD, QWORD, binary, string array.
        /// </summary>
        private void _WriteRegistryValueNode( BinaryWriter writer, VirtualValueNode node)
        {
            writer.Write((uint)ObjectType.RegValue);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(node.Name);
                    _WriteTupleInformation( stmEncrypted, node.NamePathInformationTuples);

                    // A hidden value is written as Deleted even if it also holds data.
                    if( node.Isolation == VirtualNodeIsolation.Hide)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.Deleted);
                    }
                    else if( node.StringValue != null)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.String);
                        stmEncrypted.Write(node.StringValue);
                        _WriteTupleInformation( stmEncrypted, node.PathInformationTuples);
                    }
                    else if( node.ExpandStringValue != null)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.ExpandString);
                        stmEncrypted.Write(node.ExpandStringValue);
                        _WriteTupleInformation( stmEncrypted, node.PathInformationTuples);
                    }
                    else if( node.UInt32Value != null)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.DWORD);
                        stmEncrypted.Write( node.UInt32Value.Value);
                    }
                    else if( node.UInt64Value != null)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.QWORD);
                        stmEncrypted.Write( node.UInt64Value.Value);
                    }
                    else if( node.BlobValue != null)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.Binary);
                        stmEncrypted.Write(node.BlobValue.Length);
                        stmEncrypted.Write(node.BlobValue);
                    }
                    else if( node.StringArrayValue != null)
                    {
                        stmEncrypted.Write( (ushort)RegValueType.StringArray);
                        stmEncrypted.Write(node.StringArrayValue.Length);
                        for( int i = 0; i < node.StringArrayValue.Length; i++)
                        {
                            stmEncrypted.Write(node.StringArrayValue[i]);
                            _WriteTupleInformation( stmEncrypted, node.PathInformationTuplesArray[i]);
                        }
                    }
                    else
                    {
                        // Handle the "Type None" case: write out the value as an empty string
                        Trace.WriteLine(string.Format("The registry node ({0}) is REG_NONE... turning into zero-length string", node.GetFullPath()));
                        // A value with no data of any kind is stored as an empty string with no
                        // tuples.
                        stmEncrypted.Write((ushort)RegValueType.String);
                        stmEncrypted.Write(string.Empty);
                        _WriteTupleInformation(stmEncrypted, null);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a count and that many 16-bit values. Example: 02 00 03 00 07 00 gives [3, 7].
        /// </summary>
        private int[] _ReadTupleInformation( BinaryReader reader)
        {
            // The count is read as a signed Int16, so a count written as a ushort above 32,767
            // reads back negative and is rejected as corrupt.
            int tupleCount = reader.ReadInt16();
            if( tupleCount < 0)
                throw new InvalidDataException(Resources.XLayerCorrupt);
            int[] result = new int[tupleCount];
            for( int p = 0; p < tupleCount; p++)
            {
                result[p] = reader.ReadUInt16();
            }
            return result;
        }

        /// <summary>
        /// Writes the count and each value as a ushort; a null array writes a count of 0.
        /// </summary>
        private void _WriteTupleInformation( BinaryWriter writer, int[] aValues)
        {
            if( aValues == null)
                writer.Write( (ushort)0);
            else
            {
                writer.Write( (ushort)aValues.Length);
                foreach( int oneValue in aValues)
                {
                    writer.Write( (ushort)oneValue);
                }
            }
        }

        /// <summary>
        /// Maps isolation to flag bits. WriteCopy sets both Merged and Isolated, and Snapshot sets
        /// Isolated and Snapshot. Any other isolation throws.
        /// </summary>
        public static FileRegFlag ContainerIsolationFlags( VirtualNodeIsolation isolation)
        {
            switch( isolation)
            {
                case VirtualNodeIsolation.Merge:
                    return FileRegFlag.Merged;
                case VirtualNodeIsolation.WriteCopy:
                    return FileRegFlag.Merged | FileRegFlag.Isolated;
                case VirtualNodeIsolation.Full:
                    return FileRegFlag.Isolated;
                case VirtualNodeIsolation.Snapshot:
                    return FileRegFlag.Isolated | FileRegFlag.Snapshot;
                case VirtualNodeIsolation.Hide:
                    return FileRegFlag.Deleted;
                default:
                    throw new InvalidConfigException();
            }
        }

        /// <summary>
        /// The inverse of ContainerIsolationFlags.
        /// </summary>
        public static VirtualNodeIsolation ContainerIsolationFromFlags( FileRegFlag flag)
        {
            // Tested first, because WriteCopy is the only mode with both bits set and would
            // otherwise read as Full or Merge.
            if( (flag & FileRegFlag.Isolated) != 0 && (flag & FileRegFlag.Merged) != 0)
                return VirtualNodeIsolation.WriteCopy;
            if( (flag & FileRegFlag.Isolated) != 0)
            {
                if( (flag & FileRegFlag.Snapshot) != 0)
                    return VirtualNodeIsolation.Snapshot;
                else
                    return VirtualNodeIsolation.Full;
            }
            if( (flag & FileRegFlag.Merged) != 0)
                return VirtualNodeIsolation.Merge;
            if( (flag & FileRegFlag.Deleted) != 0)
                return VirtualNodeIsolation.Hide;
            // No isolation bit at all can't be mapped; directories handle Defaulted before calling
            // here.
            throw new InvalidDataException(Resources.XLayerCorrupt);
        }

        /// <summary>
        /// Reads a directory header and returns the directory, with flags, isolation, Mac metadata
        /// and times applied, as context for the children.
        /// </summary>
        private VirtualDirNode _LoadDirectoryHeader( BinaryReader reader, object parent)
        {
            VirtualDirNode dir = null;
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                FileRegFlag flag = (FileRegFlag)sizeReader.ReadInt32();
                string name = sizeReader.ReadString();
                long created = sizeReader.ReadInt64();
                long modified = sizeReader.ReadInt64();
                // A directory directly under a layer is a platform root; deeper ones are children
                // of the parent directory.
                if( parent is Layer)
                    dir = (parent as Layer).Filesystem.GetOrAddPlatformRoot(name);
                else
                    dir = (parent as VirtualDirNode).GetDir(name, true);
                dir.Hide = (flag & FileRegFlag.Hidden) != 0;
                dir.ReadOnly = (flag & FileRegFlag.ReadOnly) != 0;
                // Defaulted is a "pseudo-isolation" flag, having no stored value
                if ((flag & (FileRegFlag.Isolated | FileRegFlag.Merged | FileRegFlag.Deleted)) == 0
                    && (flag & FileRegFlag.Defaulted) != 0)
                    dir.Isolation = VirtualNodeIsolation.Defaulted;
                else
                    dir.Isolation = ContainerIsolationFromFlags(flag);
                dir.NoSync = (flag & FileRegFlag.NoSync) != 0;
                // Cleared first so that a directory reused from earlier content or loaded from a
                // pre-3.5 image has no mode left over; MacFileMetadata.Read sets it when present.
                dir.UnixMode = null;
                if (_version >= MacMetadataImageVersion)
                    MacFileMetadata.Read(sizeReader, dir);
                // A stored 0 means the time was unknown when written, so the property is left as
                // it is.
                if (created != 0)
                    dir.Created = DateTime.FromFileTimeUtc(created);
                if (modified != 0)
                    dir.Modified = DateTime.FromFileTimeUtc(modified);
            }
            return dir;
        }

        /// <summary>
        /// Writes a directory: header, files, then subdirectories, recursively. A directory with a
        /// SourcePath is first filled from disk.
        /// </summary>
        private void _WriteFilesystemDirNode( BinaryWriter writer, VirtualDirNode node, Stream stmPayloadData)
        {
            writer.Write((uint)ObjectType.Directory);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
				// Only the top level of SourcePath is read here. Each subdirectory gets its own
				// SourcePath, so the recursive call below expands it the same way.
				if( !string.IsNullOrEmpty( node.SourcePath))
				{
					// internalize contents of node.SourcePath so that items in the VDir are all real...
					// this will ensure that they all get saved to the disk when VM creates / uses the compiled package

					foreach( string sSrcFile in LongFile.GetFiles(node.SourcePath, "*", SearchOption.TopDirectoryOnly))
					{
						string sFile = LongFile.GetFileName(sSrcFile);
						VirtualFileNode fileNode = node.GetFile(sFile, true);
                        fileNode.SetSourcePath(sSrcFile);
					}
					foreach( string sSubdir in LongFile.GetDirectories(node.SourcePath, "*", SearchOption.TopDirectoryOnly))
					{
						string sDir = LongFile.GetFileName(sSubdir);
						VirtualDirNode dirNode = node.GetDir(sDir, true);
                        dirNode.SourcePath = sSubdir;
					}
				}

                // The header is written after the expansion so that its Empty flag sees the added
                // children.
                _WriteDirectoryHeader( sizeWriter, node);

                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.File));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    // The count must equal the number of file records written below, which it does
                    // because every item is written.
                    itemSizeWriter.Write(node.Items.Count);
                    foreach( VirtualFileNode file in node.Items)
                    {
                        _WriteFilesystemFileNode( itemSizeWriter, file, stmPayloadData);
                    }
                }
                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.Directory));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write(node.Containers.Count);
                    foreach( VirtualDirNode child in node.Containers)
                    {
                        _WriteFilesystemDirNode( itemSizeWriter, child, stmPayloadData);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the flags for a directory. Defaulted stands alone in place of the isolation bits,
        /// and Empty, Hidden, ReadOnly and NoSync are OR-ed in.
        /// </summary>
        private void _WriteDirectoryHeader( BinaryWriter writer, VirtualDirNode node)
        {
            FileRegFlag flag;
            if (node.Isolation == VirtualNodeIsolation.Defaulted)
                flag = FileRegFlag.Defaulted;
            else 
                flag = ContainerIsolationFlags( node.Isolation);
            if( node.AllChildrenCount == 0)
                flag |= FileRegFlag.Empty;
            if( node.Hide)
                flag |= FileRegFlag.Hidden;
            if( node.ReadOnly)
                flag |= FileRegFlag.ReadOnly;
            if (node.NoSync)
                flag |= FileRegFlag.NoSync;

            writer.Write( (uint)ObjectType.DirectoryHeader);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (int)flag);
                    stmEncrypted.Write( node.Name);
                    // A missing time is written as 0, which the loader treats as unset.
                    stmEncrypted.Write( node.Created.HasValue ? node.Created.Value.ToFileTimeUtc() : 0L);
                    stmEncrypted.Write( node.Modified.HasValue ? node.Modified.Value.ToFileTimeUtc() : 0L);
                    // Adds Mac metadata when the node has any.
                    MacFileMetadata.WriteIf(stmEncrypted, node);
                }
            }
        }

        /// <summary>
        /// Images before 3.4 have no precache flag, so .exe, .dll and .ocx files are marked
        /// precacheable by extension. Newer images rely only on the stored flag.
        /// </summary>
        bool _IsPrecacheableByDefault( string sName)
        {
            Version hiddenNodesPhysicalSchema = new Version( 3, 4);
            if( _version >= hiddenNodesPhysicalSchema)
                return false;
            string ext = System.IO.Path.GetExtension( sName);
            return ext.Equals( ".exe", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals( ".dll", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals( ".ocx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a file record: flags, payload location, seed, name, hash and times. The file is
        /// added under its parent and its source is set to the payload location.
        /// </summary>
        void _LoadFile( BinaryReader reader, VirtualDirNode parent)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                FileRegFlag flag = (FileRegFlag)sizeReader.ReadInt32();
                // Privatized names are stored in altered form and converted back before the
                // lookup.
                bool privatize = (flag & FileRegFlag.Privatize) != 0;
                long offset = sizeReader.ReadInt64();
                long compressedSize = sizeReader.ReadInt64();
                long fileSize = sizeReader.ReadInt64();
                int randomSeed = sizeReader.ReadInt32();
                string fileName = sizeReader.ReadString();
                if (privatize)
                {
                    fileName = VirtualFileNode.UnprivatizeFileName(fileName);
                }
                // The 16-byte MD5 hash that the writer recorded for the content.
                byte[] md5hash = sizeReader.ReadBytes(16);
                long created = sizeReader.ReadInt64();
                long modified = sizeReader.ReadInt64();
                VirtualFileNode file = parent.GetFile(fileName, true);
                file.Hide = (flag & FileRegFlag.Hidden) != 0;
                file.ReadOnly = (flag & FileRegFlag.ReadOnly) != 0;
                file.SystemFile = (flag & FileRegFlag.System) != 0;
                file.Privatize = privatize;
                file.Upgradeable = (flag & FileRegFlag.Upgradeable) != 0;
                // Example: a pre-3.4 image with "setup.exe" and no Precacheable flag still loads
                // as precacheable.
                file.Precacheable = (flag & FileRegFlag.Precacheable) != 0
                    || _IsPrecacheableByDefault(fileName);
                // The file's content will come from the payload at this offset, decrypted with
                // randomSeed and expanded to fileSize.
                file.SetSourceSvm(offset, compressedSize, fileSize, randomSeed, md5hash, null, null);
                // Reset so that a reused node has no Mac state left over from before;
                // MacFileMetadata.Read restores it for 3.5 and later images.
                file.UnixMode = null;
                file.SymbolicLink = null;
                file.CodeSigningAttributes = null;
                if (_version >= MacMetadataImageVersion)
                {
                    MacFileMetadata.Read(sizeReader, file);
                    // Negative payload fields, or a symbolic link claiming content, mean the
                    // record is damaged.
                    if (offset < 0 || compressedSize < 0 || fileSize < 0
                        || (file.SymbolicLink != null && fileSize != 0))
                        throw new InvalidDataException("Invalid Mac filesystem payload sizes.");
                }
                // Files only have three isolation modes: Deleted loads as Hide, Defaulted as
                // Defaulted, everything else as Full.
                if ((flag & FileRegFlag.Deleted) != 0)
                    file.Isolation = VirtualNodeIsolation.Hide;
                else if ((flag & FileRegFlag.Defaulted) != 0)
                    file.Isolation = VirtualNodeIsolation.Defaulted;
                else
                    file.Isolation = VirtualNodeIsolation.Full;
                if (created != 0)
                    file.Created = DateTime.FromFileTimeUtc(created);
                if (modified != 0)
                    file.Modified = DateTime.FromFileTimeUtc(modified);
            }
        }

        /// <summary>
        /// Writes one file record, serializing the content first so that the record can carry its
        /// payload location.
        /// </summary>
        private void _WriteFilesystemFileNode( BinaryWriter writer, VirtualFileNode node, Stream stmPayloadData)
        {
            if( _status != null)
            {
                _status.StartObject( node.Name);
            }

            FileRegFlag flags = 0;
            // Deleted and Defaulted are the only isolation bits a file carries; the loader treats
            // every other file as Full.
            if (node.Isolation == VirtualNodeIsolation.Hide)
                flags |= FileRegFlag.Deleted;
            else if (node.Isolation == VirtualNodeIsolation.Defaulted)
                flags |= FileRegFlag.Defaulted;
            if( node.Hide)
                flags |= FileRegFlag.Hidden;
            if( node.ReadOnly)
                flags |= FileRegFlag.ReadOnly;
            if( node.SystemFile)
                flags |= FileRegFlag.System;
            if( node.Privatize)
                flags |= FileRegFlag.Privatize;
            if( node.Upgradeable)
                flags |= FileRegFlag.Upgradeable;
            if( node.Precacheable.GetValueOrDefault(false))
                flags |= FileRegFlag.Precacheable;

            PackageFileInfo fileInfo;
            // A hidden file has no content to store; its record carries zero offsets and the
            // placeholder hash.
            if (node.Isolation == VirtualNodeIsolation.Hide)
            {
                fileInfo = new PackageFileInfo();
                fileInfo.abHash = _abEmptyHash;
            }
            else
            {
                _SerializeFile(node, stmPayloadData, out fileInfo);
            }

            writer.Write((uint)ObjectType.File);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (int)flags);
                    stmEncrypted.Write( fileInfo.StartOffset);
                    stmEncrypted.Write( fileInfo.CompressedSize);
                    stmEncrypted.Write( fileInfo.FullSize);
                    stmEncrypted.Write( fileInfo.RandomSeed);
                    stmEncrypted.Write(node.Name);
                    stmEncrypted.Write( fileInfo.abHash);
                    stmEncrypted.Write( fileInfo.Created.HasValue ? fileInfo.Created.Value.ToFileTimeUtc() : 0L);
                    stmEncrypted.Write( fileInfo.Modified.HasValue ? fileInfo.Modified.Value.ToFileTimeUtc() : 0L);
                    MacFileMetadata.WriteIf(stmEncrypted, node);
                }
            }
        }

        /// <summary>
        /// Finds or creates the payload entry for one file. Contents already stored under the same
        /// MD5 are reused; new contents are appended, deflated and encrypted when compression is
        /// on.
        /// </summary>
        private void _SerializeFile( VirtualFileNode file, Stream stmPayloadData, out PackageFileInfo info)
        {
            try
            {
                // Normalized output has no payload, so only the hash is recorded and the offsets
                // stay 0.
                if (_fNormalize)
                {
                    info = new PackageFileInfo();
                    info.abHash = file.FileHash;
                    return;
                }

                // the file's MD5
                byte[] aMd5 = file.FileHash;

                // convert the MD5 byte[16] into a string for index comparison and add it to the table
                string sMd5 = Util.BlobToString(aMd5);

                // Identical contents are stored once. A second file with the same hash gets the
                // first file's offset, sizes and seed; only its times are read again.
                if (_tblEmbeddedInfo.ContainsKey(sMd5))
                {
                    info = ((PackageFileInfo)_tblEmbeddedInfo[sMd5]);

                    // The source is opened again only to read real file times or to verify it, and
                    // symbolic links use their own times.
                    if ((file.SymbolicLink == null && !string.IsNullOrEmpty(file.SourcePath)) || VerifyFileSourceContents)
                    {
                        using (Stream stmFile = file.CreateStream(true))
                        {
                            // Verification reads the whole source into Stream.Null, because the
                            // stored bytes are reused and not written again.
                            if (VerifyFileSourceContents)
                            {
                                CopyVerifiedFileContents(stmFile, Stream.Null, aMd5,
                                    stmFile.Length, file);
                            }
                            _SetFileTimes(file, stmFile, ref info);
                        }
                    }
                    else
                    {
                        _SetFileTimes(file, null, ref info);
                    }
                }
                else // if not embedded add the file to the VM Data embedded data stream
                {
                    // The content is stored now, and the stream also supplies the file times.
                    using (Stream stmFile = file.CreateStream(true))
                    {
                        // A node whose content can't be opened fails the save instead of writing
                        // an empty entry.
                        if (stmFile == null)
                        {
                            throw new System.Exception(MessagesX2.MissingSourceException);
                        }

                        info = new PackageFileInfo();
                        _SetFileTimes(file, stmFile, ref info);

                        long lCopyLength = stmFile.Length;
                        // Uncompressed contents of 16 MB (16,777,216 bytes) or more start on a 64
                        // KB boundary. Example: a 20 MB file at payload position 100,000 starts at
                        // 131,072.
                        if (!_config.VirtualMachine.CompressPayload)
                        {
                            // Align large uncompressed payloads; skip padding for small objects
                            if (lCopyLength >= 16 * 1024 * 1024)
                                stmPayloadData.Position = Util.AlignToNearest(stmPayloadData.Position, XLayerPayloadAlignment);
                        }
                        // Recorded after alignment, so StartOffset points at the content and not
                        // at the padding.
                        long start = stmPayloadData.Position;
                        // Each entry has its own seed; uncompressed payloads always get the fixed
                        // seed.
                        int iSeed = _GetSeed();

                        if (_config.VirtualMachine.CompressPayload)
                        {
                            // The stack is deflate, then encryption, then the payload stream; the
                            // loader must decrypt before it inflates.
                            DeflaterOutputStream deflate = new DeflaterOutputStream(new EncryptStream(stmPayloadData, iSeed), new Deflater(Deflater.BEST_COMPRESSION, false));

                            if (VerifyFileSourceContents)
                            {
                                CopyVerifiedFileContents(stmFile, deflate, aMd5,
                                    lCopyLength, file);
                            }
                            else
                            {
                                Util.CopyStream(stmFile, deflate);
                            }

                            // Finish flushes the remaining compressed bytes without disposing
                            // deflate, so the payload stream stays usable for later files.
                            deflate.Finish();
                        }
                        else  // uncompressed
                        {
                            if (VerifyFileSourceContents)
                            {
                                CopyVerifiedFileContents(stmFile, stmPayloadData,
                                    aMd5, lCopyLength, file);
                            }
                            else
                            {
                                Util.CopyStream(stmFile, stmPayloadData);
                            }

                            stmPayloadData.Flush();
                        }

                        // Bytes actually added to the payload: compressed size when deflating, the
                        // source length otherwise.
                        long nLength = (stmPayloadData.Position - start);

                        info.StartOffset = start;
                        info.CompressedSize = nLength;
                        info.FullSize = lCopyLength;
                        info.RandomSeed = iSeed;
                        info.abHash = file.FileHash;

                        // Registered only after a successful write, so a failed file is not reused
                        // by later duplicates.
                        _tblEmbeddedInfo.Add(sMd5, info);
                    }
                }
            }
            catch (Exception ex)
            {
                // The file path is traced, then the original exception is rethrown to the caller.
                Trace.WriteLine(string.Format("Exception while serializing file '{0}': {1}", file.GetFullPath(), ex));
                throw;
            }
        }

        /// <summary>
        /// Picks times for the record. Times from the opened stream or the source path come first,
        /// and explicit Created or Modified values on the node replace them.
        /// </summary>
        private static void _SetFileTimes( VirtualFileNode file, Stream stmFile, ref PackageFileInfo info)
        {
            info.Created = null;
            info.Modified = null;
            // Only real source files have times on disk; symbolic links and nodes without a
            // SourcePath skip this step.
            if( stmFile != null && file.SymbolicLink == null && !string.IsNullOrEmpty(file.SourcePath))
            {
                // An open FileStream supplies the times through its handle, without opening the
                // path again.
                FileStream fs = stmFile as FileStream;
                if( fs != null)
                {
                    DateTime dtCreated, dtModified;
                    _GetOpenedFileTimes( fs, out dtCreated, out dtModified);
                    info.Created = dtCreated;
                    info.Modified = dtModified;
                }
                else if( file.Layer.Config.FileSourceStreamFactory == null)
                {
                    // Other stream types fall back to reading the path, but only when no custom
                    // stream factory supplies the contents.
                    DateTime dtCreated, dtAccessed, dtModified;
                    LongFile.GetFileTimes( file.SourcePath, out dtCreated, out dtAccessed, out dtModified);
                    info.Created = dtCreated;
                    info.Modified = dtModified;
                }
            }

            // Example: a node with an explicit Modified time keeps it even when the file on disk
            // has a different one.
            if( file.Created.HasValue)
            {
                info.Created = file.Created.Value;
            }
            if( file.Modified.HasValue)
            {
                info.Modified = file.Modified.Value;
            }
        }

        private static void _GetOpenedFileTimes( FileStream stream, out DateTime dtCreated, out DateTime dtModified)
        {
            DateTime dtAccessed;
            LongFile.GetFileTimes( stream.SafeFileHandle, out dtCreated, out dtAccessed, out dtModified);
        }

        /// <summary>
        /// Copies source to destination while computing the MD5, and throws if the byte count or
        /// the hash differs from the recorded values.
        /// </summary>
        private static void CopyVerifiedFileContents(Stream source, Stream destination,
            byte[] expectedHash, long expectedLength, VirtualFileNode file)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Reads in 64 KB (65,536-byte) chunks.
                byte[] buffer = new byte[64 * 1024];
                long copied = 0;
                while (true)
                {
                    // Read one extra byte: growth must not be accepted as a
                    // complete payload just because its first bytes match the hash.
                    long remainingSigned = expectedLength - copied;
                    // Near the end, one extra byte is requested. Example: 100 bytes expected and 0
                    // copied gives a request of 101, so a source that grew to 101 bytes is caught
                    // at once.
                    int request = remainingSigned < buffer.Length
                        ? (int)remainingSigned + 1 : buffer.Length;
                    int read = source.Read(buffer, 0, request);
                    // A return of 0 means the end of the source; a short source is caught by the
                    // length check after the loop.
                    if (read == 0)
                        break;
                    copied += read;
                    // Anything beyond the expected length fails, even when the earlier bytes
                    // matched.
                    if (copied > expectedLength)
                        throw ChangedFileContents(file);
                    md5.TransformBlock(buffer, 0, read, buffer, 0);
                    destination.Write(buffer, 0, read);
                }
                // Completes the hash; TransformBlock alone never produces it.
                md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // A null expected hash also fails, since there is nothing to compare against.
                if (copied != expectedLength || expectedHash == null
                    || !md5.Hash.SequenceEqual(expectedHash))
                {
                    throw ChangedFileContents(file);
                }
            }
        }

        /// <summary>
        /// Builds the error with the virtual and source paths in its message and its Data entries,
        /// so callers can act on it without parsing the text.
        /// </summary>
        private static InvalidDataException ChangedFileContents(VirtualFileNode file)
        {
            var exception = new InvalidDataException(
                "Source contents do not match their recorded file hash or size: " +
                file.GetFullPath() + ". The source may have changed during packaging. Retry after its files finish updating.");
            exception.Data["Braretro.SourceContentFailureVersion"] = FileSourceContentValidationVersion;
            exception.Data["Braretro.SourceContentVirtualPath"] = file.GetFullPath();
            exception.Data["Braretro.SourceContentSourcePath"] = file.SourcePath;
            return exception;
        }

        /// <summary>
        /// Writes command line, tag, name, directory, the default flag and the architecture.
        /// </summary>
        private void _WriteStartupFile( BinaryWriter writer, StartupFile file)
        {
            writer.Write((uint)ObjectType.StartupFile);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(_NotNull(file.CommandLine));
                    stmEncrypted.Write(_NotNull(file.Tag));
                    stmEncrypted.Write(file.Name);
                    stmEncrypted.Write(file.Dir);
                    stmEncrypted.Write(file.Default);
                    stmEncrypted.Write((int)file.Architecture); 
                }
            }
        }

        /// <summary>
        /// Reads a startup file; the architecture field was added at the end and is optional.
        /// </summary>
        private void _LoadStartupFile( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                string sCommandLine = sizeReader.ReadString();
                string sTag = sizeReader.ReadString();
                string sName = sizeReader.ReadString();
                string sDir = sizeReader.ReadString();
                bool fDefault = sizeReader.ReadBoolean();
                // Records without an architecture load as AnyCpu.
                TargetArchitecture eArch = sizeReader.CanRead
                    ? (TargetArchitecture)sizeReader.ReadInt32()
                    : TargetArchitecture.AnyCpu;
                StartupFile file = new StartupFile( _config);
                file.CommandLine = sCommandLine;
                file.Tag = sTag;
                // The directory and name are joined with no separator added, so the stored
                // directory string must already end where the name begins.
                file.FullPath = sDir + sName;
                file.Default = fDefault;
                file.Architecture = eArch;
                _config.StartupFiles.Add( file);
            }
        }

        /// <summary>
        /// Writes the two entry strings in the order Name, Redirect.
        /// </summary>
        private void _WriteDnsEntry(BinaryWriter writer, DnsEntry entry)
        {
            writer.Write((uint)ObjectType.DnsEntry);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(entry.Name);
                    stmEncrypted.Write(entry.Redirect);
                }
            }
        }

        /// <summary>
        /// The two strings are passed to the DnsEntry constructor in the order they are stored.
        /// </summary>
        private void _LoadDnsEntry( BinaryReader reader)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sRedirect = sizeReader.ReadString();
                string sSrcString = sizeReader.ReadString();
                DnsEntry dns = new DnsEntry(sRedirect, sSrcString);
                _config.Dns.Add(dns);
            }
        }

        /// <summary>
        /// Writes OS version, a legacy "is not x86" bool as text, IE version, and the architecture
        /// name. Missing values are written as empty strings.
        /// </summary>
        private void _WriteEnvironmentStats( BinaryWriter writer, EnvironmentStats environmentStats)
        {
            writer.Write((uint)ObjectType.EnvironmentStats);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(_NotNull(environmentStats.OSVersion));
                    // Example: x64 and Arm64 both write "True" here; the loader uses the name in
                    // the fourth field to tell them apart.
                    stmEncrypted.Write( environmentStats.Architecture.HasValue ? (environmentStats.Architecture.Value != OSArchitecture.x86).ToString() : String.Empty);
                    stmEncrypted.Write(_NotNull(environmentStats.IEVersion));
                    stmEncrypted.Write( environmentStats.Architecture.HasValue ? environmentStats.Architecture.Value.ToString() : String.Empty);
                }
            }
        }

        /// <summary>
        /// Reads the legacy bool first and then lets the architecture name, when present, override
        /// it.
        /// </summary>
        private void _LoadEnvironmentStats( BinaryReader reader)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string osVersion = sizeReader.ReadString();
                string architecture = sizeReader.ReadString();
                string ieVersion = sizeReader.ReadString();

                if (!string.IsNullOrEmpty(osVersion))
                {
                    _config.EnvironmentStats.OSVersion = new Version(osVersion);
                }
                if(!string.IsNullOrEmpty(architecture))
                {
                    // bool.Parse accepts "True" or "False" in any case; "True" maps to x64 until
                    // the later field refines it.
                    _config.EnvironmentStats.Architecture = (bool.Parse(architecture) ? OSArchitecture.x64 : OSArchitecture.x86);
                }
                if (!string.IsNullOrEmpty(ieVersion))
                {
                    _config.EnvironmentStats.IEVersion = new Version(ieVersion);
                }
                // Older records end here, leaving the architecture from the legacy bool.
                if( sizeReader.CanRead)
                {
                    string osArchitecture = sizeReader.ReadString();
                    if( !string.IsNullOrEmpty( osArchitecture))
                        _config.EnvironmentStats.Architecture = (OSArchitecture)Enum.Parse( typeof(OSArchitecture), osArchitecture);
                }
            }
        }

        /// <summary>
        /// Writes the root folder as an int, the path and the enabled flag.
        /// </summary>
        private void _WriteSnapshotDir( BinaryWriter writer, SnapshotDirectory dir)
        {
            writer.Write((uint)ObjectType.SnapshotDirectory);
            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    SpecialFolder root = dir.RootNode;
                    stmEncrypted.Write( (int)root);
                    stmEncrypted.Write( dir.Path);
                    stmEncrypted.Write( dir.Enabled);
                }
            }
        }

        /// <summary>
        /// Reads the exception's name and adds it to the child-process exception list.
        /// </summary>
        private void _LoadChildProcessException( BinaryReader reader)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                _config.VirtualMachine.ChildProcessVirtualization.AddException( sizeReader.ReadString());
            }
        }

        /// <summary>
        /// Writes the exception's name as the only field.
        /// </summary>
        private void _WriteChildProcessException( BinaryWriter writer, ChildProcessException exception)
        {
            writer.Write(((uint)ObjectType.ChildProcessException));

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(exception.Name);
                }
            }
        }

        /// <summary>
        /// A GUID record is a bare 16 bytes with no length prefix.
        /// </summary>
        private void _LoadExternalComServerException( BinaryReader reader)
        {
            using(SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                byte[] bytes = sizeReader.ReadBytes(16); //size of guid is 16 bytes
                _config.VirtualMachine.ChildProcessVirtualization.AddExternalComServerException(new Guid(bytes));
            }
        }

        /// <summary>
        /// Writes the GUID as its 16-byte array.
        /// </summary>
        private void _WriteExternalComServerException( BinaryWriter writer, Guid exception)
        {
            writer.Write(((uint)ObjectType.ExternalComServerException));

            using(SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using(BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(exception.ToByteArray());
                }
            }
        }

        /// <summary>
        /// Reads a service record and adds it to the layer; the start type comes from the flag
        /// bits.
        /// </summary>
        private void _LoadService( BinaryReader reader, Layer layer)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                ServiceFlag flags = (ServiceFlag)sizeReader.ReadInt32();
                int iType = sizeReader.ReadInt32();
                int iErrorControl = sizeReader.ReadInt32();
                string sName = sizeReader.ReadString();
                string sDisplayName = sizeReader.ReadString();
                string sDescription = sizeReader.ReadString();
                string sCommandLine = sizeReader.ReadString();
                string sObjectName = sizeReader.ReadString();
                string sServiceGroup = sizeReader.ReadString();

                ServiceDependencyCollection dependencyCollection = new ServiceDependencyCollection();
                ServiceFailureActionCollection failureActionCollection = new ServiceFailureActionCollection();
                ServicePrivilegeCollection privilegeCollection = new ServicePrivilegeCollection();
                int serviceSidType = 0;
                string tag = "";
                // The SID type, tag and the three collections are an optional extension; records
                // that end earlier get defaults.
                if (sizeReader.CanRead) // Services support private SIDs
                {
                    serviceSidType = sizeReader.ReadInt32();
                    tag = sizeReader.ReadString();
                    _LoadFailureActionCollection( sizeReader, failureActionCollection);
                    _LoadDependencyCollection( sizeReader, dependencyCollection);
                    _LoadPrivilegeCollection( sizeReader, privilegeCollection);
                }
                // AutoStart is checked before Disabled, so a record with both bits loads as
                // auto-start.
                VirtualServiceStartType eStart = VirtualServiceStartType.LoadOnDemand;
                if (0 != (flags & ServiceFlag.AutoStart))
                    eStart = VirtualServiceStartType.AutoLoad;
                else if( 0 != ( flags & ServiceFlag.Disabled))
                    eStart = VirtualServiceStartType.Disabled;
                Service service = new Service( sName, sObjectName, sDisplayName, sDescription, sCommandLine, ( flags & ServiceFlag.KeepAlive) != 0, eStart, iType, iErrorControl, ( flags & ServiceFlag.Wow64) != 0, serviceSidType, tag, failureActionCollection, dependencyCollection, privilegeCollection);
                layer.Services.Add( service);
            }
        }

        /// <summary>
        /// Empty names are read but not added, so blank entries are dropped.
        /// </summary>
        private void _LoadPrivilegeCollection( SizeReader sizeReader, ServicePrivilegeCollection privilegeCollection)
        {
            int count = sizeReader.ReadInt32();
            for(int i = 0; i < count; i++)
            {
                string privilegeName = sizeReader.ReadString();
                if( !string.IsNullOrEmpty( privilegeName))
                {
                    ServicePrivilege privilege = new ServicePrivilege( privilegeName);
                    privilegeCollection.Add( privilege);
                }
            }
        }

        /// <summary>
        /// Reads reset period, command and reboot message, then the actions as pairs of strings.
        /// </summary>
        private void _LoadFailureActionCollection(SizeReader sizeReader, ServiceFailureActionCollection failureActions)
        {
            failureActions.ResetPeriod = ServiceFailureActionCollection.ParseTimeSpan( sizeReader.ReadString());
            failureActions.FailureCommand = sizeReader.ReadString();
            failureActions.RebootComputerMessage = sizeReader.ReadString();

            int count = sizeReader.ReadInt32();

            for( int i = 0; i < count; i++)
            {
                // C# evaluates arguments left to right, so the action type string is read before
                // the delay, matching the writer.
                ServiceFailureAction failureAction = ServiceFailureAction.Parse( sizeReader.ReadString(), sizeReader.ReadString());
                failureActions.Add( failureAction);
            }
        }

        /// <summary>
        /// Empty service names are read but not added.
        /// </summary>
        private void _LoadDependencyCollection( SizeReader sizeReader, ServiceDependencyCollection dependencyCollection)
        {
            int count = sizeReader.ReadInt32();

            for( int i = 0; i < count; i++)
            {
                string sServiceName = sizeReader.ReadString();
                if( !string.IsNullOrEmpty( sServiceName))
                {
                    ServiceDependency dependency = new ServiceDependency( sServiceName);
                    dependencyCollection.Add( dependency);
                }
            }
        }

        /// <summary>
        /// Writes a service record. ManualStart is 0, so a manual service only carries the
        /// KeepAlive and Wow64 bits.
        /// </summary>
        private void _WriteService( BinaryWriter writer, Service service)
        {
            ServiceFlag flag = ServiceFlag.ManualStart;
            if( service.KeepAlive)
                flag |= ServiceFlag.KeepAlive;
            if( service.Wow64)
                flag |= ServiceFlag.Wow64;
            if( service.Start == VirtualServiceStartType.AutoLoad)
                flag |= ServiceFlag.AutoStart;
            else if( service.Start == VirtualServiceStartType.Disabled)
                flag |= ServiceFlag.Disabled;

            writer.Write( (uint)ObjectType.Service);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (int)flag);
                    stmEncrypted.Write( service.Type);
                    stmEncrypted.Write( service.ErrorControl);
                    stmEncrypted.Write(service.Name);
                    stmEncrypted.Write(_NotNull(service.FriendlyName));
                    stmEncrypted.Write(_NotNull(service.Description));
                    stmEncrypted.Write(service.CommandLine);
                    stmEncrypted.Write(_NotNull(service.ObjectName));
                    stmEncrypted.Write( service.ServiceSidType);
                    stmEncrypted.Write( _NotNull(service.Group));
                    _WriteFailureActionCollection( stmEncrypted, service.FailureActions);
                    _WriteDependencyCollection( stmEncrypted, service.Dependencies);
                    _WritePrivilegeCollection( stmEncrypted, service.Privileges);
                }
            }
        }

        private void _WritePrivilegeCollection( BinaryWriter writer, ServicePrivilegeCollection privilegeCollection)
        {
            writer.Write( privilegeCollection.Count);
            foreach( ServicePrivilege privilege in privilegeCollection)
            {
                writer.Write(privilege.Name);
            }
        }

        private void _WriteFailureActionCollection( BinaryWriter writer, ServiceFailureActionCollection failureActionCollection)
        {
            // TimeSpans are written as XML durations, for example one minute as "PT1M";
            // ParseTimeSpan reads them back.
            writer.Write( System.Xml.XmlConvert.ToString( failureActionCollection.ResetPeriod));
            writer.Write( failureActionCollection.FailureCommand);
            writer.Write( failureActionCollection.RebootComputerMessage);

            writer.Write( failureActionCollection.Count);
            foreach( ServiceFailureAction failureAction in failureActionCollection)
            {
                writer.Write(failureAction.ActionType.ToString());
                writer.Write( System.Xml.XmlConvert.ToString( failureAction.Delay));
            }
        }

        /// <summary>
        /// Writes a count followed by each dependency name.
        /// </summary>
        private void _WriteDependencyCollection( BinaryWriter writer, ServiceDependencyCollection dependencyCollection)
        {
            writer.Write( dependencyCollection.Count);
            foreach( ServiceDependency dependency in dependencyCollection)
            {
                writer.Write(dependency.Name);
            }
        }

        /// <summary>
        /// Reads a name and a value and adds the variable to the layer.
        /// </summary>
        private void _LoadEnvironmentVariable( BinaryReader reader, Layer layer)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string name = sizeReader.ReadString();
                string value = sizeReader.ReadString();
                EnvironmentVariable envVar = new EnvironmentVariable( name, value);
                layer.EnvironmentVariables.Add( envVar);
            }
        }

        /// <summary>
        /// Reads name, isolation mode, value, merge mode and merge string in
        /// _WriteEnvironmentVariableEx's order.
        /// </summary>
        private void _LoadEnvironmentVariableEx( BinaryReader reader, Layer layer)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string name = sizeReader.ReadString();
                EnvironmentVariableExIsolationMode isolationMode = (EnvironmentVariableExIsolationMode)sizeReader.ReadInt32();
                string value = sizeReader.ReadString();
                EnvironmentVariableExMergeMode mergeMode = (EnvironmentVariableExMergeMode)sizeReader.ReadInt32();
                string mergeString = sizeReader.ReadString();
                EnvironmentVariableEx envVar = new EnvironmentVariableEx( name, isolationMode, value, mergeMode, mergeString);
                layer.EnvironmentVariablesEx.Add( envVar);
            }
        }

        /// <summary>
        /// A null value is written as an empty string.
        /// </summary>
        private void _WriteEnvironmentVariable( BinaryWriter writer, EnvironmentVariable variable)
        {
            writer.Write((uint)ObjectType.EnvironmentVariable);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(variable.Name);
                    stmEncrypted.Write(_NotNull(variable.Value));
                }
            }
        }

        /// <summary>
        /// Modes are written as ints; null strings become empty.
        /// </summary>
        private void _WriteEnvironmentVariableEx( BinaryWriter writer, EnvironmentVariableEx variable)
        {
            writer.Write((uint)ObjectType.EnvironmentVariableEx);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(variable.Name);
                    stmEncrypted.Write((int)variable.IsolationMode);
                    stmEncrypted.Write(_NotNull(variable.Value));
                    stmEncrypted.Write((int)variable.MergeMode);
                    stmEncrypted.Write(_NotNull(variable.MergeString));
                }
            }
        }

        /// <summary>
        /// One string per record, appended to the layer's port maps in file order.
        /// </summary>
        private void _LoadPortMap( BinaryReader reader, Layer layer)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sValue = sizeReader.ReadString();
                layer.PortMaps.Add( sValue);
            }
        }

        /// <summary>
        /// Writes the port map string as the only field.
        /// </summary>
        private void _WritePortMap( BinaryWriter writer, string item)
        {
            writer.Write((uint)ObjectType.PortMap);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(item);
                }
            }
        }

        /// <summary>
        /// One string per record, appended to the layer's object maps in file order.
        /// </summary>
        private void _LoadObjectMap(BinaryReader reader, Layer layer)
        {
            using (SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sValue = sizeReader.ReadString();
                layer.ObjectMaps.Add(sValue);
            }
        }

        /// <summary>
        /// Writes the object map string as the only field.
        /// </summary>
        private void _WriteObjectMap(BinaryWriter writer, string item)
        {
            writer.Write((uint)ObjectType.ObjectMap);

            using (SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using (BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(item);
                }
            }
        }

        /// <summary>
        /// Finds the folder shortcut with this file name in the parent's list, or creates one, so
        /// that folders with the same name merge on load.
        /// </summary>
        private static Shortcut _LoadShortcutDirHeader( BinaryReader reader, object parent)
        {
            Shortcut result = null;

            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sFileName = sizeReader.ReadString();
                ShortcutCollection col;
                if( parent is Layer)
                    col = ( parent as Layer).Shortcuts;
                else
                    col = ( parent as Shortcut).Children;
                // The shortcut might already exist... find it and return it if it does exits
                result = null;
                foreach( Shortcut sc in col)
                {
                    if( sc.Filename == sFileName)
                    {
                        result = sc;
                        break;
                    }
                }
                if( result == null)
                {
                    result = new Shortcut( col.Layer, col.Owner);
                    result.Filename = sFileName;
                    result.Folder = true;
                    col.Add( result);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a shortcut in _WriteShortcut's order: the icon comes before the working directory
        /// and the Mac artwork after it.
        /// </summary>
        private void _LoadShortcut( BinaryReader reader, Shortcut parent)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sFileName = sizeReader.ReadString();
                string sTarget = sizeReader.ReadString();
                string sTargetTag = sizeReader.ReadString();
                string sArgs = sizeReader.ReadString();
                short keyState = sizeReader.ReadInt16();
                string sDescription = sizeReader.ReadString();
                ResourceIcon icon = _ReadIcon( sizeReader);
                string sWorkingDirectory = sizeReader.ReadString();
                _ReadMacIcnsIf(sizeReader, icon);
                Shortcut s = new Shortcut( parent.Layer, parent);
                s.Filename = sFileName;
                s.Folder = false;
                // The target is resolved by path and tag among the already loaded startup files;
                // with no match the shortcut has no target.
                if( !string.IsNullOrEmpty( sTarget))
                {
                    StartupFile file = _config.StartupFiles.GetStartupFileFromPath( sTarget, sTargetTag);
                    if( file != null)
                    {
                        s.Target = file;
                    }
                }
                s.Arguments = sArgs;
                s.ShowCmd = keyState;
                s.Description = sDescription;
                s.WorkingDirectory = sWorkingDirectory;
                s.ResourceIcon = icon;
                parent.Children.Add( s);
            }
        }

        /// <summary>
        /// Folders become a complex record holding a header, the child shortcuts, then the child
        /// folders. Plain shortcuts are a single encrypted record.
        /// </summary>
        private void _WriteShortcut( BinaryWriter writer, Shortcut shortcut)
        {
            if( shortcut.Folder)
            {
                writer.Write((uint)ObjectType.ShortcutDir);

                using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
                {
                    _WriteShortcutDirHeader( writer, shortcut);

                    sizeWriter.Write((uint)( ObjectType.CollectionBit | ObjectType.Shortcut));
                    using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        // These counts must equal the number of children of each kind the loops
                        // write.
                        itemSizeWriter.Write( shortcut.Children.CountShortcuts);
                        foreach( Shortcut it in shortcut.Children)
                        {
                            if( !it.Folder)
                                _WriteShortcut( itemSizeWriter, it);
                        }
                    }
                    sizeWriter.Write((uint)( ObjectType.CollectionBit | ObjectType.ShortcutDir));
                    using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                    {
                        itemSizeWriter.Write( shortcut.Children.CountSubDirs);
                        foreach( Shortcut it in shortcut.Children)
                        {
                            if( it.Folder)
                                _WriteShortcut( itemSizeWriter, it);
                        }
                    }
                }
            }
            else
            {
                // A missing target is written as empty path and tag.
                string sTarget = string.Empty;
                string sTag = string.Empty;
                if( shortcut.Target != null)
                {
                    sTarget = shortcut.Target.FullPath;
                    sTag = shortcut.Target.Tag;
                }
                writer.Write((uint)ObjectType.Shortcut);

                using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
                {
                    using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                    {
                        stmEncrypted.Write(shortcut.Filename);
                        stmEncrypted.Write(sTarget);
                        stmEncrypted.Write(sTag);
                        stmEncrypted.Write(_NotNull(shortcut.Arguments));
                        stmEncrypted.Write( shortcut.ShowCmd);
                        stmEncrypted.Write(_NotNull(shortcut.Description));
                        // Normalized images store an empty icon so that icon bytes don't make two
                        // layers compare different.
                        if(!_fNormalize)
                            _WriteIcon( stmEncrypted, shortcut.ResourceIcon);
                        else
                            _WriteIcon( stmEncrypted, null); //emit empty icon for normalized XLayers
                        stmEncrypted.Write(_NotNull(shortcut.WorkingDirectory));
                        if( !_fNormalize)
                            _WriteMacIcnsIf( stmEncrypted, shortcut.ResourceIcon);
                    }
                }
            }
        }

        private void _WriteShortcutDirHeader( BinaryWriter writer, Shortcut shortcut)
        {
            writer.Write((uint)ObjectType.ShortcutDirHeader);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(shortcut.Filename);
                }
            }
        }

        /// <summary>
        /// Reads name, description and icon, then adds UrlProtocol and Mac artwork from
        /// _properties, which must already be loaded.
        /// </summary>
        private ProgId _LoadProgIdHeader( BinaryReader reader, Layer parent)
        {
            ProgId progId = null;
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sName = sizeReader.ReadString();
                string sDescription = sizeReader.ReadString();
                ResourceIcon icon = _ReadIcon( sizeReader);
                // Example key for layer "Default" and ProgId "App.Doc":
                // Configuration.Layers.Default.ProgIds.App.Doc.UrlProtocol.
                string urlProtocolKey = string.Format("Configuration.Layers.{0}.{1}.{2}.{3}", parent.Name, ProgIdsPropertyName, sName, ProgIdUrlProtocolPropertyName);
                bool? bEnable = _properties.GetBoolProperty(urlProtocolKey);

                // Mac-only native icon artwork stored as a property.
                string sIcns = _properties.GetProperty(_ProgIdMacIcnsPropertyName(parent, sName));
                // Artwork that isn't valid base64 is traced and dropped; SetMacIcnsIf then
                // receives null and does nothing.
                if (sIcns != null)
                {
                    byte[] icnsBytes = null;
                    try
                    {
                        icnsBytes = Convert.FromBase64String(sIcns);
                    }
                    catch (FormatException)
                    {
                        Trace.WriteLine("Ignoring native Mac ProgId icon artwork that isn't base64.");
                    }
                    SetMacIcnsIf(icon, icnsBytes, "ProgId");
                }

                progId = new ProgId( parent);
                progId.Name = sName;
                progId.Description = sDescription;
                progId.ResourceIcon = icon;
                progId.UrlProtocol = bEnable;
                parent.ProgIds.Add( progId);
                // Remembered so that legacy extension headers nested under this ProgId can find
                // its layer.
                _dictProgIdLayers[progId] = parent;
            }
            return progId;
        }

        /// <summary>
        /// Key holding the base64 Mac artwork of one ProgId.
        /// </summary>
        private static string _ProgIdMacIcnsPropertyName( Layer layer, string progIdName)
        {
            return string.Format("Configuration.Layers.{0}.{1}.{2}.{3}", layer.Name, ProgIdsPropertyName, progIdName, ProgIdMacIcnsPropertyName);
        }

        /// <summary>
        /// Writes the header and then the verbs as a collection; each verb loads with the ProgId as
        /// context.
        /// </summary>
        private void _WriteProgId( BinaryWriter writer, ProgId progid)
        {
            writer.Write( (uint)ObjectType.ProgId);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                _WriteProgIdHeader( sizeWriter, progid);

                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.Verb));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write( progid.Verbs.Count);
                    foreach( Verb verb in progid.Verbs)
                    {
                        _WriteVerb( itemSizeWriter, verb);
                    }
                }
            }
        }

        /// <summary>
        /// Writes name, description and icon. UrlProtocol and Mac artwork go to _properties, which
        /// is why _WriteProperties must run after the layers are written.
        /// </summary>
        private void _WriteProgIdHeader( BinaryWriter writer, ProgId progid)
        {
            writer.Write((uint)ObjectType.ProgIdHeader);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(progid.Name);
                    stmEncrypted.Write(_NotNull(progid.Description));

                    if(!_fNormalize) //clear out icons so normalized XLayers don't compare different
                        _WriteIcon( stmEncrypted, progid.ResourceIcon);
                    else
                        _WriteIcon( stmEncrypted, null); //emit empty icon for normalized XLayers

                    string urlProtocolKey = string.Format("Configuration.Layers.{0}.{1}.{2}.{3}", progid.Layer.Name, ProgIdsPropertyName, progid.Name, ProgIdUrlProtocolPropertyName);

                    // Always added; an unset UrlProtocol is stored as False.
                    _properties.AddProperty(urlProtocolKey, progid.UrlProtocol.GetValueOrDefault(false).ToString());

                    // use out-of-band data for the Mac ICNS icon file
                    byte[] icnsBytes = _fNormalize ? null : progid.ResourceIcon?.MacIcns;
                    // No artwork property is added for normalized images or for icons without
                    // artwork.
                    if (icnsBytes != null)
                    {
                        _properties.AddProperty(_ProgIdMacIcnsPropertyName(progid.Layer, progid.Name),
                                                Convert.ToBase64String(icnsBytes));
                    }
                }
            }
        }

        /// <summary>
        /// Legacy layout: the extension is nested under a ProgId and added to that ProgId's layer
        /// through _dictProgIdLayers.
        /// </summary>
        private Extension _LoadExtensionLegacyHeader( BinaryReader reader, ProgId progid)
        {
            Extension extension = null;
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sName = sizeReader.ReadString();
                string sMimeType = sizeReader.ReadString();
                extension = new Extension( progid.Layer);
                extension.Name = sName;
                extension.MimeType = sMimeType;
                extension.ProgId = progid.Name;
                // Throws if the ProgId was not registered by _LoadProgIdHeader first.
                _dictProgIdLayers[progid].Extensions.Add( extension);
                _dictExtensionProgIds[extension] = progid;
            }
            return extension;
        }

        /// <summary>
        /// Writes the flat extension layout: name, ProgId name, MIME type.
        /// </summary>
        private void _WriteExtension( BinaryWriter writer, Extension extension)
        {
            // ProgId objects of older config versions saved verb info (again)
            // in the extension object
            // This is no longer needed since its part of the progid

            writer.Write((uint)ObjectType.Extension);
            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(extension.Name);
                    stmEncrypted.Write(extension.ProgId);
                    stmEncrypted.Write(_NotNull(extension.MimeType));
                }
            }
        }

        /// <summary>
        /// Verbs under a legacy extension are attached to the extension's ProgId.
        /// </summary>
        private void _LoadVerbLegacy( BinaryReader reader, Extension extension)
        {
            // ProgId objects of older config versions saved verb info (again)
            // in the extension object
            // This is no longer needed since its part of the progid            
            ProgId progId = _dictExtensionProgIds[extension];

            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string sName = sizeReader.ReadString();
                string sCommandName = sizeReader.ReadString();
                string sTarget = sizeReader.ReadString();
                string sTag = sizeReader.ReadString();
                string sArguments = sizeReader.ReadString();
                bool fDefault = sizeReader.ReadBoolean();
                Verb verb = new Verb( progId.Layer, progId);
                progId.Verbs.Add( verb);

                verb.Name = sName;
                verb.CommandName = sCommandName;
                verb.Target = sTarget;
                verb.Arguments = sArguments;
                verb.Default = fDefault;
            }
        }

        /// <summary>
        /// Writes name, command name, target, arguments and the default flag.
        /// </summary>
        private void _WriteVerb( BinaryWriter writer, Verb verb)
        {
            writer.Write((uint)ObjectType.Verb);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(verb.Name);
                    stmEncrypted.Write(_NotNull(verb.CommandName));
                    stmEncrypted.Write(verb.Target);
                    stmEncrypted.Write(_NotNull(verb.Arguments));
                    stmEncrypted.Write(verb.Default);
                }
            }
        }

        /// <summary>
        /// Reads a single font path and adds it to the configuration's font candidates.
        /// </summary>
        private void _LoadFont( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader( reader))
            {
                string sFontCandidateFileName = sizeReader.ReadString();
                _config.FontCandidates.Add( sFontCandidateFileName);
            }
        }

        /// <summary>
        /// Any exception from the extension lookup makes the file count as not a font.
        /// </summary>
        private bool _IsFontCandidate( string sFileName)
        {
            try
            {
                string extension = Path.GetExtension(sFileName).ToLowerInvariant();
                return _asFontExtensions.Contains(extension);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the font path as the only field.
        /// </summary>
        private void _WriteFontCandidate(BinaryWriter writer, string sFontCandidate)
        {
            writer.Write((uint)ObjectType.Font);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(sFontCandidate);
                }
            }
        }

        /// <summary>
        /// Reads the flat extension layout and adds it to the layer.
        /// </summary>
        private void _LoadExtension( BinaryReader reader, Layer layer)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                Extension extension = new Extension( layer);
                extension.Name = sizeReader.ReadString();
                extension.ProgId = sizeReader.ReadString();
                extension.MimeType = sizeReader.ReadString();
                layer.Extensions.Add( extension);
            }
        }

        /// <summary>
        /// Reads a default program header, including fields that are written but not applied, so
        /// that the icon fields stay aligned.
        /// </summary>
        private DefaultProgram _LoadDefaultProgramHeader( BinaryReader reader, Layer layer)
        {
            DefaultProgram program = null;
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                program = new DefaultProgram( layer);
                program.Name = sizeReader.ReadString();
                // Skipped string slots are placeholders the writer fills with empty strings.
                sizeReader.ReadString(); // dwVal
                program.Description = sizeReader.ReadString();
                sizeReader.ReadString(); // iconPath
                // then a bit more "vestigal" stuff
                program.Hidden = sizeReader.ReadBoolean();
                sizeReader.ReadBoolean(); // CustomIcon
                // then the icon
                program.ResourceIcon = _ReadIcon( sizeReader);
                // Optional Mac artwork after the icon, read only for 3.5 and later images.
                _ReadMacIcnsIf(sizeReader, program.ResourceIcon);
                layer.DefaultPrograms.Add( program);
            }
            return program;
        }

        /// <summary>
        /// Reads name and ProgId and adds the extension to the default program.
        /// </summary>
        private void _LoadDefaultExtension( BinaryReader reader, DefaultProgram defaultProgram)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                DefaultExtension extension = new DefaultExtension( defaultProgram.Layer);
                extension.Name = sizeReader.ReadString();
                extension.ProgId = sizeReader.ReadString();
                defaultProgram.Extensions.Add( extension);
            }
        }

        /// <summary>
        /// The middle string is a description slot the writer always leaves empty.
        /// </summary>
        private void _LoadDefaultProtocol( BinaryReader reader, DefaultProgram defaultProgram)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                DefaultProtocol protocol = new DefaultProtocol( defaultProgram.Layer);
                protocol.Name = sizeReader.ReadString();
                sizeReader.ReadString(); // always empty description in xlayer
                protocol.ProgId = sizeReader.ReadString();
                defaultProgram.Protocols.Add( protocol);
            }
        }

        /// <summary>
        /// Reads a verb in the flat layout and adds it to the ProgId.
        /// </summary>
        private void _LoadVerb( BinaryReader reader, ProgId progId)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                Verb verb = new Verb( progId.Layer, progId);
                verb.Name = sizeReader.ReadString();
                verb.CommandName = sizeReader.ReadString();
                verb.Target = sizeReader.ReadString();
                verb.Arguments = sizeReader.ReadString();
                verb.Default = sizeReader.ReadBoolean();
                progId.Verbs.Add( verb);
            }
        }

        /// <summary>
        /// Writes the header, then the extensions and protocols as collections.
        /// </summary>
        private void _WriteDefaultPrograms( BinaryWriter writer, DefaultProgram defaultProgram)
        {
            writer.Write( (uint)ObjectType.DefaultProgram);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                _WriteDefaultProgramHeader( sizeWriter, defaultProgram);

                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.DefaultExtension));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write( defaultProgram.Extensions.Count);
                    foreach( DefaultExtension ext in defaultProgram.Extensions)
                    {
                        _WriteDefaultExtension( itemSizeWriter, ext);
                    }
                }

                sizeWriter.Write( (uint)(ObjectType.CollectionBit | ObjectType.DefaultProtocol));
                using( SizeWriter itemSizeWriter = new SizeWriter(sizeWriter.BaseStream))
                {
                    itemSizeWriter.Write( defaultProgram.Protocols.Count);
                    foreach( DefaultProtocol protocol in defaultProgram.Protocols)
                    {
                        _WriteDefaultProtocol( itemSizeWriter, protocol);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the name, placeholder strings, Hidden, a constant false, and the icon unless
        /// normalizing.
        /// </summary>
        private void _WriteDefaultProgramHeader( BinaryWriter writer, DefaultProgram defaultProgram)
        {
            writer.Write( (uint)ObjectType.DefaultProgramHeader);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(defaultProgram.Name);
                    stmEncrypted.Write( string.Empty); // dwVal
                    stmEncrypted.Write(_NotNull(defaultProgram.Description));
                    stmEncrypted.Write( string.Empty); // icon path
                    stmEncrypted.Write( defaultProgram.Hidden);
                    stmEncrypted.Write(false); // always false

                    // Normalized images leave out the icon and the artwork.
                    if(!_fNormalize) //clear out icons so normalized XLayers don't compare different
                    {
                        _WriteIcon( stmEncrypted, defaultProgram.ResourceIcon);
                        _WriteMacIcnsIf( stmEncrypted, defaultProgram.ResourceIcon);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the proxy record. The fields after the password were added over time and are each
        /// read only while bytes remain.
        /// </summary>
        private void _LoadNetworkProxy( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                _config.Network.NetworkProxy.EnableTCP = sizeReader.ReadBoolean();
                _config.Network.NetworkProxy.EnableUDP = sizeReader.ReadBoolean();
                _config.Network.NetworkProxy.ServerAddress = sizeReader.ReadString();
                _config.Network.NetworkProxy.ServerPort = sizeReader.ReadUInt16();
                _config.Network.NetworkProxy.Type = (NetworkProxyType)sizeReader.ReadInt32();
                _config.Network.NetworkProxy.EnableAuthentication = sizeReader.ReadBoolean();
                _config.Network.NetworkProxy.Username = sizeReader.ReadString();
                _config.Network.NetworkProxy.Password = sizeReader.ReadString();

                // Older records stop after the password, and the later settings keep their current
                // values.
                if( sizeReader.CanRead)
                    _config.Network.NetworkProxy.UseSpoonTicket = sizeReader.ReadBoolean();
                if( sizeReader.CanRead)
                    _config.Network.NetworkProxy.ResolveHostnamesViaProxy = sizeReader.ReadBoolean();
                if( sizeReader.CanRead)
                    _config.Network.NetworkProxy.TryLocalDnsFirst = sizeReader.ReadBoolean();
                if( sizeReader.CanRead)
                    _config.Network.NetworkProxy.DnsUdpMode = (NetworkDnsUdpMode)sizeReader.ReadInt32();
                // The TLS pair was added as a unit, so both fields are read together.
                if( sizeReader.CanRead)
                {
                    _config.Network.NetworkProxy.UseTls = sizeReader.ReadBoolean();
                    _config.Network.NetworkProxy.TlsSkipVerify = sizeReader.ReadBoolean();
                }
            }
        }

        /// <summary>
        /// Writes every proxy field, including the later additions, in the order the loader tests
        /// them.
        /// </summary>
        private void _WriteNetworkProxy( BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.NetworkProxy);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(_config.Network.NetworkProxy.EnableTCP);
                    stmEncrypted.Write(_config.Network.NetworkProxy.EnableUDP);
                    stmEncrypted.Write(_config.Network.NetworkProxy.ServerAddress);
                    stmEncrypted.Write(_config.Network.NetworkProxy.ServerPort);
                    stmEncrypted.Write((int)_config.Network.NetworkProxy.Type);
                    stmEncrypted.Write(_config.Network.NetworkProxy.EnableAuthentication);
                    stmEncrypted.Write(_config.Network.NetworkProxy.Username);
                    stmEncrypted.Write(_config.Network.NetworkProxy.Password);
                    stmEncrypted.Write(_config.Network.NetworkProxy.UseSpoonTicket);
                    stmEncrypted.Write(_config.Network.NetworkProxy.ResolveHostnamesViaProxy);
                    stmEncrypted.Write(_config.Network.NetworkProxy.TryLocalDnsFirst);
                    stmEncrypted.Write((int)_config.Network.NetworkProxy.DnsUdpMode);
                    stmEncrypted.Write(_config.Network.NetworkProxy.UseTls);
                    stmEncrypted.Write(_config.Network.NetworkProxy.TlsSkipVerify);
                }
            }
        }

        /// <summary>
        /// Reads a versioned clipboard record. Version 2 means isolated, a direction field
        /// overrides that, and the size fields come as either one shared limit or separate inbound
        /// and outbound limits.
        /// </summary>
        private void _LoadClipboard( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                int version = sizeReader.ReadInt32();
                // The writer always stores version 0, so this branch only applies to older images.
                if( version == 2)
                {
                    _config.Clipboard.DirectionMode = ClipboardDirectionMode.Isolated;
                }
                if( sizeReader.CanRead)
                {
                    _config.Clipboard.DirectionMode = (ClipboardDirectionMode)sizeReader.ReadInt32();
                }
                // Example: a record ending after one size value applies that value to both
                // directions.
                if( sizeReader.CanRead)
                {
                    uint maxSize = sizeReader.ReadUInt32();
                    if( sizeReader.CanRead)
                    {
                        _config.Clipboard.MaxSizeInbound = sizeReader.ReadUInt32();
                        _config.Clipboard.MaxSizeOutbound = sizeReader.ReadUInt32();
                    }
                    else
                    {
                        _config.Clipboard.MaxSizeInbound = maxSize;
                        _config.Clipboard.MaxSizeOutbound = maxSize;
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads the global isolation mode as an int.
        /// </summary>
        private void _LoadEnvironmentVariableExGlobalSettings( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                _config.EnvironmentVariableExGlobalSettings.IsolationMode = (EnvironmentVariableExIsolationMode)sizeReader.ReadInt32();                    
            }
        }

        /// <summary>
        /// Reads the device record. The machine record, the system product record and each adapter
        /// record are separate encrypted records read through the outer reader, with the type tags
        /// read from the device record.
        /// </summary>
        private void _LoadDevice(BinaryReader reader)
        {
            using(SizeReader deviceSizeReader = _GetDecryptingReader(reader))
            {
                using(SizeReader itemSizeReader = _GetDecryptingReader(reader))
                {
                    _config.Device.MachineName = itemSizeReader.ReadString();
                    _config.Device.MachineSid = itemSizeReader.ReadString();
                }

                // The system product tag must come next; anything else means misaligned data.
                ConfigStreamerBinary.ObjectType deviceSystemProductItemType = (ConfigStreamerBinary.ObjectType)deviceSizeReader.ReadUInt32();
                if(deviceSystemProductItemType != ConfigStreamerBinary.ObjectType.DeviceSystemProduct)
                {
                    throw new System.IO.InvalidDataException(Resources.XLayerCorrupt);
                }
                using(SizeReader itemSizeReader = _GetDecryptingReader(reader))
                {
                    _config.Device.ComputerSystemProduct.UUID = itemSizeReader.ReadString();
                }

                ConfigStreamerBinary.ObjectType deviceNetworkAdapterItemType = (ConfigStreamerBinary.ObjectType)deviceSizeReader.ReadUInt32();
                if(deviceNetworkAdapterItemType != (ConfigStreamerBinary.ObjectType.CollectionBit | ConfigStreamerBinary.ObjectType.DeviceNetworkAdapter))
                {
                    throw new System.IO.InvalidDataException(Resources.XLayerCorrupt);
                }
                // One adapter record follows for each counted adapter.
                int count = deviceSizeReader.ReadInt32();
                for(int p = 0; p < count; p++)
                {
                    using(SizeReader itemSizeReader = _GetDecryptingReader(reader))
                    {
                        NetworkAdapter adapter = new NetworkAdapter();
                        adapter.PhysicalAddress = itemSizeReader.ReadString();
                        _config.Device.NetworkAdapters.Add( adapter);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the collection tag and count from the Dependencies record, then each dependency as
        /// its own encrypted record through the outer reader.
        /// </summary>
        private void _LoadDependencies( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                ConfigStreamerBinary.ObjectType dependencyItemType = (ConfigStreamerBinary.ObjectType)sizeReader.ReadUInt32();

                if( dependencyItemType != (ConfigStreamerBinary.ObjectType.CollectionBit | ConfigStreamerBinary.ObjectType.Dependency))
                {
                    throw new System.IO.InvalidDataException(Resources.XLayerCorrupt);
                }

                int count = sizeReader.ReadInt32();

                for (int p = 0; p < count; p++)
                {
                    using (SizeReader itemSizeReader = _GetDecryptingReader(reader))
                    {
                        _LoadDependency(itemSizeReader);
                    }
                }
            }
        }

        /// <summary>
        /// Reads identifier, hash and the baked-in flag; the hash has its own length prefix.
        /// </summary>
        private void _LoadDependency(SizeReader itemReader)
        {
            String identifier = itemReader.ReadString();
            int lHash = itemReader.ReadInt32();
            // A hash longer than what remains in the record is rejected.
            if (lHash < 0 || lHash > itemReader.RemainingBytes)
                throw new System.IO.InvalidDataException(Resources.XLayerCorrupt);
            Byte[] hash = itemReader.ReadBytes(lHash);
            bool fBakedIn = itemReader.ReadBoolean();
            _config.Dependencies.Add(Dependency.Create(identifier, hash, fBakedIn));
        }

        /// <summary>
        /// Same layout as Dependencies: the tag and count come first, then one record per
        /// requirement.
        /// </summary>
        private void _LoadRequirements( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                ConfigStreamerBinary.ObjectType requirementItemType = (ConfigStreamerBinary.ObjectType)sizeReader.ReadUInt32();
                if( requirementItemType != (ConfigStreamerBinary.ObjectType.CollectionBit | ConfigStreamerBinary.ObjectType.Requirement))
                {
                    throw new System.IO.InvalidDataException(Resources.XLayerCorrupt);
                }
                int count = sizeReader.ReadInt32();
                for( int p = 0; p < count; p++)
                {
                    using( SizeReader itemSizeReader = _GetDecryptingReader(reader))
                    {
                        string type = itemSizeReader.ReadString();
                        string value = itemSizeReader.ReadString();
                        _config.Requirements.AddRequirement( new global::PelvaZa.Config.Requirements.Requirement( type, value));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the property bag. It must load before the layers so that ProgId headers find their
        /// UrlProtocol and artwork keys.
        /// </summary>
        private void _LoadProperties( BinaryReader reader)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                ObjectType propertyItemType = (ObjectType)sizeReader.ReadUInt32();
                if( propertyItemType != (ObjectType.CollectionBit | ObjectType.Property))
                {
                    throw new System.IO.InvalidDataException(Resources.XLayerCorrupt);
                }
                int count = sizeReader.ReadInt32();
                for( int p = 0; p < count; p++)
                {
                    string key = sizeReader.ReadString();
                    string value = sizeReader.ReadString();
                    _properties.AddProperty( key, value);
                }
            }
        }

        /// <summary>
        /// Writes every property as one encrypted record and returns the number of bytes written,
        /// tag included, for the CRC range in _WriteConfig.
        /// </summary>
        private long _WriteProperties( BinaryWriter writer)
        {
            long start = writer.BaseStream.Position;
            ObjectType type = ObjectType.Properties;
            writer.Write((uint)type);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (uint)(ObjectType.CollectionBit | ObjectType.Property));
                    stmEncrypted.Write(_properties.Count);
                    foreach( KeyValuePair<string, string> pair in _properties)
                    {
                        stmEncrypted.Write(pair.Key);
                        stmEncrypted.Write(pair.Value);
                    }
                }
            }
            // Covers the type tag, the size header and the encrypted body.
            return writer.BaseStream.Position - start;
        }

        /// <summary>
        /// Writes version 0, the direction, a zero legacy size, then the separate inbound and
        /// outbound limits.
        /// </summary>
        private void _WriteClipboard(BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.Clipboard);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    // Version 0, so the loader's version-2 shortcut doesn't apply.
                    stmEncrypted.Write( 0); // version
                    stmEncrypted.Write((int)_config.Clipboard.DirectionMode);
                    stmEncrypted.Write(0u); // size... no longer used (version 2)
                    stmEncrypted.Write(_config.Clipboard.MaxSizeInbound);
                    stmEncrypted.Write(_config.Clipboard.MaxSizeOutbound);
                }
            }                        
        }

        /// <summary>
        /// Writes the global isolation mode as an int.
        /// </summary>
        private void _WriteEnvironmentVariableExGlobalSettings( BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.EnvironmentVariableExGlobalSettings);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write((int)_config.EnvironmentVariableExGlobalSettings.IsolationMode);
                }
            }              
        }

        /// <summary>
        /// Writes the device record with nested encrypted records written straight to the
        /// underlying stream, interleaved with the tag and count written through stmEncrypted.
        /// </summary>
        private void _WriteDevice(BinaryWriter writer)
        {
            writer.Write((uint)ObjectType.Device);

            using(SizeWriter deviceSizeWriter = new SizeWriter(writer.BaseStream))
            {
                using(BinaryWriter stmEncrypted = _GetEncryptionWriter(deviceSizeWriter))
                {
                    using(SizeWriter itemSizeWriter = new SizeWriter(writer.BaseStream))
                    {
                        using(BinaryWriter stmEncryptedItem = _GetEncryptionWriter(itemSizeWriter))
                        {
                            stmEncryptedItem.Write(_config.Device.MachineName);
                            stmEncryptedItem.Write(_config.Device.MachineSid);
                        }
                    }
                    stmEncrypted.Write((uint)ObjectType.DeviceSystemProduct);
                    using(SizeWriter itemSizeWriter = new SizeWriter(writer.BaseStream))
                    {
                        using(BinaryWriter stmEncryptedItem = _GetEncryptionWriter(itemSizeWriter))
                        {
                            stmEncryptedItem.Write(_config.Device.ComputerSystemProduct.UUID);
                        }
                    }        
                    stmEncrypted.Write((uint)(ObjectType.CollectionBit | ObjectType.DeviceNetworkAdapter));
                    stmEncrypted.Write(_config.Device.NetworkAdapters.Count );
                    foreach(NetworkAdapter adapter in _config.Device.NetworkAdapters)
                    {
                        using(SizeWriter itemSizeWriter = new SizeWriter(writer.BaseStream))
                        {
                            using(BinaryWriter stmEncryptedItem = _GetEncryptionWriter(itemSizeWriter))
                            {
                                stmEncryptedItem.Write(adapter.PhysicalAddress);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the collection tag and count in this record, then each dependency as a separate
        /// encrypted record through the outer writer.
        /// </summary>
        private void _WriteDependencies( BinaryWriter writer)
        {
            ObjectType type = ObjectType.Dependencies;
            writer.Write((uint)type);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (uint)(ObjectType.CollectionBit | ObjectType.Dependency));
                    stmEncrypted.Write(_config.Dependencies.Count);
                    foreach(Dependency dependency in _config.Dependencies)
                    {
                        _WriteDependency(writer, dependency);
                    }
                }
            }
        }

        /// <summary>
        /// Each dependency is a standalone encrypted record: identifier, hash length, hash bytes,
        /// baked-in flag.
        /// </summary>
        private void _WriteDependency(BinaryWriter writer, Dependency dependency)
        {
            using(SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using(BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(dependency.Identifier);
                    stmEncrypted.Write(dependency.Hash.Length);
                    stmEncrypted.Write(dependency.Hash);
                    stmEncrypted.Write(dependency.BakedIn);
                }
            }
        }

        /// <summary>
        /// Same pattern as dependencies: tag and count, then one encrypted record per requirement
        /// on the underlying stream.
        /// </summary>
        private void _WriteRequirements( BinaryWriter writer)
        {
            ObjectType type = ObjectType.Requirements;
            writer.Write((uint)type);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write( (uint)(ObjectType.CollectionBit | ObjectType.Requirement));
                    stmEncrypted.Write(_config.Requirements.RequirementList.Count);
                    foreach( global::PelvaZa.Config.Requirements.Requirement requirement in _config.Requirements.RequirementList)
                    {
                        using( SizeWriter itemSizeWriter = new SizeWriter(writer.BaseStream))
                        {
                            using( BinaryWriter stmEncryptedItem = _GetEncryptionWriter(itemSizeWriter))
                            {
                                stmEncryptedItem.Write(requirement.Type);
                                stmEncryptedItem.Write(requirement.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes name and ProgId.
        /// </summary>
        private void _WriteDefaultExtension( BinaryWriter writer, DefaultExtension extension)
        {
            writer.Write((uint)ObjectType.DefaultExtension);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(extension.Name);
                    stmEncrypted.Write(extension.ProgId);
                }
            }
        }

        /// <summary>
        /// The empty string fills the description slot that the loader skips.
        /// </summary>
        private void _WriteDefaultProtocol( BinaryWriter writer, DefaultProtocol protocol)
        {
            writer.Write((uint)ObjectType.DefaultProtocol);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(protocol.Name);
                    stmEncrypted.Write( string.Empty);
                    stmEncrypted.Write(protocol.ProgId);
                }
            }
        }

        /// <summary>
        /// Reads the six strings and rebuilds either a handler (IID plus DLL) or a menu item
        /// (description plus command). A record with neither complete pair is rejected.
        /// </summary>
        private void _LoadShellExtension( BinaryReader reader, Layer layer)
        {
            using( SizeReader sizeReader = _GetDecryptingReader(reader))
            {
                string iid = sizeReader.ReadString();
                string dllPath = sizeReader.ReadString();
                string additionalFiles = sizeReader.ReadString();
                string description = sizeReader.ReadString();
                string command = sizeReader.ReadString();
                string iconPath = sizeReader.ReadString();

                ShellExtension extension = null;
                if (!string.IsNullOrEmpty(iid) && !string.IsNullOrEmpty(dllPath))
                {
                    // Additional files are stored as one ';'-joined string and split back here.
                    extension = ShellExtension.CreateContextMenuHandler(layer, iid, dllPath, additionalFiles.Split(';'));
                }
                else if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(command))
                {
                    extension = ShellExtension.CreateContextMenuItem(layer, description, command, iconPath);
                }
                else
                {
                    // A record that fits neither form can't be rebuilt, so it is treated as
                    // corrupt.
                    throw new System.IO.InvalidDataException("Invalid shell extension"); 
                }

                layer.ShellExtensions.Add(extension);
            }
        }

        /// <summary>
        /// Null strings are written as empty ones; the loader decides the kind of extension by
        /// which fields are non-empty.
        /// </summary>
        private void _WriteShellExtension( BinaryWriter writer, ShellExtension extension)
        {
            writer.Write((uint)ObjectType.ShellExtension);

            using( SizeWriter sizeWriter = new SizeWriter(writer.BaseStream))
            {
                using( BinaryWriter stmEncrypted = _GetEncryptionWriter(sizeWriter))
                {
                    stmEncrypted.Write(extension.IID ?? string.Empty);

                    stmEncrypted.Write(extension.DllPath ?? string.Empty);

                    // serialize additional dlls as a string (delimited by semi-colon)
                    string Additionals = string.Join(";", extension.AdditionalFiles.ToArray());
                    // Example: ["a.dll", "b.dll"] is stored as "a.dll;b.dll".
                    stmEncrypted.Write(Additionals);

                    stmEncrypted.Write(extension.Description ?? string.Empty);

                    stmEncrypted.Write(extension.Command ?? string.Empty);

                    stmEncrypted.Write(extension.IconPath ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns "" for null or empty, so BinaryWriter.Write(string), which throws on null,
        /// always gets a value.
        /// </summary>
        private static string _NotNull(string s)
        {
            if(string.IsNullOrEmpty(s))
                return string.Empty;
            return s;
        }

        /// <summary>
        /// A null version becomes "", anything else its ToString form.
        /// </summary>
        private static string _NotNull(System.Version v)
        {
            if(v == null)
                return string.Empty;
            return v.ToString();
        }

        /// <summary>
        /// A missing bool becomes "", otherwise "True" or "False".
        /// </summary>
        private static string _NotNull( bool? f)
        {
            if( !f.HasValue)
                return string.Empty;
            return f.ToString();
        }

        /// <summary>
        /// Reads the plain length and seed, then returns a reader that decrypts the rest of the
        /// record. Example: a record at offset 200 has its length at 200 and its seed at 204, and
        /// the header size passed is 8.
        /// </summary>
        private static SizeReader _GetDecryptingReader( BinaryReader reader)
        {
            long lStartPos = reader.BaseStream.Position;
            int nLength = reader.ReadInt32();
            int nXorSeed = reader.ReadInt32();
            long lEndPos = reader.BaseStream.Position;

            EncryptStream stm = new EncryptStream(reader.BaseStream, nXorSeed);
            // The header size tells SizeReader how much of the length it has already consumed.
            return new SizeReader( new BinaryReader( stm, System.Text.Encoding.Unicode), nLength, (int)(lEndPos - lStartPos));
        }

        /// <summary>
        /// Writes the record's seed in plain text, then returns a writer that encrypts everything
        /// after it, or, when normalizing, a lowercasing writer that doesn't encrypt.
        /// </summary>
        private BinaryWriter _GetEncryptionWriter( BinaryWriter writer)
        {
            int seed = _GetSeed();
            // The seed goes in before the encrypting stream is created; the loader reads it
            // unencrypted to set up decryption.
            writer.Write( seed);  // put the header so length and crc is not encrypted
            // The wrapper keeps the underlying stream open when the normalizing writer is
            // disposed.
            if(_fNormalize)
                return new NormalizeWriter(new StreamNoCloseWrapper(writer.BaseStream), System.Text.Encoding.Unicode);
            return new BinaryWriter( new EncryptStream(writer.BaseStream, seed), System.Text.Encoding.Unicode);
        }

        /// <summary>
        /// Lowercases every string and char it writes, so that names differing only in case write
        /// identical bytes in normalized images.
        /// </summary>
        private class NormalizeWriter : BinaryWriter
        {
            public NormalizeWriter( Stream output, System.Text.Encoding encoding) : base( output, encoding){}
            public override void Write(char ch)
            {
                base.Write(ch.ToString().ToLowerInvariant()[0]);
            }
            public override void Write(char[] chars)
            {
                string s = new string(chars);
                base.Write(s.ToLowerInvariant().ToCharArray());
            }
            /// <summary>
            /// The whole array is lowercased and then the requested slice written; the lowercased
            /// array must have the same length for index and count to line up.
            /// </summary>
            public override void Write(char[] chars, int index, int count)
            {
                string s = new string(chars);
                base.Write(s.ToLowerInvariant().ToCharArray(), index, count);
            }
            public override void Write(string value)
            {
                base.Write(value.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Forwards every stream operation to the base stream but doesn't override Dispose, so
        /// disposing the wrapper leaves the base stream open for the records that follow.
        /// </summary>
        class StreamNoCloseWrapper : Stream
        {
            private Stream _baseStream;

            public StreamNoCloseWrapper( Stream baseStream)
            {
                if( baseStream == null)
                    throw new ArgumentNullException("baseStream");
                _baseStream = baseStream;
            }

            public override bool CanRead { get { return _baseStream.CanRead; } }
            public override bool CanSeek { get { return _baseStream.CanSeek; } }
            public override bool CanWrite { get { return _baseStream.CanWrite; } }
            public override long Length { get { return _baseStream.Length; } }
            public override long Position { get { return _baseStream.Position; } set { _baseStream.Position = value; } }
            public override void Flush() { _baseStream.Flush(); }
            public override long Seek( long offset, SeekOrigin origin) { return _baseStream.Seek( offset, origin); }
            public override void SetLength( long value) { _baseStream.SetLength( value); }
            public override int Read( byte[] buffer, int offset, int count) { return _baseStream.Read( buffer, offset, count); }
            public override void Write( byte[] buffer, int offset, int count) { _baseStream.Write( buffer, offset, count); }
        }

        #endregion

        #region static configuration load and save functions
        /// <summary>
        /// Writes a setup-only image under the setup signature, so only setup readers accept it.
        /// </summary>
        public static void SaveSetupConfig( Stream stmFile, Configuration config)
        {
            ConfigStreamerBinary streamer = new ConfigStreamerBinary( config);
            streamer.SetupOnly = true;
            streamer.Signature = s_abSetupSignature;

            streamer.Save( stmFile);
        }

        /// <summary>
        /// Loads a setup image with registry records skipped, returning null instead of throwing.
        /// </summary>
        public static Configuration GetSetupConfigNoThrow( Stream stmFile, bool fCopyStream)
        {
            return _GetPackageConfigNoThrow( stmFile, true, true, fCopyStream, s_abSetupSignature);
        }

        /// <summary>
        /// Opens the file read-only with ReadWrite sharing and returns null on any failure. The
        /// file is always closed, so the payload is copied when loading it in full.
        /// </summary>
        public static Configuration GetPackageConfigNoThrow( string svmPath, bool fSetupOnly)
        {
            Stream stmFile = null;
            Configuration config = null;
            try
            {
                stmFile = new FileStream(svmPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // fSetupOnly also sets fSkipRegistry; copying is always on, because the stream is
                // disposed below.
                config = _GetPackageConfig( stmFile, fSetupOnly, fSetupOnly, true, s_abSignature);
                config.Filename = svmPath;
            }
            catch(Exception ex)
            {
                Trace.WriteLine(string.Format( "Exception while loading config: {0}", ex));
            }
            finally
            {
                if (stmFile != null)
                    stmFile.Dispose();
            }
            return config;
        }

        /// <summary>
        /// Copies the payload by default, so the file is closed once loading is done.
        /// </summary>
        public static Configuration GetPackageConfig(string svmPath, bool fSetupOnly)
        {
            return GetPackageConfig(svmPath, fSetupOnly, true);
        }

        /// <summary>
        /// Loads an image from a path. The file stays open only when it was not copied and the
        /// configuration kept it as its backing stream.
        /// </summary>
        public static Configuration GetPackageConfig( string svmPath, bool fSetupOnly, bool fSkipRegistry, bool fCopyStream)
        {
            Stream stmFile = new FileStream(svmPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Configuration config = null;
            try
            {
                config = _GetPackageConfig( stmFile, fSetupOnly, fSkipRegistry, fCopyStream, s_abSignature);
                config.Filename = svmPath;
                return config;
            }
            finally
            {
                // if config is still null, or we're not using that stream, close it
                if (fCopyStream || config == null || config.BackingStream == null)
                    stmFile.Dispose();
            }
        }

        /// <summary>
        /// Skips registry records exactly when loading setup-only.
        /// </summary>
        public static Configuration GetPackageConfig(string svmPath, bool fSetupOnly, bool fCopyStream)
        {
            return GetPackageConfig(svmPath, fSetupOnly, fSetupOnly, fCopyStream);
        }

        /// <summary>
        /// Stream variant that returns null on failure; the caller owns and disposes the stream.
        /// </summary>
        public static Configuration GetPackageConfigNoThrow( Stream stmFile, bool fSetupOnly, bool fCopyStream)
        {
            return _GetPackageConfigNoThrow( stmFile, fSetupOnly, fSetupOnly, fCopyStream, s_abSignature);
        }

        /// <summary>
        /// Stream variant that throws on failure; registry skipping follows fSetupOnly.
        /// </summary>
        public static Configuration GetPackageConfig(Stream stmFile, bool fSetupOnly, bool fCopyStream)
        {
            return _GetPackageConfig( stmFile, fSetupOnly, fSetupOnly, fCopyStream, s_abSignature);
        }

        /// <summary>
        /// Turns any exception into a trace line and a null result.
        /// </summary>
        private static Configuration _GetPackageConfigNoThrow( Stream stmFile, bool fSetupOnly, bool fSkipRegistry, bool fCopyStream, byte[] abSignature)
        {
            try
            {
                return _GetPackageConfig( stmFile, fSetupOnly, fSkipRegistry, fCopyStream, abSignature);
            }
            catch(Exception ex)
            {
                Trace.WriteLine(string.Format( "Exception while loading config: {0}", ex));
            }
            return null;
        }

        /// <summary>
        /// Builds an empty configuration, moves the stream past any executable part to the image,
        /// loads it, and makes sure a "Default" layer exists.
        /// </summary>
        private static Configuration _GetPackageConfig( Stream stmFile, bool fSetupOnly, bool fSkipRegistry, bool fCopyStream, byte[] abSignature)
        {
            // For a PE file the image starts after the VM header and the embedded VM; for any
            // other stream no seek is made and the image is read from the current position.
            OffsetToXLayerPortionOfFile( stmFile);

            Configuration config = new Configuration();
            // Cleared so that only layers from the image exist before CreateIf adds the "Default"
            // layer.
            config.Layers.Clear();

            ConfigStreamerBinary streamer = new ConfigStreamerBinary( config);
            streamer.SetupOnly = fSetupOnly;
            streamer.SkipRegistry = fSkipRegistry;
            streamer.CopyStream = fCopyStream;
            streamer.Signature = abSignature;

            streamer.Load( stmFile);

            // Runs after the load, so a "Default" layer from the image is presumably kept rather
            // than duplicated, depending on CreateIf.
            streamer._config.Layers.CreateIf( "Default", true);
            return streamer._config;
        }

        /// <summary>
        /// Path variant of the offset lookup; the file is opened read-only and closed again.
        /// </summary>
        private static long _OffsetToXLayerPortionOfFile( string sVirtualAppPath)
        {
            using( Stream stmFile = new FileStream( sVirtualAppPath, FileMode.Open, FileAccess.Read))
            {
                return OffsetToXLayerPortionOfFile( stmFile);
            }
        }

        /// <summary>
        /// Returns the offset where the image begins: after the VM header and compressed VM for PE
        /// files, 0 for any other stream.
        /// </summary>
        public static long OffsetToXLayerPortionOfFile( Stream stream)
        {
            long offset = 0;
            // Only PE streams are searched; the two Seek/Skip calls leave the stream at the image,
            // and that position is returned.
            if( PelvaZa.Core.Images.PE.PE.IsPE( stream))
            {
                // Search through the PE image looking for our trailer info
                VmDll.SeekToVmDllHeader( stream);
                VmDll.SkipCompressedVm( stream);
                offset = stream.Position;
            }
            return offset;
        }
        #endregion
    }
}
