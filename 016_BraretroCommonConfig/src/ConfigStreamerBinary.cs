/*
 * Converts a Configuration into a binary package image and reads one back. Save calls
 * _WriteConfig, which writes a signature-and-version header and then a run of tagged records. Each
 * record carries a size and has its body passed through EncryptStream with a per-record seed from
 * _GetEncryptionWriter. Meanwhile _SerializeFile streams file contents into a temporary payload
 * stream, and Save appends that stream, aligned, after the records. Load walks the same records
 * through _LoadConfig, _LoadComplexTypeCore and the _LoadItem dispatcher, using
 * _GetDecryptingReader to undo each body, then binds the rest of the stream as the configuration's
 * store for file data. Each write method has a load counterpart whose field order must stay
 * identical, and the static GetPackageConfig and setup helpers set the instance flags before
 * calling Load.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Braretro.Common.Config.Properties;
using PelvaZa.Core.Images;
using PelvaZa.Core.Images.Icon;
using PelvaZa.Core.Images.PE;
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Util = Braretro.Common.Utility.Util;

namespace Braretro.Common.Config
{
	/// <summary>
	/// State such as _tblEmbeddedInfo and _startupShimLoadComplete is set during one Save or Load
	/// and never cleared, so each instance serves a single such call. The static helpers at the end
	/// create a fresh instance every time.
	/// </summary>
	public class ConfigStreamerBinary
	{
		// Fixed seed; seeds only vary when _config.VirtualMachine.CompressPayload is set.
		const int c_iSeed = 0x47446F67;

		/// <summary>
		/// Stored as a single uint in the ConfigBase record through Configuration.GetFlags and
		/// ApplyFlags, so these bit values are part of the file format. Besides ApplyFlags, the
		/// loader tests CompiledAnyCPU, CompiledX86 and PayloadPageAligned directly to set the
		/// target architecture and the payload alignment.
		/// </summary>
		[Flags] public enum VmFlag : uint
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
			PayloadPageAligned = 0x00800000,
			UseX64Folders = 0x01000000,
			CompiledAnyCPU = 0x02000000,
			CompiledX86 = 0x04000000,
			ForceIndicateRunningElevated = 0x08000000,
			NullifyLpcSID = 0x10000000,
			DisableDllInjection = 0x40000000,
            FaultExecutablesIntoSandbox = 0x80000000,
		}

		/// <summary>
		/// Written and read as a ulong right after the build id in ConfigBase. Members from
		/// ForceFIPSCompliance (0x100000000) upward sit above bit 31 and only fit because the field
		/// is 64 bits wide. Obsolete members remain declared, so their bits stay taken.
		/// </summary>
		[Flags] public enum VmFlagEx : ulong
		{
			// VM Flags
			HonorWow6464AccessFlag = 0x00000001,
			RequireSessionTicket = 0x00000002,
			SuppressPopups = 0x00000004,
			HideShellWindow = 0x00000008,
			PeriodicRegFlush = 0x00000010,
			[Obsolete("Always enabled by default. Use DisableAllDrm to disable.")]
			EnableActiveDrm = 0x00000020,
			DisableAllDrm = 0x00000040,
			EnableDiagnostics = 0x00000080,
			ForceWriteCopyIsolation = 0x00000100,
			SuppressSandboxCollisionCheck = 0x00000200,
			eEnableCrashLogging = 0x00000400,
			[Obsolete("Old buggy mode that has been removed from VM")]
			AdvancedComSupport = 0x00000800,
			AttachConsole = 0x00001000,
			MergePathEnvVars = 0x00002000,
			MergeVmSettings = 0x00004000,
			DumpStdStreams = 0x00008000,
			IsDriverSVM = 0x00010000,
			[Obsolete("Was made the default behavior")]
			InheritFolderMaps = 0x00020000,
			RuntimePatching = 0x00040000,
			ForceEntryLayerIsolation = 0x00080000,
			WaitForChildOnly = 0x00100000,
			ForceEnvironmentVariablesWriteCopyIsolation = 0x00200000,
			IsContainer = 0x00400000,
			HttpUrlPassthrough = 0x00800000,
			MergeStartupDir = 0x01000000,
			AllowGlobalWindowHooks = 0x02000000,
			BreakIdenticalSendMessageRecursion = 0x04000000,
			ExtendedWinXPCompatibility = 0x08000000,
			IsolateProcessNames = 0x10000000,
			IsolateNonSystemDrives = 0x20000000,
			IsolateNetworkShares = 0x40000000,
			TrimUACManifest = 0x80000000,
			ForceFIPSCompliance = 0x100000000,
			DisableProxySupportForRouteMaps = 0x200000000,
			IsolateDDE = 0x400000000,
			[Obsolete("Incompatibility with AppLocker was fixed")]
			ExtendedAppLockerCompatibility = 0x800000000,
			AggressiveRegistrySandboxCachePolicy = 0x2000000000,
			ChromiumSupport = 0x4000000000,
			HandleExplorerShellEx = 0x8000000000,
		}

		[Flags]
		public enum RegFlag
		{
			None = 0,
			Merged = 0x00000001,
			IsolatedValue = 0x00000002,
			IsolatedKey = 0x00000004,
			NoKeyDelete = 0x00000008,
		}

		/// <summary>
		/// Persisted as an int in ConfigBase. _WriteBaseConfigSettings only emits UseCurrentDir,
		/// UseStartupDir or UseSpecifiedDir. Unspecified (0) is handled only when reading, where
		/// the choice falls back on whether a specific directory is set.
		/// </summary>
		public enum WorkingDirOption
		{
			Unspecified = 0,
			UseStartupDir = 1,
			UseCurrentDir = 2,
			UseSpecifiedDir = 3,
		}

		/// <summary>
		/// Record tags as stored on disk. Members after Invalid take implicit sequential values
		/// (Unspecified = 1, ConfigBase = 2, ... Layer = 9), so inserting or reordering members
		/// renumbers every later tag and breaks existing files; new kinds belong at the end.
		/// CollectionBit (0x80000000) is ORed onto a tag to mark a collection, so a layer
		/// collection is tagged 0x80000009.
		/// </summary>
		[Flags]
		public enum ObjectType : uint
		{
			Invalid = 0,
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
			SpoonData,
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

			// Flags
			CollectionBit = 2147483648,
		}

		/// <summary>
		/// Persisted as an int in each Service record. ManualStart is zero and therefore sets no
		/// bit. On load AutoStart is tested before Disabled, and a service with neither bit becomes
		/// LoadOnDemand.
		/// </summary>
		[Flags]
		public enum ServiceFlag
		{
			ManualStart = 0,
			AutoStart = 0x01,
			KeepAlive = 0x02,
			Wow64 = 0x04,
			Disabled = 0x08,
		}

		/// <summary>
		/// Written as a ushort after each registry value's name and tuple list; the loader treats
		/// any number outside these members as corrupt data.
		/// </summary>
		public enum RegValueType
		{
			String = 0,
			Binary = 1,
			DWORD = 2,
			QWORD = 3,
			StringArray = 4,
			ExpandString = 5,
			Deleted = 0xff,
		}

		/// <summary>
		/// _WriteLicense always stores Site (3) here, and _LoadLicense reads the field without
		/// using it.
		/// </summary>
		public enum LicenseMode
		{
			Unspecified = -1,
			Disabled = 0,
			Commercial = 1,
			Startup = 2,
			Site = 3,
			Standard = 4,
		}

		/// <summary>
		/// One flag set serves directories, registry keys and files. Isolated and Merged together
		/// encode WriteCopy, Isolated alone is Full, Merged alone is Merge, and Deleted is Hide.
		/// Empty is written for childless nodes but no loader consults it.
		/// </summary>
		[Flags]
		public enum FileRegFlag
		{
			Hidden = 1,
			Isolated = 2,
			Merged = 4,
			Empty = 8,
			ReadOnly = 16,
			Upgradeable = 32,
			Deleted = 64,
			NoSync = 128,
			System = 256,
			Privatize = 512,
		}

		[Flags]
		public enum LayerFlag
		{
			SystemLayer = 0x01,
		}

		// Flags describing various properties of the package
		[Flags]
		public enum LicenseFlag
		{
			TrialMode = 0x1,
		}

		/// <summary>
		/// Describes where one blob of file content sits in the payload. StartOffset is a position
		/// inside the payload stream, not the whole image, and CompressedSize is the number of
		/// bytes the blob occupies there. FullSize is the original length, and RandomSeed is the
		/// seed handed to EncryptStream when compression is on. Created and Modified default to
		/// null, which is written as file time 0.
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

		/// <summary>
		/// Written after the signature. _LoadConfigHeader rejects a file whose major version is 1
		/// or greater than this value. When the major matches but the minor is higher, it only logs
		/// a warning, so a 3.5 file still loads here with a trace.
		/// </summary>
		internal static int BinarySchemaMajorVersion = 3;
		internal static int BinarySchemaMinorVersion = 3;

		// Package signature is 'xlayer', setup signature is 'xreg'.
		byte[] _abSignature = s_abSignature;
		static byte[] s_abSignature = new byte[] { (byte)'x', (byte)'l', (byte)'a', (byte)'y', (byte)'e', (byte)'r' };
		static byte[] s_abSetupSignature = new byte[] { (byte)'x', (byte)'r', (byte)'e', (byte)'g' };

		// Notify controller of bytes as they're copied
		class CopyStreamStatus
		{
			Progress _status;
			public CopyStreamStatus(Progress status)
			{
				_status = status;
			}

			/// <summary>
			/// Matches the Util.CopyStatus delegate used in Save; each byte count reported while
			/// the payload is copied is passed on to Progress.StartObject with no object name.
			/// </summary>
			public void OnCopyStatus(long cbCopied)
			{
				_status.StartObject(cbCopied, null);
			}
		}

		// Types used to create a normalized version of the config
		class NormalizeWriter : BinaryWriter
		{
			public NormalizeWriter(Stream output, Encoding encoding) : base(output, encoding) {}
			/// <summary>
			/// Each override lowercases with the invariant culture before delegating, so 'App.EXE'
			/// and 'app.exe' produce identical bytes. Only char and string writes are changed;
			/// numbers, booleans and byte arrays pass through untouched.
			/// </summary>
			public override void Write(char ch) { base.Write(ch.ToString().ToLowerInvariant()[0]); }
			public override void Write(char[] chars) { string s = new string(chars); base.Write(s.ToLowerInvariant().ToCharArray()); }
			public override void Write(char[] chars, int index, int count) { string s = new string(chars); base.Write(s.ToLowerInvariant().ToCharArray(), index, count); }
			public override void Write(string value) { base.Write(value.ToLowerInvariant()); }
		}

		/// <summary>
		/// Used to wrap another binary writer for encryption purposes... dispose of the writer without disposing
		/// of the underlying stream.
		/// </summary>
		class StreamNoCloseWrapper : Stream
		{
			Stream _baseStream;

			public StreamNoCloseWrapper(Stream baseStream)
			{
				if(baseStream == null) throw new ArgumentNullException("baseStream");

				_baseStream = baseStream;
			}

			public override bool CanRead { get { return _baseStream.CanRead; } }

			public override bool CanSeek { get { return _baseStream.CanSeek; } }

			public override bool CanWrite { get { return _baseStream.CanWrite; } }

			public override long Length { get { return _baseStream.Length; } }

			public override long Position
			{
				get { return _baseStream.Position; }
				set { _baseStream.Position = value; }
			}

			public override void Flush() { _baseStream.Flush(); }
			public override long Seek(long offset, SeekOrigin origin) { return _baseStream.Seek(offset, origin); }
			public override void SetLength(long value) { _baseStream.SetLength(value); }
			public override int Read(byte[] buffer, int offset, int count) { return _baseStream.Read(buffer, offset, count); }
			public override void Write(byte[] buffer, int offset, int count) { _baseStream.Write(buffer, offset, count); }
		}

		bool _IsFontCandidate(string sFileName)
		{
			// Matches the lowercased extension against _asFontExtensions. A null name makes
			// ToLowerInvariant throw, and the catch turns that or any other exception from the
			// path call into false.
			try { return _asFontExtensions.Contains(Path.GetExtension(sFileName).ToLowerInvariant()); }
			catch { return false; }
		}

		/// <summary>
		/// Bytes expected at the start of the image. SaveSetupConfig sets this to the setup
		/// signature, and the loaders set it through _GetPackageConfig.
		/// </summary>
		protected byte[] Signature { get { return _abSignature; } set { _abSignature = value; } }
		/// <summary>
		/// When set, writing drops the package-only records: ids, settings, license, splash,
		/// strings, shims, exceptions, DNS, filesystem and registry trees and similar. Loading
		/// skips every record routed through _SkipIf or _SkipIfRegistry and never binds a backing
		/// stream.
		/// </summary>
		public bool SetupOnly { set { _fSetupOnly = value; } }
		/// <summary>
		/// Only affects loading: registry keys and values are skipped through _SkipIfRegistry even
		/// when the rest of the package is read.
		/// </summary>
		public bool SkipRegistry { set { _fSkipRegistry = value; } }
		/// <summary>
		/// Chooses in Load whether the payload is copied into a temporary file or read in place
		/// from the caller's stream; ignored in setup-only mode.
		/// </summary>
		public bool CopyStream { set { _fCopyStream = value; } }
		/// <summary>
		/// When set, Save writes only the records, lowercased and unencoded through
		/// NormalizeWriter. It leaves out digests and ids, the license, icons, the SQL instance
		/// name, the SimpleMapi proxy path and all payload data. The result suits comparing two
		/// configurations but does not follow the layout the loaders read.
		/// </summary>
		public bool Normalize { get { return _fNormalize; } set { _fNormalize = value; } }

		Configuration _config;
		/// <summary>
		/// Temporary stream that _SerializeFile appends file contents to during _WriteConfig; Save
		/// then copies it after the records. It stays null in Normalize mode, where _SerializeFile
		/// returns before touching it.
		/// </summary>
		Stream _stmPayloadData;
		/// <summary>
		/// Filled by _LoadProgIdHeader so that a legacy extension header nested in a ProgId can
		/// find the layer the extension belongs to.
		/// </summary>
		Dictionary<MsiProgId, Layer> _dictProgIdLayers = new Dictionary<MsiProgId, Layer>();
		/// <summary>
		/// Filled by _LoadExtensionLegacyHeader so that a legacy verb nested under an extension can
		/// be attached to that extension's ProgId.
		/// </summary>
		Dictionary<MsiExtension, MsiProgId> _dictExtensionProgIds = new Dictionary<MsiExtension, MsiProgId>();
		/// <summary>
		/// False while the first ShimInfo collection is read and true afterwards. _LoadShim uses it
		/// to send shims and script paths to either the startup side or the shutdown side.
		/// </summary>
		bool _startupShimLoadComplete;
		/// <summary>
		/// Maps the hex string of a file hash to where that content was already written, so files
		/// with identical content share one payload blob.
		/// </summary>
		Dictionary<string, PackageFileInfo> _tblEmbeddedInfo;
		/// <summary>
		/// Source of seeds for _GetSeed when compression is on.
		/// </summary>
		Random _rand;
		bool _fSetupOnly;
		bool _fSkipRegistry;
		bool _fCopyStream = true;
		bool _fNormalize;
		/// <summary>
		/// Set from the PayloadPageAligned bit while ConfigBase is read. Load then aligns the
		/// stream before binding the payload, mirroring the alignment Save applies.
		/// </summary>
		bool _fPageAlignedPayloadData;
		Progress _status;
		/// <summary>
		/// Kept lowercase because _IsFontCandidate lowercases the extension before the lookup.
		/// </summary>
		static List<string> _asFontExtensions = new List<string>(new string[] {".fon", ".fnt", ".ttf", ".ttc", ".fot", ".otf", ".mmm", ".pfb", ".pfm"});
		/// <summary>
		/// Hash written for files marked deleted, which get no payload blob.
		/// </summary>
		static byte[] _abEmptyHash = new byte[16];

		public ConfigStreamerBinary(Configuration config) : this(config, new Progress()) {}

		/// <summary>
		/// Both arguments are required. _rand is seeded from the hash code of config.RandomHash, so
		/// the seeds _GetSeed hands out with compression on follow from that value.
		/// </summary>
		public ConfigStreamerBinary(Configuration config, Progress status)
		{
			if(config == null) throw new ArgumentNullException("config");
			if(status == null) throw new ArgumentNullException("status");

			_config = config;
			_rand = new Random(config.RandomHash.GetHashCode());
			_status = status;
			_tblEmbeddedInfo = new Dictionary<string, PackageFileInfo>();
		}

		/// <summary>
		/// Writes the records into stm, then appends the collected payload. Records refer to
		/// payload blobs by offsets inside _stmPayloadData, so the payload must be copied unchanged
		/// and the loader must land on the same aligned start. Normalize mode writes only the
		/// records.
		/// </summary>
		public void Save(Stream stm)
		{
			// Stop here, no need to write the actual payload
			if (_fNormalize)
			{
				_WriteConfig(stm);
				stm.Flush();
				return;
			}

			// File contents are collected in a temporary payload stream while the config is written
			_stmPayloadData = new TempFileStream();
			_WriteConfig(stm);
			stm.Flush();

			// Append after the config
			stm.Position = stm.Length;

			// Append the payload data (waits for everything to be written out)
			_stmPayloadData.Flush();
			_stmPayloadData.Position = 0;
			Util.CopyStatus copyStatus = null;
			if(_status != null)
			{
				// Progress for this phase is measured in payload bytes, and the phase message
				// depends on whether the project type is executable.
				_status.StartPhase(_config.IsExecutableProjectType ? Messages.StatusEmit : Messages.StatusEmitLayer, _stmPayloadData.Length);
				copyStatus = new Util.CopyStatus(new CopyStreamStatus(_status).OnCopyStatus);
			}
			// The payload begins on an XLayerPayloadAlignment (64 KiB) boundary as computed by
			// Util.AlignToNearest. Load realigns only when PayloadPageAligned is set in the saved
			// flags, so reading back at the right offset depends on that flag.
			stm.Position = Util.AlignToNearest(stm.Position, (long)XLayerPayloadAlignment);
			Util.CopyStreamStatus(_stmPayloadData, stm, copyStatus);
			stm.Flush();
		}

		/// <summary>
		/// Reads the records into the configuration, leaves stm at the payload, and records where
		/// file contents can later be read from. Setup-only loads stop after the records.
		/// </summary>
		public void Load(Stream stm)
		{
			// UTF-16 matches the encoding every writer in this class uses for strings.
			BinaryReader reader = new BinaryReader(stm, Encoding.Unicode);
			_LoadConfig(reader);
			if(_fPageAlignedPayloadData)
			{
				stm.Position = Util.AlignToNearest(stm.Position, (long)XLayerPayloadAlignment);
			}

			if(!_fSetupOnly)
			{
				// Note that we must keep a stream open... file closure deletes automatically in the destructor
				if(_fCopyStream)
				{
					// The copy starts at the payload start, so its offset is 0 and the payload
					// offsets stored with each file stay valid.
					TempFileStream stmPackage = new TempFileStream();
					Util.CopyStream(stm, stmPackage);
					_config.BackingStream = stmPackage;
					_config.BackingStreamOffset = 0;
				}
				else
				{
					// No copy is made: the caller's stream becomes the backing store and must stay
					// open, with the payload starting at the current position.
					_config.BackingStream = stm;
					_config.BackingStreamOffset = stm.Position;
				}
			}
		}

		/// <summary>
		/// Returns the fixed c_iSeed when payloads are not compressed. Otherwise it returns the
		/// next value from _rand, so record seeds and blob seeds then share one sequence.
		/// </summary>
		int _GetSeed()
		{
			if (!_config.VirtualMachine.CompressPayload)
				return c_iSeed;
			return _rand.Next();
		}

		/// <summary>
		/// Sends one tagged record to its loader. context is the object that owns the enclosing
		/// complex record: null at top level, a Layer inside a layer, or a directory, key, ProgId,
		/// extension, shortcut folder or default program deeper down. Tags with no case, such as
		/// Splash, MessageStrings and Font, are still emitted by the writer; they fall to the
		/// default branch and are skipped by size.
		/// </summary>
		void _LoadItem(ObjectType type, BinaryReader reader, object context)
		{
			switch(type)
			{
			// A bare item can never be Invalid or Unspecified; Unspecified has meaning only as a
			// collection's element type.
			case ObjectType.Invalid:
			case ObjectType.Unspecified:
				throw new InvalidDataException(Resources.XLayerCorrupt);

			case ObjectType.ConfigBase:
				_LoadBaseConfigSettings(reader);
				break;
			case ObjectType.SpoonData:
				if(!_SkipIf(reader))
					_LoadSpoonData(reader);
				break;
			case ObjectType.AppMetadata:
				_LoadMetadata(reader);
				break;
			case ObjectType.StartupFile:
				_LoadStartupFile(reader);
				break;
			case ObjectType.ChildProcessException:
				if(!_SkipIf(reader))
					_LoadChildProcessException(reader);
				break;
			case ObjectType.ExternalComServerException:
				if(!_SkipIf(reader))
					_LoadExternalComServerException(reader);
				break;
			case ObjectType.DnsEntry:
				if(!_SkipIf(reader))
					_LoadDnsEntry(reader);
				break;
			case ObjectType.EnvironmentStats:
				if(!_SkipIf(reader))
					_LoadEnvironmentStats(reader);
				break;
			// Layers, directories, keys, shortcut folders, ProgIds and default programs are
			// complex records: a header that creates the owning object, followed by nested items.
			case ObjectType.Layer:
				_LoadComplexType(reader, context);
				break;
			case ObjectType.LayerCondition:
				_LoadCondition(reader, context as Layer);
				break;
			case ObjectType.Directory:
				if(!_SkipIf(reader))
					_LoadComplexType(reader, context);
				break;
			case ObjectType.File:
				if(!_SkipIf(reader))
					_LoadFile(reader, context as VirtualDirNode);
				break;
			case ObjectType.RegKey:
				if(!_SkipIfRegistry(reader))
					_LoadComplexType(reader, context);
				break;
			case ObjectType.RegValue:
				if(!_SkipIfRegistry(reader))
					_LoadRegValue(reader, context as VirtualKeyNode);
				break;
			case ObjectType.ShortcutDir:
				_LoadComplexType(reader, context);
				break;
			case ObjectType.Shortcut:
				_LoadShortcut(reader, context as MsiShortcut);
				break;
			case ObjectType.ProgId:
				_LoadComplexType(reader, context);
				break;
			// A ProgId context means the old layout, where the extension is nested under its
			// ProgId as a complex record. Otherwise it is a flat extension record belonging to the
			// layer.
			case ObjectType.Extension:
				if(context is MsiProgId)
					_LoadComplexType(reader, context);
				else
					_LoadExtension(reader, context as Layer);
				break;
			// Verbs under an extension come from the old layout and are routed to that extension's
			// ProgId; verbs directly under a ProgId use the current layout.
			case ObjectType.Verb:
				if(context is MsiExtension)
					_LoadVerbLegacy(reader, context as MsiExtension);
				else
					_LoadVerb(reader, context as MsiProgId);
				break;
			case ObjectType.Service:
				_LoadService(reader, context as Layer);
				break;
			case ObjectType.EnvironmentVariable:
				if(!_SkipIf(reader))
					_LoadEnvironmentVariable(reader, context as Layer);
				break;
			case ObjectType.EnvironmentVariableEx:
				if(!_SkipIf(reader))
					_LoadEnvironmentVariableEx(reader, context as Layer);
				break;
			case ObjectType.PortMap:
				if(!_SkipIf(reader))
					_LoadPortMap(reader, context as Layer);
				break;
			case ObjectType.ObjectMap:
				if(!_SkipIf(reader))
					_LoadObjectMap(reader, context as Layer);
				break;
			case ObjectType.XLayersInfo:
				if(!_SkipIf(reader))
					_LoadXLayersInfo(reader);
				break;
			case ObjectType.NamedObjectIsolation:
				if(!_SkipIf(reader))
					_LoadNamedObjIsolationInfo(reader);
				break;
			case ObjectType.SnapshotDirectory:
				if(!_SkipIf(reader))
					_LoadSnapshotInfo(reader, context as Layer);
				break;
			case ObjectType.DefaultProgram:
				_LoadComplexType(reader, context);
				break;
			case ObjectType.DefaultExtension:
				_LoadDefaultExtension(reader, context as MsiDefaultProgram);
				break;
			case ObjectType.DefaultProtocol:
				_LoadDefaultProtocol(reader, context as MsiDefaultProgram);
				break;
			case ObjectType.SimpleMapi:
				_LoadSimpleMapi(reader, context as MsiDefaultProgram);
				break;
			case ObjectType.NetworkProxy:
				_LoadNetworkProxy(reader);
				break;
			case ObjectType.Clipboard:
				_LoadClipboard(reader);
				break;
			case ObjectType.EnvironmentVariableExGlobalSettings:
				_LoadEnvironmentVariableExGlobalSettings(reader);
				break;
			case ObjectType.Device:
				_LoadDevice(reader);
				break;
			case ObjectType.Dependencies:
				_LoadDependencies(reader);
				break;
			case ObjectType.Requirements:
				_LoadRequirements(reader);
				break;
			case ObjectType.ShimInfo:
				_LoadShim(reader);
				break;
			case ObjectType.ShellExtension:
				_LoadShellExtension(reader, context as Layer);
				break;
			case ObjectType.Licensing:
				_LoadLicense(reader);
				break;
			default:
				// Unknown tags are still sized records, so disposing the SizeReader moves past
				// them; a reader can therefore open files that contain newer record kinds.
				using(new SizeReader(reader))
				{
					LogManager.Current.Trace(LogManager.TraceLevel.Debug, "While reading binary config, skipping type {0}", type);
				}
				break;
			}
		}

		/// <summary>
		/// In setup-only mode, consumes the whole sized record and returns true so the caller skips
		/// its loader. Otherwise it reads nothing and returns false.
		/// </summary>
		bool _SkipIf(BinaryReader reader)
		{
			if(!_fSetupOnly) return false;

			using(new SizeReader(reader))
			{
				// Size reader will go out of scope and skip the remaining contents
			}
			return true;
		}

		/// <summary>
		/// Same as _SkipIf, but also skips when only SkipRegistry is set; used for registry keys
		/// and values.
		/// </summary>
		bool _SkipIfRegistry(BinaryReader reader)
		{
			if(!_fSetupOnly && !_fSkipRegistry) return false;

			using(new SizeReader(reader))
			{
				// Size reader will go out of scope and skip the remaining contents
			}
			return true;
		}

		/// <summary>
		/// Reads the header record that opens a complex record and returns the object its children
		/// attach to. Only the seven header tags are accepted here; anything else at this spot
		/// means the stream is out of step and is treated as corrupt.
		/// </summary>
		object _LoadComplexItemHeader(ObjectType type, BinaryReader reader, object context)
		{
			object result = null;
			switch(type)
			{
			case ObjectType.Invalid:
			case ObjectType.Unspecified:
				throw new InvalidDataException(Resources.XLayerCorrupt);

			case ObjectType.LayerHeader:
				result = _LoadLayerHeader(reader);
				break;
			case ObjectType.DirectoryHeader:
				result = _LoadDirectoryHeader(reader, context);
				break;
			case ObjectType.RegKeyHeader:
				result = _LoadRegistryKeyHeader(reader, context);
				break;
			case ObjectType.ShortcutDirHeader:
				result = _LoadShortcutDirHeader(reader, context);
				break;
			case ObjectType.ProgIdHeader:
				result = _LoadProgIdHeader(reader, context as Layer);
				break;
			case ObjectType.ExtensionHeader:
				result = _LoadExtensionLegacyHeader(reader, context as MsiProgId);
				break;
			case ObjectType.DefaultProgramHeader:
				result = _LoadDefaultProgramHeader(reader, context as Layer);
				break;
			default:
				throw new InvalidDataException(Resources.XLayerCorrupt);
			}

			return result;
		}

		/// <summary>
		/// Opens the complex record's size block, reads the header tag and the header, then loads
		/// the remaining items with the new object as context. The using block bounds all these
		/// reads to this record's length.
		/// </summary>
		void _LoadComplexType(BinaryReader reader, object context)
		{
			using(SizeReader sizeReader = new SizeReader(reader))
			{
				ObjectType type = (ObjectType)sizeReader.ReadUInt32();
				object complexObject = _LoadComplexItemHeader(type, sizeReader, context);
				if(complexObject != null) _LoadComplexTypeCore(sizeReader, complexObject);
			}
		}

		/// <summary>
		/// Top-level entry. The header check comes first because it consumes the signature,
		/// versions and CRC before the first tagged record.
		/// </summary>
		void _LoadConfig(BinaryReader reader)
		{
			using(SizeReader sizeReader = new SizeReader(reader, false))
			{
				_LoadConfigHeader(sizeReader);
				_LoadComplexTypeCore(sizeReader, null);
			}
		}

		/// <summary>
		/// Reads tagged items until the enclosing size block is used up. A tag with CollectionBit
		/// opens a nested size block holding a count and that many tagged items. The shortcut
		/// collection is tagged Unspecified|CollectionBit, so it may mix Shortcut and ShortcutDir
		/// items, while a Layer collection requires every item to be a Layer.
		/// </summary>
		void _LoadComplexTypeCore(SizeReader sizeReader, object complexObject)
		{
			while(sizeReader.CanRead)
			{
				ObjectType type = (ObjectType)sizeReader.ReadUInt32();

				// If it's a collection, read each item in turn
				if((type & ObjectType.CollectionBit) == ObjectType.CollectionBit)
				{
					// Clearing the bit leaves the element type that each item is checked against.
					// The startup flag below flips after the first ShimInfo collection even when
					// that collection holds no items, so the second one is always read as shutdown
					// shims.
					type &= ~ObjectType.CollectionBit;

					using(SizeReader collectionReader = new SizeReader(sizeReader))
					{
						// The count is taken as written; each item still carries its own tag and
						// size.
						int cObjects = collectionReader.ReadInt32();
						for(int i = 0; i < cObjects; ++i)
						{
							ObjectType objType = (ObjectType)collectionReader.ReadUInt32();

							// If type is specified and doesn't match... choke
							if(type != ObjectType.Unspecified && type != objType)
								throw new InvalidDataException(Resources.XLayerCorrupt);

							_LoadItem(objType, collectionReader, complexObject);
						}
					}

					// The first shim collection holds the startup shims, the next one the shutdown shims
					if(type == ObjectType.ShimInfo && !_startupShimLoadComplete)
						_startupShimLoadComplete = true;
				}
				else
				{
					// A single item is read from the current block with the same context.
					_LoadItem(type, sizeReader, complexObject);
				}
			}
		} // _LoadComplexTypeCore

		/// <summary>
		/// Checks the signature, the versions and the checksum, in that order. A short or
		/// mismatched signature is reported as an old, unsupported format.
		/// </summary>
		void _LoadConfigHeader(SizeReader sizeReader)
		{
			byte[] abSignature = sizeReader.ReadBytes(Signature.Length);
			if(abSignature.Length != Signature.Length)
				throw new InvalidDataException(Resources.OldXlayerFormatUnsupported);
			for(int i = 0; i < abSignature.Length; ++i)
			{
				if(abSignature[i] != Signature[i])
					throw new InvalidDataException(Resources.OldXlayerFormatUnsupported);
			}

			// A 2.x file passes both checks below and is read. A 1.x file is refused outright, a
			// 4.x file is refused as too new, and a 3.4 file loads with a warning.
			int iMajorVersion = sizeReader.ReadInt32();
			int iMinorVersion = sizeReader.ReadInt32();
			if(iMajorVersion == 1)
				throw new InvalidDataException(Resources.OldXlayerFormatUnsupported); // Doesn't follow the same format, so even the size stuff doesn't work
			if(BinarySchemaMajorVersion < iMajorVersion)
				throw new InvalidDataException(Resources.UnsupportedNewXLayer);
			if(BinarySchemaMajorVersion == iMajorVersion && BinarySchemaMinorVersion < iMinorVersion)
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Minor version in config {0}.{1} is higher than this reader version {2}.{3}. Some features required by this layer may not be available.", iMajorVersion, iMinorVersion, BinarySchemaMajorVersion, BinarySchemaMinorVersion);

			// The size value follows the signature and version
			sizeReader.OnSizeValue();

			// The CRC comes first, then a length measured from the start of the length field
			// itself. The checksum covers that length field and the bytes after it up to the
			// stated length, matching _ComputeAndUpdateCrcValue.
			int iCrc = sizeReader.ReadInt32();
			long lCrcPosition = sizeReader.BaseStream.Position;
			int iCrcLength = sizeReader.ReadInt32();
			long lPositionAfterSize = sizeReader.BaseStream.Position;
			if(_ComputeCrc(sizeReader.BaseStream, lCrcPosition, lCrcPosition + iCrcLength) != iCrc)
			{
				throw new InvalidDataException(Resources.XLayerCorrupt);
			}
			// _ComputeCrc left the stream at the end of the checked range, so reading resumes
			// right after the length field.
			sizeReader.BaseStream.Position = lPositionAfterSize;
		}

		/// <summary>
		/// Reads the digest and three ids in the order _WriteSpoonData writes them. ConfigId and
		/// BuildId must be valid Guid strings, or the Guid constructor throws.
		/// </summary>
		void _LoadSpoonData(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				_config.Digest = sizeReader.ReadString();
				_config.ConfigId = new Guid(sizeReader.ReadString());
				string s = sizeReader.ReadString();
				// The writer stores an empty string for Guid.Empty, so the round trip restores
				// Guid.Empty.
				_config.RecipeId = (s == string.Empty) ? Guid.Empty : new Guid(s);
				_config.BuildId = new Guid(sizeReader.ReadString());
			}
		}

		/// <summary>
		/// Field order must match _WriteBaseConfigSettings exactly. Slots the loader discards still
		/// have to be read to stay aligned: the branding colour, the version string and the old
		/// authentication URL.
		/// </summary>
		void _LoadBaseConfigSettings(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				VmFlag flags = (VmFlag)sizeReader.ReadUInt32();
				sizeReader.ReadUInt32(); // Unused, retained for backwards compatibility.
				string sSandboxLocation = sizeReader.ReadString();
				string sSpecificWorkDir = sizeReader.ReadString();
				sizeReader.ReadString(); // Unused, retained for backwards compatibility.
				WorkingDirOption wdOption = (WorkingDirOption)sizeReader.ReadInt32();
				string sSqlInstanceName = sizeReader.ReadString();
				string sAVExceptionList = sizeReader.ReadString();
				Guid buildId = new Guid();
				// If fewer than 16 bytes arrive, buildId stays Guid.Empty instead of the
				// constructor throwing.
				byte[] abBuildIdBytes = sizeReader.ReadBytes(16);
				if(abBuildIdBytes.Length == 16) buildId = new Guid(abBuildIdBytes);
				VmFlagEx flagsEx = (VmFlagEx)sizeReader.ReadUInt64();
				// A boolean tells whether the minimum space value means anything. When it is
				// false, the int that follows is still read and -1 is stored.
				bool minSpaceAvailIsDefined = sizeReader.ReadBoolean();
				int minSpaceAvail = sizeReader.ReadInt32();
				string sStubExeCachePath = sizeReader.ReadString();
				sizeReader.ReadString(); // Unused, retained for backwards compatibility.
				string sSpoonCachePath = sizeReader.ReadString();
				VmFlag disabledFlags = (VmFlag)sizeReader.ReadUInt32();
				VmFlagEx disabledFlagsEx = (VmFlagEx)sizeReader.ReadUInt64();

				int minimumStackSize = 0;
				// Subsystem and minimum stack size were appended later, so older records end
				// before them and keep the defaults, with a stack size of 0.
				if(sizeReader.CanRead)
				{
					uint uSubSystem = sizeReader.ReadUInt32();
					_config.VirtualMachine.SubSystem = (Subsystem)uSubSystem;
				}

				if(sizeReader.CanRead) minimumStackSize = sizeReader.ReadInt32();

				_config.ApplyFlags((uint)flags, (ulong)flagsEx);
				_config.ApplyDisabledFlags(disabledFlags, disabledFlagsEx);

				// AnyCPU wins over x86. Flags 0x06000000 (both bits) give AnyCpu, 0x04000000 gives
				// x86, and neither bit gives x64.
				if((flags & VmFlag.CompiledAnyCPU) != 0) _config.VirtualMachine.TargetArchitecture = TargetArchitecture.AnyCpu;
				else _config.VirtualMachine.TargetArchitecture = ((flags & VmFlag.CompiledX86) == 0) ? TargetArchitecture.x64 : TargetArchitecture.x86;

				_fPageAlignedPayloadData = (flags & VmFlag.PayloadPageAligned) != 0;

				_config.VirtualMachine.SandboxLocation = sSandboxLocation;
				_config.VirtualMachine.StubExeCachePath = sStubExeCachePath;
				_config.VirtualMachine.SpoonCachePath = sSpoonCachePath;
				_config.WorkingDirectory.SpecificDirectory = sSpecificWorkDir;
				// Maps the stored enum to the configuration's option; the Unspecified branch below
				// covers records whose writer stored 0.
				if(wdOption == WorkingDirOption.UseCurrentDir) _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
				else if(wdOption == WorkingDirOption.UseStartupDir) _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.StartupFileDirectory;
				else if(wdOption == WorkingDirOption.UseSpecifiedDir) _config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecificDirectory;
				else if((int)wdOption == 0)
				{
					// Unspecified: use the current dir if no specific directory was given,
					// and the specific directory otherwise.
					if(string.IsNullOrEmpty(_config.WorkingDirectory.SpecificDirectory))
						_config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
					else
						_config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecificDirectory;
				}
				_config.VirtualMachine.SqlInstanceName = sSqlInstanceName;
				_config.VirtualMachine.AntiVirusExceptionList = sAVExceptionList;
				_config.BuildId = buildId;
				// -1 encodes "not defined", matching the writer's test of MinimumSandboxSpaceAvail
				// >= 0.
				_config.VirtualMachine.MinimumSandboxSpaceAvail = (minSpaceAvailIsDefined) ? minSpaceAvail : -1;
				_config.VirtualMachine.MinimumStackSize = minimumStackSize;
			}
		}

		/// <summary>
		/// Writes every record in the order the loader accepts. Setup-only mode keeps only the
		/// header, metadata, startup files and the layer collection, and within layers only
		/// services, shortcuts, ProgIds, extensions and default programs. File contents are pushed
		/// into _stmPayloadData as the file records are written.
		/// </summary>
		void _WriteConfig(Stream stm)
		{
			using(SizeWriter sizeWriter = new SizeWriter(stm, false))
			{
				// The CRC and length slots are left at zero here and patched by
				// _ComputeAndUpdateCrcValue once the records before the layers are written.
				long lCrcPositon = _WriteConfigHeader(sizeWriter, sizeWriter);

				// Package contents are not written in setup mode
				if(!_fSetupOnly)
				{
					_WriteSpoonData(sizeWriter);
					_WriteBaseConfigSettings(sizeWriter);
					_WriteLicense(sizeWriter);
				}

				_WriteMetadata(sizeWriter);

				// Package contents are not written in setup mode
				if(!_fSetupOnly)
				{
					_WriteSplash(sizeWriter);
					_WriteStringTable(sizeWriter);

					// Write startup shims
					sizeWriter.Write((uint)ObjectType.ShimInfo | (uint)ObjectType.CollectionBit);
					// Collection layout: the tag with CollectionBit, then a sized block holding
					// the count and one tagged record per item. Startup shims must come before
					// shutdown shims because the loader tells them apart only by order.
					using(SizeWriter shimSizeWriter = new SizeWriter(sizeWriter.BaseStream))
					{
						shimSizeWriter.Write(_config.StartupShims.Count);
						foreach(Shim shim in _config.StartupShims) _WriteShim(shimSizeWriter, shim);
					}

					// Write shutdown shims
					sizeWriter.Write((uint)ObjectType.ShimInfo | (uint)ObjectType.CollectionBit);
					using(SizeWriter shimSizeWriter = new SizeWriter(sizeWriter.BaseStream))
					{
						shimSizeWriter.Write(_config.ShutdownShims.Count);
						foreach(Shim shim in _config.ShutdownShims) _WriteShim(shimSizeWriter, shim);
					}

					_WriteXLayersInfo(sizeWriter);
					_WriteNamedObjIsolationInfo(sizeWriter);
					_WriteNetworkProxy(sizeWriter);
					_WriteClipboard(sizeWriter);
					_WriteDependencies(sizeWriter);
					_WriteEnvironmentVariableExGlobalSettings(sizeWriter);
					_WriteRequirements(sizeWriter);
					_WriteDevice(sizeWriter);
				}

				// Goes on both setup and package payload files
				sizeWriter.Write((uint)ObjectType.StartupFile | (uint)ObjectType.CollectionBit);
				// Written in both modes. _LoadShortcut, which also runs in setup mode, looks up
				// shortcut targets among the loaded startup files, so these must come before the
				// layer collection.
				using(SizeWriter startupSizeWriter = new SizeWriter(sizeWriter.BaseStream))
				{
					startupSizeWriter.Write(_config.StartupFiles.Count);
					foreach(StartupFile startupFile in _config.StartupFiles) _WriteStartupFile(startupSizeWriter, startupFile);
				}

				// Package contents are not written in setup mode
				if(!_fSetupOnly)
				{
					// Exceptions
					sizeWriter.Write((uint)ObjectType.ChildProcessException | (uint)ObjectType.CollectionBit);
					using(SizeWriter exceptionSizeWriter = new SizeWriter(sizeWriter.BaseStream))
					{
						exceptionSizeWriter.Write(_config.VirtualMachine.ChildProcessVirtualization.Exceptions.Count);
						foreach(ChildProcessException exception in _config.VirtualMachine.ChildProcessVirtualization.Exceptions)
							_WriteChildProcessException(exceptionSizeWriter, exception);
					}

					sizeWriter.Write((uint)ObjectType.ExternalComServerException | (uint)ObjectType.CollectionBit);
					using(SizeWriter exceptionSizeWriter = new SizeWriter(sizeWriter.BaseStream))
					{
						exceptionSizeWriter.Write(_config.VirtualMachine.ChildProcessVirtualization.ExternalComServerExceptions.Count);
						foreach(Guid guid in _config.VirtualMachine.ChildProcessVirtualization.ExternalComServerExceptions)
							_WriteExternalComServerException(exceptionSizeWriter, guid);
					}

					sizeWriter.Write((uint)ObjectType.DnsEntry | (uint)ObjectType.CollectionBit);
					using(SizeWriter dnsSizeWriter = new SizeWriter(sizeWriter.BaseStream))
					{
						dnsSizeWriter.Write(_config.Dns.Count);
						foreach(DnsEntry dns in _config.Dns)
							_WriteDnsEntry(dnsSizeWriter, dns);
					}
				}

				// Environment stats form a single record, not a collection.
				if(!_fSetupOnly)
					_WriteEnvironmentStats(sizeWriter, _config.EnvironmentStats);

				// Size is variable, come back and write new information
				_ComputeAndUpdateCrcValue(sizeWriter, lCrcPositon);

				// Report progress per file
				if(!_fSetupOnly && _status != null)
				{
					// Count the layers and each file
					int count = 0;
					// The compile phase is sized by the number of file nodes across the
					// configuration's layers; _WriteFilesystemFileNode reports one object per file
					// node, deleted ones included.
					foreach(Layer layer in _config.Layers) count += layer.Filesystem.Files().Count();
					_status.StartPhase(Messages.StatusCompile, count);
				}

				// Layers are written after the CRC patch, so the checksum covers only the records
				// before this point; layer data is bounded by its record sizes but not checked.
				sizeWriter.Write((uint)ObjectType.Layer | (uint)ObjectType.CollectionBit);
				using(SizeWriter layerSizeWriter = new SizeWriter(sizeWriter.BaseStream))
				{
					// System layers come first and are flagged in their headers, so the loader
					// fetches existing system layers by name instead of creating them. The count
					// covers both groups.
					IEnumerable<Layer> systemLayers = _config.Layers.GetSystemLayers();
					layerSizeWriter.Write(_config.Layers.Count() + systemLayers.Count());
					foreach(Layer layer in systemLayers) _WriteLayer(layerSizeWriter, layer, true);
					foreach(Layer layer in _config.Layers) _WriteLayer(layerSizeWriter, layer, false);
				}
			}
			stm.Flush();
		} // _WriteConfig

		/// <summary>
		/// Patches the header once the records are written. With the CRC slot at 100, the length
		/// slot at 104 and the stream now at 1104, the length written is 1000. The CRC is then
		/// computed over bytes 104 to 1104, after the length is in place so it is covered too, and
		/// the stream returns to 1104.
		/// </summary>
		void _ComputeAndUpdateCrcValue(BinaryWriter writer, long lCrcPos)
		{
			// Size is variable, come back and write new information
			long lNewPosition = writer.BaseStream.Position;
			int dwCrcSize = (int)(lNewPosition - lCrcPos - 4);
			writer.BaseStream.Position = lCrcPos + 4;
			writer.Write(dwCrcSize);

			int dwCrc = _ComputeCrc(writer.BaseStream, lCrcPos + 4, lNewPosition);
			writer.BaseStream.Position = lCrcPos;
			writer.Write(dwCrc);
			writer.BaseStream.Position = lNewPosition;
		} // _ComputeAndUpdateCrcValue

		/// <summary>
		/// Returns the position of the CRC slot; the length slot follows 4 bytes later. The
		/// SizeWriter is told that its size belongs after the signature and versions, mirroring
		/// OnSizeValue in _LoadConfigHeader.
		/// </summary>
		long _WriteConfigHeader(BinaryWriter writer, SizeWriter sizeWriter)
		{
			writer.Write(Signature);
			writer.Write(BinarySchemaMajorVersion);
			writer.Write(BinarySchemaMinorVersion);

			sizeWriter.OnSizeLocation();

			long lCrcPosition = writer.BaseStream.Position;
			writer.Write(0); // Write it later
			writer.Write(0); // Size too!

			return lCrcPosition;
		}

		/// <summary>
		/// Skipped entirely when normalizing, so two builds of the same configuration compare equal
		/// despite different digests and ids.
		/// </summary>
		void _WriteSpoonData(BinaryWriter writer)
		{
			if(_fNormalize) return; // Ignore digests and ids for comparisons

			// Write the line
			writer.Write((uint)ObjectType.SpoonData);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(_NotNull(_config.Digest));
					// Guids are written as uppercase strings; the loader parses them with new
					// Guid(string), which accepts either case.
					encryptBinaryWriter.Write(_config.ConfigId.ToString().ToUpper());
					string recipeId = (_config.RecipeId == Guid.Empty) ? string.Empty : _config.RecipeId.ToString().ToUpper();
					encryptBinaryWriter.Write(recipeId);
					encryptBinaryWriter.Write(_config.BuildId.ToString().ToUpper());
				}
			}
		}

		/// <summary>
		/// Gathers all values before the record is opened, then writes them in the fixed order that
		/// _LoadBaseConfigSettings reads.
		/// </summary>
		void _WriteBaseConfigSettings(BinaryWriter writer)
		{
			uint flags; ulong flagsEx;
			_config.GetFlags(out flags, out flagsEx);
			uint disabledFlags; ulong disabledFlagsEx;
			_config.GetDisabledFlags(out disabledFlags, out disabledFlagsEx);
			WorkingDirOption workingDirOption;
			// Any option other than the current or startup directory is stored as UseSpecifiedDir,
			// so this writer never emits Unspecified.
			if(_config.WorkingDirectory.DirectoryOption == WorkingDirectory.Option.CurrentDirectory) workingDirOption = WorkingDirOption.UseCurrentDir;
			else if(_config.WorkingDirectory.DirectoryOption == WorkingDirectory.Option.StartupFileDirectory) workingDirOption = WorkingDirOption.UseStartupDir;
			else workingDirOption = WorkingDirOption.UseSpecifiedDir;
			bool definedSpaceAvail = _config.VirtualMachine.MinimumSandboxSpaceAvail >= 0;
			int minSpaceAvail = _config.VirtualMachine.MinimumSandboxSpaceAvail;

			// Write the line
			writer.Write((uint)ObjectType.ConfigBase);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(flags);
					// Fills the second uint slot, which the loader reads and discards.
					encryptBinaryWriter.Write(ConfigSettings.BrandingTextColor);
					encryptBinaryWriter.Write(_config.VirtualMachine.SandboxLocation);
					encryptBinaryWriter.Write(_config.WorkingDirectory.SpecificDirectory); // Specific work directory
					// Version string slot, read and discarded by the loader.
					encryptBinaryWriter.Write(AppSettings.VersionStringWithBuild);
					encryptBinaryWriter.Write((int)workingDirOption);

					// Normalized output omits this field rather than writing a placeholder, so its
					// layout no longer matches what _LoadBaseConfigSettings reads.
					if(!_fNormalize) // Ignore when comparing configs
						encryptBinaryWriter.Write(_NotNull(_config.VirtualMachine.SqlInstanceName));
					encryptBinaryWriter.Write(_NotNull(_config.VirtualMachine.AntiVirusExceptionList));
					// Sixteen raw bytes; the loader keeps Guid.Empty if fewer arrive.
					encryptBinaryWriter.Write(_config.BuildId.ToByteArray());
					encryptBinaryWriter.Write(flagsEx);
					encryptBinaryWriter.Write(definedSpaceAvail);
					encryptBinaryWriter.Write(minSpaceAvail);
					encryptBinaryWriter.Write(_config.VirtualMachine.StubExeCachePath);
					// Placeholder that keeps the slot the loader skips between StubExeCachePath
					// and SpoonCachePath.
					encryptBinaryWriter.Write(string.Empty); // AuthenticationUrl
					encryptBinaryWriter.Write(_config.VirtualMachine.SpoonCachePath);
					encryptBinaryWriter.Write(disabledFlags);
					encryptBinaryWriter.Write(disabledFlagsEx);
					// The last two fields; the loader reads each one only if bytes remain, so
					// older records without them still load.
					encryptBinaryWriter.Write((int)_config.VirtualMachine.SubSystem);
					encryptBinaryWriter.Write(_config.VirtualMachine.MinimumStackSize);
				} // Write encrypted section
			}
		}

		/// <summary>
		/// Stores key/value pairs from StringTable.Vm, where three keys are replaced by the
		/// configuration's timebomb messages when those are non-empty. The list ends with an empty
		/// key. The loader has no case for MessageStrings and skips this record by size.
		/// </summary>
		void _WriteStringTable(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.MessageStrings);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					foreach(KeyValuePair<string, string> kvp in StringTable.Vm.GetAllStrings())
					{
						string value = kvp.Value;
						if(kvp.Key == "NonTrialLicenseHasExpired" && !string.IsNullOrEmpty(_config.Timebomb.ExpiredMessage))
						{
							value = _config.Timebomb.ExpiredMessage;
						}
						else if(kvp.Key == "NonTrialLicenseExpirationWarning" && !string.IsNullOrEmpty(_config.Timebomb.ExpirationWarning))
						{
							value = _config.Timebomb.ExpirationWarning;
						}
						else if (kvp.Key == "DefaultUnreachableWarning" && !string.IsNullOrEmpty(_config.Timebomb.UnreachableWarning))
						{
							value = _config.Timebomb.UnreachableWarning;
						}


						encryptBinaryWriter.Write(kvp.Key);
						encryptBinaryWriter.Write(value);
					}
					// An empty key ends the list, so no real key may be empty.
					encryptBinaryWriter.Write(string.Empty);
				}
			}
		}

		/// <summary>
		/// XORs the bytes together, shifting each into one of four byte lanes in turn. Bytes 01 02
		/// 03 04 05 give 0x04030201 ^ 0x05 = 0x04030204. The stream is left at lEndPosition, or at
		/// end of stream if that comes first.
		/// </summary>
		static int _ComputeCrc(Stream stm, long lStartPos, long lEndPosition)
		{
			stm.Position = lStartPos;

			int crc = 0;
			int i = 0;
			while(stm.Position < lEndPosition)
			{
				int b = stm.ReadByte();
				// ReadByte returns -1 at end of stream; the checksum then covers only the bytes
				// actually present.
				if(b < 0) break;
				crc = crc ^ (b << (i * 8));
				i = (i + 1) % 4;
			}

			return crc;
		}

		/// <summary>
		/// Reads the five standard fields, then the custom property pairs, then an icon in .ico
		/// form if the record has bytes left.
		/// </summary>
		void _LoadMetadata(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				_config.StandardMetadata.Title = sizeReader.ReadString();
				_config.StandardMetadata.Version = sizeReader.ReadString();
				_config.StandardMetadata.Description = sizeReader.ReadString();
				_config.StandardMetadata.Publisher = sizeReader.ReadString();
				_config.StandardMetadata.Website = sizeReader.ReadString();

				int cItems = sizeReader.ReadInt32();
				for(int i = 0; i < cItems; ++i)
				{
					string sProp = sizeReader.ReadString();
					string sVal = sizeReader.ReadString();
					_config.CustomMetadata.Add(new CustomMetadataItem(sProp, sVal));
				}

				if(sizeReader.CanRead)
				{
					// Icon resource (only if it's present)
					int iLength = sizeReader.ReadInt32();
					// A negative length is logged and then ignored by the check below. A length
					// over 1 GiB is logged but still read, and _ReadBytes returns fewer bytes if
					// the record ends early.
					if(iLength < 0 || iLength > 1<<30)
					{
						// Lengths over 1GB are suspicious
						LogManager.Current.Trace(LogManager.TraceLevel.Info, "Unusual IconResource length, may fail to read: {0}", iLength);
					}
					if(iLength > 0)
					{
						using(MemoryStream iconStm = new MemoryStream(_ReadBytes(sizeReader, iLength)))
						{
							_config.IconResource = ResourceIcon.CreateResource(iconStm);
						}
					}
				}
			}
		}

		/// <summary>
		/// The icon is always written, as a length and bytes, with length 0 when the configuration
		/// has no icon.
		/// </summary>
		void _WriteMetadata(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.AppMetadata);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(_NotNull(_config.StandardMetadata.Title));
					encryptBinaryWriter.Write(_NotNull(_config.StandardMetadata.Version));
					encryptBinaryWriter.Write(_NotNull(_config.StandardMetadata.Description));
					encryptBinaryWriter.Write(_NotNull(_config.StandardMetadata.Publisher));
					encryptBinaryWriter.Write(_NotNull(_config.StandardMetadata.Website));
					encryptBinaryWriter.Write(_config.CustomMetadata.Count);
					foreach(CustomMetadataItem item in _config.CustomMetadata)
					{
						encryptBinaryWriter.Write(_NotNull(item.Property));
						encryptBinaryWriter.Write(_NotNull(item.Value));
					}

					// Write out the icon resource
					ResourceIcon resourceIcon = _config.GetResourceIcon();
					// An empty array yields length 0, which the loader treats as no icon.
					byte[] abIcoData = new byte[0];
					if(resourceIcon != null)
					{
						using(MemoryStream iconStm = new MemoryStream())
						{
							resourceIcon.CreateIcoFile(iconStm, true);
							abIcoData = iconStm.ToArray();
						}
					}
					encryptBinaryWriter.Write(abIcoData.Length);
					encryptBinaryWriter.Write(abIcoData);
				}
			}
		}

		/// <summary>
		/// Only the file name of the shim's source path is stored; _LoadShim rebuilds a full path
		/// under a fixed application-directory prefix. The leading true fills the slot that the
		/// loader reads and discards.
		/// </summary>
		void _WriteShim(BinaryWriter writer, Shim shim)
		{
			writer.Write((uint)ObjectType.ShimInfo);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(true); // Previously startup flag, now unused
					encryptBinaryWriter.Write(_NotNull(shim.Parameter));
					string filename = Path.GetFileName(shim.SourcePath);
					encryptBinaryWriter.Write(_NotNull(filename));
					encryptBinaryWriter.Write((int)shim.ShimArchitecure);
					encryptBinaryWriter.Write((int)shim.Type);
				}
			}
		}


		/// <summary>
		/// Writes the search pattern, then a count and the required layer names; _LoadXLayersInfo
		/// reads the same sequence.
		/// </summary>
		void _WriteXLayersInfo(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.XLayersInfo);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(_NotNull(_config.XLayers.XLayerSearchPattern));

					encryptBinaryWriter.Write(_config.XLayers.RequiredXLayers.Count);
					foreach(string xlayer in _config.XLayers.RequiredXLayers)
					{
						encryptBinaryWriter.Write(xlayer);
					}
				}
			}
		}

		void _LoadXLayersInfo(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				_config.XLayers.XLayerSearchPattern = sizeReader.ReadString();

				int cxlayers = sizeReader.ReadInt32();
				for(int i = 0; i < cxlayers; i++)
				{
					_config.XLayers.AddRequiredXLayer(sizeReader.ReadString());
				}
			}
		}

		/// <summary>
		/// All regexes are written first and all replacements after, in two passes over the same
		/// list. With two exceptions the body is: flag, count, R1, R2, P1, P2.
		/// </summary>
		void _WriteNamedObjIsolationInfo(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.NamedObjectIsolation);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(_config.NamedObjectIsolation.Enabled);
					encryptBinaryWriter.Write(_config.NamedObjectIsolation.ExceptionList.Count);
					foreach(NamedObjectIsolation.RegexException exception in _config.NamedObjectIsolation.ExceptionList)
					{
						encryptBinaryWriter.Write(exception.Regex);
					}
					foreach (NamedObjectIsolation.RegexException exception in _config.NamedObjectIsolation.ExceptionList)
					{
						encryptBinaryWriter.Write(exception.Replacement);
					}
				}
			}
		}

		void _LoadNamedObjIsolationInfo(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				_config.NamedObjectIsolation.Enabled = sizeReader.ReadBoolean();
				int cExceptions = sizeReader.ReadInt32();
				// A negative count is rejected before any list is filled.
				if(cExceptions < 0)
					throw new InvalidDataException(Resources.XLayerCorrupt);

				var regexs = new List<string>();
				for(int i = 0; i < cExceptions; ++i)
				{
					regexs.Add(sizeReader.ReadString());
				}

				// Replacements pair with regexes by index, relying on the writer having used the
				// same order for both passes.
				for(int i = 0; i < cExceptions; ++i)
				{
					var exception = new NamedObjectIsolation.RegexException(regexs[i], sizeReader.ReadString());
					_config.NamedObjectIsolation.AddException(exception);
				}
			}
		}

		void _LoadSnapshotInfo(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				SpecialFolder root = (SpecialFolder)sizeReader.ReadInt32();
				string path = sizeReader.ReadString();
				// Older records end before the enabled flag, and their snapshot directories load
				// as enabled.
				bool enabled = sizeReader.CanRead ? sizeReader.ReadBoolean() : true;

				layer.SnapshotDirectories.AddSnapshotDirectory(root, path, enabled);
			}
		}

		/// <summary>
		/// Not read back: the loader has no Splash case and skips this record by size.
		/// </summary>
		void _WriteSplash(BinaryWriter writer)
		{
			bool fHasSplash = !string.IsNullOrEmpty(_config.Splash.SplashPath);
			int argbSplashTransparency = _config.Splash.SplashTransparency.ToArgb();

			writer.Write((uint)ObjectType.Splash);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(fHasSplash);
					encryptBinaryWriter.Write(argbSplashTransparency);
					encryptBinaryWriter.Write(_config.Splash.DisplaySeconds);
				}
			}
		}

		/// <summary>
		/// Builds the licensing record. A trial license keeps its own expiration and warning days;
		/// otherwise the timebomb settings replace them. Skipped when normalizing, because the
		/// record holds a fresh random GUID and the current date.
		/// </summary>
		void _WriteLicense(BinaryWriter writer)
		{
			if(_fNormalize) return; // Ignore trial flag and dates for comparisons

			LicenseFlag flags = (LicenseFlag)0;
			string sLicenseToName = string.Empty;
			string sLicenseToSite = string.Empty;
			bool fSSL = false;
			string sLicenseIP = string.Empty;
			string sLicenseServerFile = string.Empty;
			int iLicensePort = 0;
			long lFileTimeEmbedded = 0;
			int expirationWarningDays;
			int iDaysLimit = 0;
			bool fDisallowUnreachable = true;
			bool fLicenseIsTrial = false;
			DateTime expiration = DateTime.MaxValue;

			// File time 0 stands for "no expiration" and remains when the license reports
			// DateTime.MaxValue.
			ConfigSettings.GetLicenseInfo(out sLicenseToName, out sLicenseToSite, out fLicenseIsTrial, out expiration, out expirationWarningDays);
			if(expiration != DateTime.MaxValue) lFileTimeEmbedded = expiration.ToFileTimeUtc();

			if(fLicenseIsTrial)
			{
				flags |= LicenseFlag.TrialMode;
			}
			else
			{
				// Build the timebomb, if any
				if(_config.Timebomb.ExpirationDate < TimebombConfig.NoTimebombDate)
				{
					// A timebomb date before NoTimebombDate overrides the license's expiration.
					lFileTimeEmbedded = _config.Timebomb.ExpirationDate.ToFileTimeUtc();
				}
				iDaysLimit = _config.Timebomb.DaysLimit;
				expirationWarningDays = _config.Timebomb.ExpirationWarningDays;

				// Time server used to check the expiration
				if(_config.Timebomb.WebTimeUrl != null)
				{
					// The URL is split into an HTTPS flag, host, path with query, and port;
					// _LoadLicense rebuilds it from these four pieces.
					fSSL = String.Compare(_config.Timebomb.WebTimeUrl.Scheme, Uri.UriSchemeHttps, true) == 0;
					sLicenseIP = _config.Timebomb.WebTimeUrl.Host;
					sLicenseServerFile = _config.Timebomb.WebTimeUrl.PathAndQuery;
					iLicensePort = _config.Timebomb.WebTimeUrl.Port;
					fDisallowUnreachable = _config.Timebomb.DisallowUnreachable;
				}
			}

			writer.Write((uint)ObjectType.Licensing);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)flags);
					encryptBinaryWriter.Write((int)LicenseMode.Site);
					encryptBinaryWriter.Write(sLicenseToSite);
					encryptBinaryWriter.Write(string.Empty); // Unused
					encryptBinaryWriter.Write(lFileTimeEmbedded);
					encryptBinaryWriter.Write(string.Empty); // Unused
					encryptBinaryWriter.Write(string.Empty); // Unused
					encryptBinaryWriter.Write(string.Empty); // Unused
					encryptBinaryWriter.Write(string.Empty); // Unused
					encryptBinaryWriter.Write(iDaysLimit);
					// A fresh GUID on each write, so two saves of the same configuration never
					// produce identical bytes here; the loader discards it.
					encryptBinaryWriter.Write(Guid.NewGuid().ToString("B").ToUpper());
					encryptBinaryWriter.Write(expirationWarningDays);
					encryptBinaryWriter.Write(fSSL);
					encryptBinaryWriter.Write(sLicenseIP); // host
					encryptBinaryWriter.Write(sLicenseServerFile); // path and query
					encryptBinaryWriter.Write(iLicensePort);
					encryptBinaryWriter.Write(fDisallowUnreachable);
					// Today's UTC date trimmed to midnight; the loader reads and discards it.
					encryptBinaryWriter.Write(DateTime.UtcNow.Date.ToFileTimeUtc()); //Document expires at midnight, so trim time
					encryptBinaryWriter.Write(sLicenseToName);
				}
			}
		}

		/// <summary>
		/// Reads the record in _WriteLicense's order but keeps only the timebomb fields. A stored
		/// file time of 0 is restored as NoTimebombDate.
		/// </summary>
		void _LoadLicense(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{

				sizeReader.ReadInt32();  // flags
				sizeReader.ReadInt32();  // license mode
				sizeReader.ReadString(); // license to site
				sizeReader.ReadString(); // unused
				long expirationDate = sizeReader.ReadInt64();
				if(expirationDate == 0)
				{
					_config.Timebomb.ExpirationDate = TimebombConfig.NoTimebombDate;
				}
				else
				{
					_config.Timebomb.ExpirationDate = DateTime.FromFileTimeUtc(expirationDate);
				}
				sizeReader.ReadString(); // unused
				sizeReader.ReadString(); // unused
				sizeReader.ReadString(); // unused
				sizeReader.ReadString(); // unused
				_config.Timebomb.DaysLimit = sizeReader.ReadInt32();
				sizeReader.ReadString(); // random guid
				_config.Timebomb.ExpirationWarningDays = sizeReader.ReadInt32();
				bool fSSL = sizeReader.ReadBoolean();
				string sLicenseIP = sizeReader.ReadString();
				string sLicenseServerFile = sizeReader.ReadString();
				int iLicensePort = sizeReader.ReadInt32();
				if(!string.IsNullOrEmpty(sLicenseIP))
				{
					// separate the path and query
					int queryStart = sLicenseServerFile.IndexOf('?');
					string path = sLicenseServerFile;
					string query = "";
					if(queryStart >= 0)
					{
						path = sLicenseServerFile.Substring(0, queryStart);
						query = sLicenseServerFile.Substring(queryStart);
					}

					// The scheme comes from the stored HTTPS flag, and the port is used as stored.
					UriBuilder webUri = new UriBuilder(fSSL ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, sLicenseIP, iLicensePort, path, query);
					_config.Timebomb.WebTimeUrl = webUri.Uri;
				}
				// Read whether or not a URL was present, to keep the fields that follow aligned.
				_config.Timebomb.DisallowUnreachable = sizeReader.ReadBoolean();
				sizeReader.ReadInt64(); // Date written, not needed when loading
				sizeReader.ReadString(); // license to name
			}
		}

		/// <summary>
		/// Resolves which Layer the following records belong to: a system layer by name, an
		/// existing layer by name, or a new layer added to the configuration.
		/// </summary>
		Layer _LoadLayerHeader(BinaryReader reader)
		{
			Layer layer = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sName = sizeReader.ReadString();
				int iLayerFlags = sizeReader.ReadInt32();
				if((iLayerFlags & (int)LayerFlag.SystemLayer) != 0)
				{
					// It's a system layer
					layer = _config.Layers.GetSystemLayer(sName);
				}
				else if(_config.Layers.Contains(sName))
				{
					layer = _config.Layers[sName];
				}
				else
				{
					// It's a downloadable layer
					layer = new Layer(_config);
					// Because _GetPackageConfig clears the layer list before loading, a non-system
					// layer lands here unless a layer of the same name came earlier.
					layer.Name = sName;
					_config.Layers.AddOrReplace(layer);
				}
			}
			return layer;
		}

		/// <summary>
		/// Writes one layer as a complex record: header and condition first, then a fixed sequence
		/// of collections. Setup-only mode leaves out the filesystem, registry, environment, port
		/// map, object map, shell extension, font and snapshot collections.
		/// </summary>
		void _WriteLayer(BinaryWriter writer, Layer layer, bool systemLayer)
		{
			writer.Write((uint)ObjectType.Layer);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				// We're only interested in font candidates
				List<string> listFontCandidates = new List<string>();

				// Collect font candidates
				if(!_fSetupOnly)
				{
					// Font candidates are gathered from every file node in the layer by extension
					// and written later as full paths in the Font collection.
					foreach(VirtualFileNode file in layer.Filesystem.Files())
						if(_IsFontCandidate(file.Name))
							listFontCandidates.Add(file.GetFullPath());
				} // !_fSetupOnly

				_WriteLayerHeader(msizeWriter, layer, systemLayer);
				_WriteCondition(msizeWriter, layer.Condition);

				// In setup mode, don't write out anything beneath these trees
				if(!_fSetupOnly)
				{
					// Filesystem
					msizeWriter.Write((uint)ObjectType.Directory | (uint)ObjectType.CollectionBit);
					using(SizeWriter dirSizeWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						// Roots whose names match the virtual-drive token pattern are written only
						// if they contain something, and all other roots are always written. The
						// count is taken from the filtered list, so it matches the records that
						// follow.
						List<VirtualRootDirNode> roots = layer.Filesystem.Roots.Where(root =>
							PathReplacer.VirtualDriveTokenRegEx.Match(root.Name).Success ? root.AllChildrenCount > 0 : true).ToList();
						dirSizeWriter.Write(roots.Count);
						foreach(VirtualDirNode dir in roots) _WriteFilesystemDirNode(dirSizeWriter, dir);
					}

					// Registry
					msizeWriter.Write((uint)ObjectType.RegKey | (uint)ObjectType.CollectionBit);
					using(SizeWriter keySizeWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						// Each root key is written as a complex record that recursively holds its
						// values and child keys.
						keySizeWriter.Write(layer.Registry.Roots.Count);
						foreach(VirtualKeyNode key in layer.Registry.Roots) _WriteRegistryKeyNode(keySizeWriter, key);
					}
				}

				// Write out services (on install)
				msizeWriter.Write((uint)ObjectType.Service | (uint)ObjectType.CollectionBit);
				using(SizeWriter serviceWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					serviceWriter.Write(layer.Services.Count);
					foreach(Service service in layer.Services) _WriteService(serviceWriter, service);
				}

				// Not saved in setup only
				if(!_fSetupOnly)
				{
					// Environment variables
					msizeWriter.Write((uint)ObjectType.EnvironmentVariable | (uint)ObjectType.CollectionBit);
					using(SizeWriter envVarWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						envVarWriter.Write(layer.EnvironmentVariables.Count);
						foreach(EnvironmentVariable envVar in layer.EnvironmentVariables) _WriteEnvironmentVariable(envVarWriter, envVar);
					}

					// Extended environment variables
					msizeWriter.Write((uint)ObjectType.EnvironmentVariableEx | (uint)ObjectType.CollectionBit);
					using(SizeWriter envVarExWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						envVarExWriter.Write(layer.EnvironmentVariablesEx.Count);
						foreach(EnvironmentVariableEx envVar in layer.EnvironmentVariablesEx) _WriteEnvironmentVariableEx(envVarExWriter, envVar);
					}

					// Write out port maps
					msizeWriter.Write((uint)ObjectType.PortMap | (uint)ObjectType.CollectionBit);
					using(var portMapWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						portMapWriter.Write(layer.PortMaps.Count);
						foreach(string portMap in layer.PortMaps)
							_WritePortMap(portMapWriter, portMap);
					}

					// Write out object maps
					msizeWriter.Write((uint)ObjectType.ObjectMap | (uint)ObjectType.CollectionBit);
					using(var objectMapWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						objectMapWriter.Write(layer.ObjectMaps.Count);
						foreach(string objectMap in layer.ObjectMaps)
							_WriteObjectMap(objectMapWriter, objectMap);
					}

					// Write out Context Menu items for the layer
					msizeWriter.Write((uint)ObjectType.ShellExtension | (uint)ObjectType.CollectionBit);
					using(SizeWriter shellextWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						shellextWriter.Write(layer.ShellExtensions.Count);
						foreach(ShellExtension shellext in layer.ShellExtensions)
							_WriteShellExtension(shellextWriter, shellext);
					}
				}

				// MSI shortcuts
				msizeWriter.Write((uint)ObjectType.Unspecified | (uint)ObjectType.CollectionBit);
				// Tagged Unspecified because the list holds both shortcut folders (ShortcutDir)
				// and plain shortcuts; the loader accepts mixed element tags only when the
				// collection type is Unspecified.
				using(SizeWriter shortcutWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					shortcutWriter.Write(layer.MsiShortcuts.Count);
					foreach(MsiShortcut shortcut in layer.MsiShortcuts) _WriteShortcut(shortcutWriter, shortcut);
				}

				// MSI File Types (ProgIDs)
				msizeWriter.Write((uint)ObjectType.ProgId | (uint)ObjectType.CollectionBit);
				using(SizeWriter progIdWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					progIdWriter.Write(layer.MsiProgIds.Count);
					foreach(MsiProgId progId in layer.MsiProgIds) _WriteProgId(progIdWriter, progId);
				}

				// Extensions are written at layer level as flat records; the loader sends them to
				// _LoadExtension because their context is a Layer.
				msizeWriter.Write((uint)ObjectType.Extension | (uint)ObjectType.CollectionBit);
				using(SizeWriter extWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					extWriter.Write(layer.MsiExtensions.Count);
					foreach(MsiExtension ext in layer.MsiExtensions) _WriteExtension(extWriter, ext);
				}

				if(!_fSetupOnly)
				{
					// Font candidates
					msizeWriter.Write((uint)ObjectType.Font | (uint)ObjectType.CollectionBit);
					using(SizeWriter fontWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						fontWriter.Write(listFontCandidates.Count);
						foreach(string font in listFontCandidates) _WriteFontCandidate(fontWriter, font);
					}

					// Write out any special stored directories in the layer
					msizeWriter.Write((uint)ObjectType.SnapshotDirectory | (uint)ObjectType.CollectionBit);
					using(SizeWriter snapshotDirWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						snapshotDirWriter.Write(layer.SnapshotDirectories.Count);
						foreach(SnapshotDirectory dir in layer.SnapshotDirectories) _WriteSnapshotDir(snapshotDirWriter, dir);
					}
				}

				// Default programs are written in both modes.
				msizeWriter.Write((uint)ObjectType.DefaultProgram | (uint)ObjectType.CollectionBit);
				using(SizeWriter defProgramWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					defProgramWriter.Write(layer.MsiDefaultPrograms.Count);
					foreach(var defProgram in layer.MsiDefaultPrograms) _WriteDefaultPrograms(defProgramWriter, defProgram);
				}
			}
		} // _WriteLayer

		/// <summary>
		/// Name plus flags; the SystemLayer bit tells _LoadLayerHeader to look the layer up among
		/// system layers.
		/// </summary>
		void _WriteLayerHeader(BinaryWriter writer, Layer layer, bool systemLayer)
		{
			writer.Write((uint)ObjectType.LayerHeader);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(layer.Name);
					LayerFlag flags = (LayerFlag)0;
					if(systemLayer) flags |= LayerFlag.SystemLayer;
					encryptBinaryWriter.Write((int)flags);
				}
			}
		}

		/// <summary>
		/// A null result from _InnerLoadCondition (empty type) leaves the layer's existing
		/// condition in place.
		/// </summary>
		void _LoadCondition(BinaryReader reader, Layer layer)
		{
			using(var sizeReader = _GetDecryptingReader(reader))
			{
				LayerCondition condition = _InnerLoadCondition(sizeReader);
				if(condition != null) layer.Condition = condition;
			}
		}

		/// <summary>
		/// Reads one condition as three strings: type, operator and value. A BOOL condition is
		/// followed by as many nested conditions as its value states, each read recursively in the
		/// same format. An empty type means no condition.
		/// </summary>
		LayerCondition _InnerLoadCondition(SizeReader decryptSizeReader)
		{
			// Load the condition
			string type = decryptSizeReader.ReadString();
			string op = decryptSizeReader.ReadString();
			string value = decryptSizeReader.ReadString();

			if(!string.IsNullOrEmpty(type))
			{
				type = type.ToUpperInvariant();
				// Operator names are parsed case-insensitively; an unknown name makes Enum.Parse
				// throw.
				var operation = (LayerCondition.Operator)Enum.Parse(typeof(LayerCondition.Operator), op, true);
				if(type == "OS")
				{
					// A legacy Win2k value maps to WinXP with the operator adjusted: Less and
					// LessEqual become Less, while Equal, Greater and GreaterEqual become
					// GreaterEqual. So 'LessEqual win2k' loads as 'Less WinXP'. Any other unknown
					// OS value throws.
					if(!Enum.TryParse<LayerOSCondition.OSValue>(value, true, out var osvalue))
					{
						// Compatibility mapping from legacy Win2k
						if(value.Equals("win2k", StringComparison.OrdinalIgnoreCase))
						{
							osvalue = LayerOSCondition.OSValue.WinXP;
							switch(operation)
							{
							case LayerCondition.Operator.Less: operation = LayerCondition.Operator.Less; break;
							case LayerCondition.Operator.LessEqual: operation = LayerCondition.Operator.Less; break;
							case LayerCondition.Operator.Equal: operation = LayerCondition.Operator.GreaterEqual; break;
							case LayerCondition.Operator.Greater: operation = LayerCondition.Operator.GreaterEqual; break;
							case LayerCondition.Operator.GreaterEqual: operation = LayerCondition.Operator.GreaterEqual; break;
							}
						}
						else
							throw new InvalidConfigException("Unknown OS value: " + value);
					}

					return new LayerOSCondition(operation, osvalue);
				}
				if(type == "BOOL")
				{
					var boolCondition = new LayerBoolCondition(operation);
					// The value is the child count as text, and each child is read from the same
					// decrypting reader in turn.
					int count = int.Parse(value);
					for(int i = 0; i < count; ++i)
					{
						// This is recursive
						var condition = _InnerLoadCondition(decryptSizeReader);
						if(condition != null) boolCondition.Conditions.Add(condition);
					}
					return boolCondition;
				}
				if(type == "IE")
				{
					return new LayerIECondition(operation, int.Parse(value));
				}
				// APPARCHITECTURE and MACHINE are alternative spellings, as are OSARCHITECTURE and
				// MACHINERUNTIME below. Architecture conditions are built from the value alone.
				if(type == "APPARCHITECTURE" || type == "MACHINE")
				{
					return new LayerAppArchitectureCondition((LayerAppArchitectureCondition.MachineValue)Enum.Parse(typeof(LayerAppArchitectureCondition.MachineValue), value, true));
				}
				if(type == "OSARCHITECTURE" || type == "MACHINERUNTIME")
				{
					return new LayerOSArchitectureCondition((LayerAppArchitectureCondition.MachineValue)Enum.Parse(typeof(LayerAppArchitectureCondition.MachineValue), value, true));
				}
				if(type == "KEY")
				{
					return new LayerKeyCondition(operation, value);
				}
				if(type == "FILE")
				{
					return new LayerFileCondition(operation, value);
				}

				// A non-empty type outside the known set is rejected.
				throw new InvalidConfigException();
			}
			return null;
		}

		void _WriteCondition(BinaryWriter writer, LayerCondition condition)
		{
			writer.Write((uint)ObjectType.LayerCondition);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					_InnerWriteCondition(encryptBinaryWriter, condition);
				}
			}
		}

		/// <summary>
		/// Mirror of _InnerLoadCondition. It writes type, operator and value, and for BOOL the
		/// value is the child count followed by each child, written recursively. A null condition
		/// writes three empty strings, which the loader reads back as no condition.
		/// </summary>
		void _InnerWriteCondition(BinaryWriter writer, LayerCondition condition)
		{
			// Write type-specific choice
			string type = string.Empty, op = string.Empty, value = string.Empty;
			var subConditions = new List<LayerCondition>();
			if(condition != null)
			{
				if(condition is LayerOSCondition)
				{
					var cond = (LayerOSCondition)condition;
					type = "OS";
					op = cond.Op.ToString();
					// An OS condition "Equal Win10" is stored as "GreaterEqual Win10".
					value = cond.Value;

					// Compat mappings from some legacy stuff
					if(value == LayerOSCondition.OSValue.Win10.ToString() && cond.Op == LayerCondition.Operator.Equal)
						op = LayerCondition.Operator.GreaterEqual.ToString();
				}
				else if(condition is LayerBoolCondition)
				{
					var cond = (LayerBoolCondition)condition;
					type = "BOOL";
					op = cond.Op.ToString();
					value = cond.Conditions.Count.ToString();
					subConditions = cond.Conditions;
				}
				else if(condition is LayerIECondition)
				{
					var cond = (LayerIECondition)condition;
					type = "IE";
					op = cond.Op.ToString();
					value = cond.Value;
				}
				else if(condition is LayerAppArchitectureCondition)
				{
					var cond = (LayerAppArchitectureCondition)condition;
					type = "APPARCHITECTURE";
					op = cond.Op.ToString();
					value = cond.Value;
				}
				else if(condition is LayerOSArchitectureCondition)
				{
					var cond = (LayerOSArchitectureCondition)condition;
					type = "OSARCHITECTURE";
					op = cond.Op.ToString();
					value = cond.Value;
				}
				else if(condition is LayerKeyCondition)
				{
					var cond = (LayerKeyCondition)condition;
					type = "KEY";
					op = cond.Op.ToString();
					value = cond.Value;
				}
				else if(condition is LayerFileCondition)
				{
					var cond = (LayerFileCondition)condition;
					type = "FILE";
					op = cond.Op.ToString();
					value = cond.Value;
				}
				else throw new InvalidPackageException();
			}

			// The triple is written for every condition, and a BOOL condition's children follow
			// directly after it.
			writer.Write(type);
			writer.Write(op);
			writer.Write(value);

			foreach(LayerCondition subCondition in subConditions)
			{
				// Recursion
				_InnerWriteCondition(writer, subCondition);
			}
		}

		/// <summary>
		/// Reads flags and name, resolves the key (top-level keys through the layer's registry,
		/// nested keys through the parent key), then maps the flags to an isolation. Flags with
		/// none of Isolated, Merged or Deleted are treated as corrupt.
		/// </summary>
		static VirtualKeyNode _LoadRegistryKeyHeader(BinaryReader reader, object parent)
		{
			VirtualKeyNode key = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				FileRegFlag flags = (FileRegFlag)sizeReader.ReadInt32();
				string sKeyName = sizeReader.ReadString();

				if(parent is Layer) key = (parent as Layer).Registry.GetKey(sKeyName, false);
				else key = (parent as VirtualKeyNode).GetKey(sKeyName, true);

				// Isolated|Merged (value 6) is tested first and gives WriteCopy; Deleted counts
				// only when neither of the other two bits is set.
				if((flags & FileRegFlag.Isolated) != 0 && (flags & FileRegFlag.Merged) != 0) key.Isolation = VirtualNodeIsolation.WriteCopy;
				else if((flags & FileRegFlag.Isolated) != 0) key.Isolation = VirtualNodeIsolation.Full;
				else if((flags & FileRegFlag.Merged) != 0) key.Isolation = VirtualNodeIsolation.Merge;
				else if((flags & FileRegFlag.Deleted) != 0) key.Isolation = VirtualNodeIsolation.Hide;
				else throw new InvalidDataException(Resources.XLayerCorrupt);
				key.NoSync = (flags & FileRegFlag.NoSync) != 0;
			}
			return key;
		}

		/// <summary>
		/// Key records are complex: a header, then a RegValue collection, then a RegKey collection
		/// of child keys written recursively.
		/// </summary>
		void _WriteRegistryKeyNode(BinaryWriter writer, VirtualKeyNode node)
		{
			writer.Write((uint)ObjectType.RegKey);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				_WriteRegistryKeyHeader(msizeWriter, node);
				msizeWriter.Write((uint)ObjectType.RegValue | (uint)ObjectType.CollectionBit);
				using(SizeWriter valueSizeWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					valueSizeWriter.Write(node.Items.Count);
					foreach(VirtualValueNode value in node.Items) _WriteRegistryValueNode(valueSizeWriter, value);
				}
				msizeWriter.Write((uint)ObjectType.RegKey | (uint)ObjectType.CollectionBit);
				using(SizeWriter containerWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					containerWriter.Write(node.Containers.Count);
					foreach(VirtualKeyNode key in node.Containers) _WriteRegistryKeyNode(containerWriter, key);
				}
			}
		}

		/// <summary>
		/// Maps isolation to flags in the form _LoadRegistryKeyHeader expects; an isolation with no
		/// mapping cannot be stored and throws.
		/// </summary>
		void _WriteRegistryKeyHeader(BinaryWriter writer, VirtualKeyNode node)
		{
			FileRegFlag flags = (FileRegFlag)0;
			if(node.Isolation == VirtualNodeIsolation.Merge) flags |= FileRegFlag.Merged;
			else if(node.Isolation == VirtualNodeIsolation.WriteCopy) flags |= FileRegFlag.Isolated | FileRegFlag.Merged;
			else if(node.Isolation == VirtualNodeIsolation.Full) flags |= FileRegFlag.Isolated;
			else if(node.Isolation == VirtualNodeIsolation.Hide) flags |= FileRegFlag.Deleted;
			else throw new InvalidConfigException();
			if(node.AllChildrenCount == 0)
				flags |= FileRegFlag.Empty;
			if(node.NoSync)
				flags |= FileRegFlag.NoSync;

			writer.Write((uint)ObjectType.RegKeyHeader);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)flags);
					encryptBinaryWriter.Write(node.Name);
				}
			}
		}

		/// <summary>
		/// Reads the value name and its tuple list, then a ushort type that selects which payload
		/// follows. Unknown type numbers are treated as corrupt.
		/// </summary>
		void _LoadRegValue(BinaryReader reader, VirtualKeyNode parent)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string s = sizeReader.ReadString();
				int[] tupleInfo = _ReadTupleInformation(sizeReader);
				VirtualValueNode value = parent.GetValue(s, true, tupleInfo);
				RegValueType type = (RegValueType)sizeReader.ReadUInt16();
				if(RegValueType.String == type)
				{
					value.StringValue = sizeReader.ReadString();
					value.PathInformationTuples = _ReadTupleInformation(sizeReader);
				}
				else if(RegValueType.ExpandString == type)
				{
					value.ExpandStringValue = sizeReader.ReadString();
					value.PathInformationTuples = _ReadTupleInformation(sizeReader);
				}
				else if(RegValueType.Binary == type)
				{
					// The blob length comes first; _ReadBytes rejects negative lengths.
					int count = sizeReader.ReadInt32();
					value.BlobValue = _ReadBytes(sizeReader, count);
				}
				else if(RegValueType.DWORD == type)
				{
					value.UInt32Value = sizeReader.ReadUInt32();
				}
				else if(RegValueType.QWORD == type)
				{
					value.UInt64Value = sizeReader.ReadUInt64();
				}
				else if(RegValueType.StringArray == type)
				{
					// Each array element is followed by its own tuple list, kept in a parallel
					// array.
					int count = sizeReader.ReadInt32();
					if(count < 0)
						throw new InvalidDataException(Resources.XLayerCorrupt);
					List<string> a1 = new List<string>();
					List<int[]> a2 = new List<int[]>();
					for(int ix = 0; ix < count; ++ix)
					{
						a1.Add(sizeReader.ReadString());
						a2.Add(_ReadTupleInformation(sizeReader));
					}
					value.StringArrayValue = a1.ToArray();
					value.PathInformationTuplesArray = a2.ToArray();
				}
				else if(RegValueType.Deleted == type)
				{
					value.Isolation = VirtualNodeIsolation.Hide;
				}
				else
					throw new InvalidDataException(Resources.XLayerCorrupt);
			}
		}

		/// <summary>
		/// Picks the stored type from the first field that is set, in this order: hidden, string,
		/// expandable string, DWORD, QWORD, blob, string array. A node with none of these is
		/// written as an empty string with no tuples.
		/// </summary>
		void _WriteRegistryValueNode(BinaryWriter writer, VirtualValueNode node)
		{
			writer.Write((uint)ObjectType.RegValue);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(node.Name);
					_WriteTupleInformation(encryptBinaryWriter, node.NamePathInformationTuples);

					if(node.Isolation == VirtualNodeIsolation.Hide)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.Deleted);
					}
					else if(node.StringValue != null)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.String);
						encryptBinaryWriter.Write(node.StringValue);
						_WriteTupleInformation(encryptBinaryWriter, node.PathInformationTuples);
					}
					else if(node.ExpandStringValue != null)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.ExpandString);
						encryptBinaryWriter.Write(node.ExpandStringValue);
						_WriteTupleInformation(encryptBinaryWriter, node.PathInformationTuples);
					}
					else if(node.UInt32Value.HasValue)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.DWORD);
						encryptBinaryWriter.Write(node.UInt32Value.Value);
					}
					else if(node.UInt64Value.HasValue)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.QWORD);
						encryptBinaryWriter.Write(node.UInt64Value.Value);
					}
					else if(node.BlobValue != null)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.Binary);
						encryptBinaryWriter.Write(node.BlobValue.Length);
						encryptBinaryWriter.Write(node.BlobValue);
					}
					else if(node.StringArrayValue != null)
					{
						encryptBinaryWriter.Write((ushort)RegValueType.StringArray);
						encryptBinaryWriter.Write(node.StringArrayValue.Length);
						for(int ix = 0; ix < node.StringArrayValue.Length; ++ix)
						{
							encryptBinaryWriter.Write(node.StringArrayValue[ix]);
							// PathInformationTuplesArray is indexed in step with StringArrayValue,
							// so it needs at least one entry per string.
							_WriteTupleInformation(encryptBinaryWriter, node.PathInformationTuplesArray[ix]);
						}
					}
					else // Value of REG_NONE or empty/deleted key
					{
						LogManager.Current.Trace(LogManager.TraceLevel.Debug, "The registry node ({0}) is REG_NONE... turning into zero-length string", node.GetFullPath());
						encryptBinaryWriter.Write((ushort)RegValueType.String);
						encryptBinaryWriter.Write(string.Empty);
						_WriteTupleInformation(encryptBinaryWriter, null);
					}
				}
			}
		}

		/// <summary>
		/// Reads a 16-bit count, then that many ushort entries widened to int.
		/// </summary>
		int[] _ReadTupleInformation(BinaryReader reader)
		{
			int c = reader.ReadInt16();
			int[] aTuples = new int[c];
			for(int i = 0; i < c; ++i) aTuples[i] = reader.ReadUInt16();
			return aTuples;
		}

		/// <summary>
		/// Null writes a zero count. Each entry is narrowed to ushort, so values must lie in
		/// 0–65535; 70000 would be stored as 4464.
		/// </summary>
		void _WriteTupleInformation(BinaryWriter writer, int[] aValues)
		{
			if(aValues == null)
			{
				writer.Write((ushort)0);
				return;
			}
			writer.Write((ushort)aValues.Length);
			foreach(int i in aValues) writer.Write((ushort)i);
		}

		/// <summary>
		/// Reads flags, name and two file times, resolves the directory (roots through the layer
		/// filesystem, children through the parent directory), and applies the flags. A file time
		/// of 0 leaves Created or Modified unset.
		/// </summary>
		static VirtualDirNode _LoadDirectoryHeader(BinaryReader reader, object parent)
		{
			VirtualDirNode dir = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				FileRegFlag flags = (FileRegFlag)sizeReader.ReadInt32();
				string s = sizeReader.ReadString();
				long iFileTimeCreated = sizeReader.ReadInt64();
				long iFileTimeModified = sizeReader.ReadInt64();

				if(parent is Layer) dir = (parent as Layer).Filesystem.GetDir(s, false);
				else dir = (parent as VirtualDirNode).GetDir(s, true);

				// Hidden and ReadOnly are applied first; isolation decoding then matches registry
				// keys, including the corrupt-data rule.
				dir.Hide = (flags & FileRegFlag.Hidden) != 0;
				dir.ReadOnly = (flags & FileRegFlag.ReadOnly) != 0;
				if((flags & FileRegFlag.Isolated) != 0 && (flags & FileRegFlag.Merged) != 0) dir.Isolation = VirtualNodeIsolation.WriteCopy;
				else if((flags & FileRegFlag.Isolated) != 0) dir.Isolation = VirtualNodeIsolation.Full;
				else if((flags & FileRegFlag.Merged) != 0) dir.Isolation = VirtualNodeIsolation.Merge;
				else if((flags & FileRegFlag.Deleted) != 0) dir.Isolation = VirtualNodeIsolation.Hide;
				else throw new InvalidDataException(Resources.XLayerCorrupt);
				dir.NoSync = (flags & FileRegFlag.NoSync) != 0;

				if(iFileTimeCreated != 0)
					dir.Created = DateTime.FromFileTimeUtc(iFileTimeCreated);
				if(iFileTimeModified != 0)
					dir.Modified = DateTime.FromFileTimeUtc(iFileTimeModified);
			}
			return dir;
		}

		/// <summary>
		/// A directory with a SourcePath is filled from disk one level deep before it is written.
		/// Each child directory receives its own SourcePath, so the next level is filled when the
		/// recursion writes that child.
		/// </summary>
		void _WriteFilesystemDirNode(BinaryWriter writer, VirtualDirNode node)
		{
			writer.Write((uint)ObjectType.Directory);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				// Add all children
				if(!string.IsNullOrEmpty(node.SourcePath))
				{
					foreach(string file in LongFile.GetFiles(node.SourcePath, "*", SearchOption.TopDirectoryOnly)) 
					{
						string name = LongFile.GetFileName(file);
						node.GetFile(name, true).SetSourcePath(file, null);
					}
					foreach(string dir in LongFile.GetDirectories(node.SourcePath, "*", SearchOption.TopDirectoryOnly)) 
					{
						string name = LongFile.GetFileName(dir);
						node.GetDir(name, true).SourcePath = dir;
					}
				}

				// Proceed normally
				_WriteDirectoryHeader(msizeWriter, node);
				msizeWriter.Write((uint)ObjectType.File | (uint)ObjectType.CollectionBit);
				using(SizeWriter fileSizeWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					// Files become flat File records, and subdirectories become nested Directory
					// records.
					fileSizeWriter.Write(node.Items.Count);
					foreach(VirtualFileNode file in node.Items) _WriteFilesystemFileNode(fileSizeWriter, file);
				}
				msizeWriter.Write((uint)ObjectType.Directory | (uint)ObjectType.CollectionBit);
				using(SizeWriter containerWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					containerWriter.Write(node.Containers.Count);
					foreach(VirtualDirNode dir in node.Containers) _WriteFilesystemDirNode(containerWriter, dir);
				}
			}
		}

		/// <summary>
		/// Builds the flags in the form _LoadDirectoryHeader decodes, adding Hidden, ReadOnly and
		/// NoSync beside the isolation bits.
		/// </summary>
		void _WriteDirectoryHeader(BinaryWriter writer, VirtualDirNode node)
		{
			FileRegFlag flags = (FileRegFlag)0;
			if(node.Isolation == VirtualNodeIsolation.Merge) flags |= FileRegFlag.Merged;
			else if(node.Isolation == VirtualNodeIsolation.WriteCopy) flags |= FileRegFlag.Isolated | FileRegFlag.Merged;
			else if(node.Isolation == VirtualNodeIsolation.Full) flags |= FileRegFlag.Isolated;
			else if(node.Isolation == VirtualNodeIsolation.Hide) flags |= FileRegFlag.Deleted;
			else throw new InvalidConfigException();
			if(node.AllChildrenCount == 0)
				flags |= FileRegFlag.Empty;
			if(node.Hide)
				flags |= FileRegFlag.Hidden;
			if(node.ReadOnly)
				flags |= FileRegFlag.ReadOnly;
			if(node.NoSync)
				flags |= FileRegFlag.NoSync;

			writer.Write((uint)ObjectType.DirectoryHeader);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)flags);
					encryptBinaryWriter.Write(node.Name);
					// Unset times are written as file time 0, which the loader treats as unset.
					encryptBinaryWriter.Write(node.Created.HasValue ? node.Created.Value.ToFileTimeUtc() : 0);
					encryptBinaryWriter.Write(node.Modified.HasValue ? node.Modified.Value.ToFileTimeUtc() : 0);
				}
			}
		}

		/// <summary>
		/// Reads the record written by _WriteFilesystemFileNode and points the file node at its
		/// payload blob through SetSourceSvm. The offsets refer to the payload stream that Load
		/// binds.
		/// </summary>
		void _LoadFile(BinaryReader reader, VirtualDirNode parent)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				FileRegFlag flags = (FileRegFlag)sizeReader.ReadInt32();
				bool fPrivatizeFile = ((flags & FileRegFlag.Privatize) != 0);
				long lStartOffset = sizeReader.ReadInt64();
				long lCompressedSize = sizeReader.ReadInt64();
				long lFullSize = sizeReader.ReadInt64();
				int iRandomSeed = sizeReader.ReadInt32();
				string sFileName = sizeReader.ReadString();
				// Privatized files were stored under their privatized name, which is converted
				// back before the node is looked up.
				if(fPrivatizeFile) sFileName = VirtualFileNode.UnprivatizeFileName(sFileName);
				byte[] abHash = sizeReader.ReadBytes(16);
				long lFileTimeCreated = sizeReader.ReadInt64();
				long lFileTimeModified = sizeReader.ReadInt64();

				VirtualFileNode file = parent.GetFile(sFileName, true);
				file.Hide = ((flags & FileRegFlag.Hidden) != 0);
				file.ReadOnly = ((flags & FileRegFlag.ReadOnly) != 0);
				file.SystemFile = ((flags & FileRegFlag.System) != 0);
				file.Privatize = fPrivatizeFile;
				file.Upgradeable = ((flags & FileRegFlag.Upgradeable) != 0);
				file.SetSourceSvm(lStartOffset, lCompressedSize, lFullSize, iRandomSeed, abHash, null);
				// Files use only two isolation states: Hide when Deleted is set, otherwise Full.
				if((flags & FileRegFlag.Deleted) != 0) file.Isolation = VirtualNodeIsolation.Hide;
				else file.Isolation = VirtualNodeIsolation.Full;

				if(lFileTimeCreated != 0)
				{
					file.Created = DateTime.FromFileTimeUtc(lFileTimeCreated);
				}
				if(lFileTimeModified != 0)
				{
					file.Modified = DateTime.FromFileTimeUtc(lFileTimeModified);
				}
			}
		}

		/// <summary>
		/// Progress is reported for every file node. Deleted (Hide) files get empty info with no
		/// payload, while other files go through _SerializeFile, which may reuse an earlier blob.
		/// </summary>
		void _WriteFilesystemFileNode(BinaryWriter writer, VirtualFileNode node)
		{
			// Report the file being compiled
			if(_status != null) _status.StartObject(node.Name);

			FileRegFlag flags = (FileRegFlag)0;
			if(node.Isolation == VirtualNodeIsolation.Hide) flags |= FileRegFlag.Deleted;
			if(node.Hide) flags |= FileRegFlag.Hidden;
			if(node.ReadOnly) flags |= FileRegFlag.ReadOnly;
			if(node.SystemFile) flags |= FileRegFlag.System;
			if(node.Privatize) flags |= FileRegFlag.Privatize;
			if(node.Upgradeable) flags |= FileRegFlag.Upgradeable;
			PackageFileInfo info;
			// Deleted files carry zero offsets, sizes and seed, along with _abEmptyHash.
			if(node.Isolation == VirtualNodeIsolation.Hide) info = new PackageFileInfo {abHash = _abEmptyHash};
			else _SerializeFile(node, out info);

			writer.Write((uint)ObjectType.File);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)flags);
					encryptBinaryWriter.Write(info.StartOffset);
					encryptBinaryWriter.Write(info.CompressedSize);
					encryptBinaryWriter.Write(info.FullSize);
					encryptBinaryWriter.Write(info.RandomSeed);
					encryptBinaryWriter.Write(node.Name);
					encryptBinaryWriter.Write(info.abHash);
					encryptBinaryWriter.Write(info.Created.HasValue ? info.Created.Value.ToFileTimeUtc() : 0);
					encryptBinaryWriter.Write(info.Modified.HasValue ? info.Modified.Value.ToFileTimeUtc() : 0);
				}
			}
		}

		/// <summary>
		/// Places the file's contents in the payload stream and returns where they went. Contents
		/// are keyed by hash, so a later file with the same hash reuses the first blob, including
		/// its Created and Modified times. Any failure is logged with the file path and rethrown.
		/// </summary>
		void _SerializeFile(VirtualFileNode file, out PackageFileInfo info)
		{
			try
			{
				// A normalized copy only needs the hash
				if(_fNormalize)
				{
					// Normalized output needs only the hash; offsets, sizes and seed stay zero.
					info = new PackageFileInfo {abHash = file.FileHash};
					return;
				}

				string sKey = Util.BlobToString(file.FileHash);
				if(_tblEmbeddedInfo.ContainsKey(sKey))
				{
					info = _tblEmbeddedInfo[sKey];
					return;
				}

				using(Stream stmActualFile = file.GetStream(true))
				{
					// A null stream from GetStream means the source is missing, which fails the
					// whole save.
					if(stmActualFile == null)
						throw new Exception(Messages.MissingSourceException);

					PackageFileInfo map = new PackageFileInfo {Created = null, Modified = null};
					// Times come from the source file when there is one, and explicit times on the
					// node then override them.
					if(!string.IsNullOrEmpty(file.SourcePath))
					{
						LongFile.GetFileTimes(file.SourcePath, out DateTime created, out _, out DateTime modified);
						map.Created = created;
						map.Modified = modified;
					}
					if(file.Created.HasValue) map.Created = file.Created.Value;
					if(file.Modified.HasValue) map.Modified = file.Modified.Value;

					long lFullSize = stmActualFile.Length;

					// Files of 16 MB or more start on a payload alignment boundary when not compressed
					if(!_config.VirtualMachine.CompressPayload && lFullSize >= 0x1000000)
						_stmPayloadData.Position = Util.AlignToNearest(_stmPayloadData.Position, (long)XLayerPayloadAlignment);
					// With compression off, a 20 MiB file first moves the position to a 64 KiB
					// boundary, while a 1 MiB file starts wherever the previous blob ended. The
					// offset is taken after alignment, so padding is not counted in
					// CompressedSize.
					long lStartOffset = _stmPayloadData.Position;
					int iSeed = _GetSeed();
					if(_config.VirtualMachine.CompressPayload)
					{
						// Compressed data goes through Deflater at best compression with the zlib
						// header (nowrap false), then through EncryptStream with this blob's seed.
						// The seed is stored in the file record so the reader can reverse it.
						DeflaterOutputStream stmCompress = new DeflaterOutputStream(new EncryptStream(_stmPayloadData, iSeed), new Deflater(Deflater.BEST_COMPRESSION, false));
						Util.CopyStream(stmActualFile, stmCompress);
						// Finish writes the remaining deflate output without closing the payload
						// stream, which later blobs still need.
						stmCompress.Finish();
					}
					else
					{
						Util.CopyStream(stmActualFile, _stmPayloadData);
						_stmPayloadData.Flush();
					}
					// The size is measured from payload positions, so for a compressed blob it is
					// the compressed length.
					long lDataLength = _stmPayloadData.Position - lStartOffset;

					map.StartOffset = lStartOffset;
					map.CompressedSize = lDataLength;
					map.FullSize = lFullSize;
					map.RandomSeed = iSeed;
					map.abHash = file.FileHash;
					_tblEmbeddedInfo.Add(sKey, map);
					info = map;
				}
			}
			catch(Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while serializing file '{0}': {1}", file.GetFullPath(), ex);
				throw;
			}
		}

		/// <summary>
		/// The directory and the name are stored as separate strings.
		/// </summary>
		void _WriteStartupFile(BinaryWriter writer, StartupFile file)
		{
			writer.Write((uint)ObjectType.StartupFile);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(_NotNull(file.CommandLine));
					encryptBinaryWriter.Write(_NotNull(file.Tag));
					encryptBinaryWriter.Write(file.Name);
					encryptBinaryWriter.Write(file.Dir);
					encryptBinaryWriter.Write(file.Default);
					encryptBinaryWriter.Write((int)file.Architecture);
				}
			}
		}

		/// <summary>
		/// The architecture field is optional in older records and defaults to AnyCpu.
		/// </summary>
		void _LoadStartupFile(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string cmdLine = sizeReader.ReadString();
				string tag = sizeReader.ReadString();
				string name = sizeReader.ReadString();
				string dir = sizeReader.ReadString();
				bool isDefault = sizeReader.ReadBoolean();
				TargetArchitecture arch = sizeReader.CanRead ? (TargetArchitecture)sizeReader.ReadInt32() : TargetArchitecture.AnyCpu;

				StartupFile file = new StartupFile(_config);
				file.CommandLine = cmdLine;
				file.Tag = tag;
				// Directory and name are joined with no separator added, so a stored Dir must
				// already end with any separator it needs.
				file.FullPath = (dir + name);
				file.Default = isDefault;
				file.Architecture = arch;
				_config.StartupFiles.Add(file);
			}
		}

		void _WriteDnsEntry(BinaryWriter writer, DnsEntry entry)
		{
			writer.Write((uint)ObjectType.DnsEntry);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(entry.Name);
					encryptBinaryWriter.Write(entry.Redirect);
				}
			}
		}

		/// <summary>
		/// Name and redirect, in the order _WriteDnsEntry writes them.
		/// </summary>
		void _LoadDnsEntry(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sName = sizeReader.ReadString();
				string sRedirect = sizeReader.ReadString();
				DnsEntry entry = new DnsEntry(sName, sRedirect);
				_config.Dns.Add(entry);
			}
		}

		/// <summary>
		/// Each value is stored as text, with an empty string for unset; the bool becomes "True" or
		/// "False".
		/// </summary>
		void _WriteEnvironmentStats(BinaryWriter writer, EnvironmentStats environmentStats)
		{
			writer.Write((uint)ObjectType.EnvironmentStats);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
			{
				encryptBinaryWriter.Write(_NotNull(environmentStats.OSVersion));
				encryptBinaryWriter.Write(_NotNull(environmentStats.IsOS64Bit));
				encryptBinaryWriter.Write(_NotNull(environmentStats.IEVersion));
			}
		}

		private void _LoadEnvironmentStats(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string osVersion = sizeReader.ReadString();
				string isOS64Bit = sizeReader.ReadString();
				string ieVersion = sizeReader.ReadString();

				// Empty strings leave the value untouched, while non-empty ones must parse as a
				// Version or bool or the load throws.
				if(!string.IsNullOrEmpty(osVersion))
					_config.EnvironmentStats.OSVersion = new Version(osVersion);
				if(!string.IsNullOrEmpty(isOS64Bit))
					_config.EnvironmentStats.IsOS64Bit = bool.Parse(isOS64Bit);
				if(!string.IsNullOrEmpty(ieVersion))
					_config.EnvironmentStats.IEVersion = new Version(ieVersion);
			}
		}

		/// <summary>
		/// Root as an int, then path and enabled flag, matching _LoadSnapshotInfo.
		/// </summary>
		void _WriteSnapshotDir(BinaryWriter writer, SnapshotDirectory dir)
		{
			writer.Write((uint)ObjectType.SnapshotDirectory);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					var root = dir.RootNode;
					encryptBinaryWriter.Write((int)root);
					encryptBinaryWriter.Write(dir.Path);
					encryptBinaryWriter.Write(dir.Enabled);
				}
			}
		}

		void _LoadChildProcessException(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sExceptionName = sizeReader.ReadString();
				_config.VirtualMachine.ChildProcessVirtualization.AddException(sExceptionName);
			}
		}

		void _WriteChildProcessException(BinaryWriter writer, ChildProcessException exception)
		{
			writer.Write((uint)ObjectType.ChildProcessException);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(exception.Name);
				}
			}
		}

		/// <summary>
		/// Reads the 16 raw GUID bytes written by _WriteExternalComServerException.
		/// </summary>
		void _LoadExternalComServerException(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				byte[] bytes = sizeReader.ReadBytes(16);
				_config.VirtualMachine.ChildProcessVirtualization.AddExternalComServerException(new Guid(bytes));
			}
		}
		void _WriteExternalComServerException(BinaryWriter writer, Guid exception)
		{
			writer.Write((uint)ObjectType.ExternalComServerException);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(exception.ToByteArray());
				}
			}
		}

		/// <summary>
		/// Reads the fixed service fields, then, if bytes remain, the SID type, group, failure
		/// actions, dependencies and privileges that were added later. Older records get empty
		/// collections and SID type 0.
		/// </summary>
		void _LoadService(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				ServiceFlag flags = (ServiceFlag)sizeReader.ReadInt32();
				int type = sizeReader.ReadInt32();
				int errorControl = sizeReader.ReadInt32();
				string name = sizeReader.ReadString();
				string friendlyName = sizeReader.ReadString();
				string description = sizeReader.ReadString();
				string commandLine = sizeReader.ReadString();
				string objectName = sizeReader.ReadString();
				ServiceDependencyCollection dependencyCollection = new ServiceDependencyCollection();
				ServiceFailureActionCollection failureActions = new ServiceFailureActionCollection();
				ServicePrivilegeCollection servicePrivileges = new ServicePrivilegeCollection();

				// For backwards compatibility, optional parameters
				int serviceSidType = 0;
				string group = "";
				if(sizeReader.CanRead)
				{
					// Parse ServiceSidType
					serviceSidType = sizeReader.ReadInt32();

					// Parse group
					group = sizeReader.ReadString();

					// Parse failure actions
					_LoadFailureActionCollection(sizeReader, failureActions);

					// Parse dependencies
					_LoadDependencyCollection(sizeReader, dependencyCollection);

					// Parse privileges
					_LoadPrivilegeCollection(sizeReader, servicePrivileges);
				}

				// AutoStart is checked before Disabled, matching _WriteService, which sets at most
				// one of them.
				VirtualServiceStartType start = VirtualServiceStartType.LoadOnDemand;
				if((flags & ServiceFlag.AutoStart) != 0) start = VirtualServiceStartType.AutoLoad;
				else if((flags & ServiceFlag.Disabled) != 0) start = VirtualServiceStartType.Disabled;

				Service service = new Service(name, objectName, friendlyName, description, commandLine,
					(flags & ServiceFlag.KeepAlive) != 0, start, type, errorControl, (flags & ServiceFlag.Wow64) != 0,
					serviceSidType, group, failureActions, dependencyCollection, servicePrivileges);
				layer.Services.Add(service);
			}
		}

		/// <summary>
		/// Empty names are dropped rather than added.
		/// </summary>
		void _LoadPrivilegeCollection(SizeReader sizeReader, ServicePrivilegeCollection privilegeCollection)
		{
			int count = sizeReader.ReadInt32();
			for(int i = 0; i < count; i++)
			{
				string privilegeName = sizeReader.ReadString();
				if(!string.IsNullOrEmpty(privilegeName))
				{
					ServicePrivilege privilege = new ServicePrivilege(privilegeName);
					privilegeCollection.Add(privilege);
				}
			}
		}

		void _LoadFailureActionCollection(SizeReader sizeReader, ServiceFailureActionCollection failureActions)
		{
			// The reset period text is parsed by ParseTimeSpan; the writer produces it with
			// XmlConvert, so one hour is written as "PT1H".
			failureActions.ResetPeriod = ServiceFailureActionCollection.ParseTimeSpan(sizeReader.ReadString());
			failureActions.FailureCommand = sizeReader.ReadString();
			failureActions.RebootComputerMessage = sizeReader.ReadString();

			int count = sizeReader.ReadInt32();
			for(int i = 0; i < count; i++)
			{
				// Each action is two strings read in argument order: the action type name, then
				// its delay.
				ServiceFailureAction serviceFailureAction = ServiceFailureAction.Parse(sizeReader.ReadString(), sizeReader.ReadString());
				failureActions.Add(serviceFailureAction);
			}

		}

		void _LoadDependencyCollection(SizeReader sizeReader, ServiceDependencyCollection dependencyCollection)
		{
			int count = sizeReader.ReadInt32();
			for(int i = 0; i < count; i++)
			{
				string dependencyName = sizeReader.ReadString();
				if(!string.IsNullOrEmpty(dependencyName))
				{
					ServiceDependency dependency = new ServiceDependency(dependencyName);
					dependencyCollection.Add(dependency);
				}
			}
		}

		/// <summary>
		/// The flags hold the KeepAlive and Wow64 bits, plus AutoStart or Disabled according to the
		/// start type. Other start types leave both clear and read back as LoadOnDemand.
		/// </summary>
		void _WriteService(BinaryWriter writer, Service service)
		{
			ServiceFlag flags = ServiceFlag.ManualStart;
			if(service.KeepAlive) flags |= ServiceFlag.KeepAlive;
			if(service.Wow64) flags |= ServiceFlag.Wow64;
			if(service.Start == VirtualServiceStartType.AutoLoad) flags |= ServiceFlag.AutoStart;
			else if(service.Start == VirtualServiceStartType.Disabled) flags |= ServiceFlag.Disabled;

			writer.Write((uint)ObjectType.Service);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)flags);
					encryptBinaryWriter.Write(service.Type);
					encryptBinaryWriter.Write(service.ErrorControl);
					encryptBinaryWriter.Write(service.Name);
					encryptBinaryWriter.Write(_NotNull(service.FriendlyName));
					encryptBinaryWriter.Write(_NotNull(service.Description));
					encryptBinaryWriter.Write(service.CommandLine);
					encryptBinaryWriter.Write(_NotNull(service.ObjectName));
					encryptBinaryWriter.Write(service.ServiceSidType);
					encryptBinaryWriter.Write(_NotNull(service.Group));
					_WriteFailureActionCollection(encryptBinaryWriter, service.FailureActions);
					_WriteDependencyCollection(encryptBinaryWriter, service.Dependencies);
					_WritePrivilegeCollection(encryptBinaryWriter, service.Privileges);
				}
			}
		}

		void _WritePrivilegeCollection(BinaryWriter writer, ServicePrivilegeCollection privilegeCollection)
		{
			writer.Write(privilegeCollection.Count);
			foreach(ServicePrivilege privilege in privilegeCollection)
			{
				writer.Write(privilege.Name);
			}
		}
		/// <summary>
		/// Durations are written in XmlConvert form and action types as enum names, the forms the
		/// loader parses.
		/// </summary>
		void _WriteFailureActionCollection(BinaryWriter writer, ServiceFailureActionCollection failureActionCollection)
		{
			writer.Write(System.Xml.XmlConvert.ToString(failureActionCollection.ResetPeriod));
			writer.Write(failureActionCollection.FailureCommand);
			writer.Write(failureActionCollection.RebootComputerMessage);

			writer.Write(failureActionCollection.Count);
			foreach(ServiceFailureAction failureAction in failureActionCollection)
			{
				writer.Write(failureAction.ActionType.ToString());
				writer.Write(System.Xml.XmlConvert.ToString(failureAction.Delay));
			}
		}
		void _WriteDependencyCollection(BinaryWriter writer, ServiceDependencyCollection dependencyCollection)
		{
			writer.Write(dependencyCollection.Count);
			foreach(ServiceDependency dependency in dependencyCollection)
			{
				writer.Write(dependency.Name);
			}
		}

		void _LoadEnvironmentVariable(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sName = sizeReader.ReadString();
				string sValue = sizeReader.ReadString();
				EnvironmentVariable var = new EnvironmentVariable(sName, sValue);
				layer.EnvironmentVariables.Add(var);
			}
		}

		/// <summary>
		/// Field order: name, isolation mode, value, merge mode, merge string.
		/// </summary>
		void _LoadEnvironmentVariableEx(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sName = sizeReader.ReadString();
				EnvironmentVariableExIsolationMode isolationMode = (EnvironmentVariableExIsolationMode)sizeReader.ReadInt32();
				string sValue = sizeReader.ReadString();
				EnvironmentVariableExMergeMode mergeMode = (EnvironmentVariableExMergeMode)sizeReader.ReadInt32();
				string sMergeString = sizeReader.ReadString();

				EnvironmentVariableEx var = new EnvironmentVariableEx(sName, isolationMode, sValue, mergeMode, sMergeString);
				layer.EnvironmentVariablesEx.Add(var);
			}
		}

		void _WriteEnvironmentVariable(BinaryWriter writer, EnvironmentVariable variable)
		{
			writer.Write((uint)ObjectType.EnvironmentVariable);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(variable.Name);
					encryptBinaryWriter.Write(_NotNull(variable.Value));
				}
			}
		}
		void _WriteEnvironmentVariableEx(BinaryWriter writer, EnvironmentVariableEx variable)
		{
			writer.Write((uint)ObjectType.EnvironmentVariableEx);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(variable.Name);
					encryptBinaryWriter.Write((int)variable.IsolationMode);
					encryptBinaryWriter.Write(_NotNull(variable.Value));
					encryptBinaryWriter.Write((int)variable.MergeMode);
					encryptBinaryWriter.Write(_NotNull(variable.MergeString));
				}
			}
		}

		/// <summary>
		/// One string per port map record.
		/// </summary>
		void _LoadPortMap(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string proto = sizeReader.ReadString();
				layer.PortMaps.Add(proto);
			}
		}

		void _WritePortMap(BinaryWriter writer, string item)
		{
			writer.Write((uint)ObjectType.PortMap);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(item);
				}
			}
		}

		void _LoadObjectMap(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string proto = sizeReader.ReadString();
				layer.ObjectMaps.Add(proto);
			}
		}

		void _WriteObjectMap(BinaryWriter writer, string item)
		{
			writer.Write((uint)ObjectType.ObjectMap);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(item);
				}
			}
		}

		/// <summary>
		/// Looks for a folder with the same file name in the owning collection: the layer's
		/// shortcuts at top level, otherwise the parent folder's children. An existing folder is
		/// reused, otherwise a new one is created and added, so repeated folder records merge.
		/// </summary>
		static MsiShortcut _LoadShortcutDirHeader(BinaryReader reader, object parent)
		{
			MsiShortcut dir = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sFilename = sizeReader.ReadString();

				// Reuse existing items when possible
				MsiShortcutCollection collection;
				if(parent is Layer) collection = (parent as Layer).MsiShortcuts;
				else collection = (parent as MsiShortcut).Children;

				dir = null;
				foreach(MsiShortcut item in collection) if(item.Filename == sFilename)
				{
					dir = item;
					break;
				}
				if(dir == null)
				{
					dir = new MsiShortcut(collection.Config, collection.Owner);
					dir.Filename = sFilename;
					dir.Folder = true;
					collection.Add(dir);
				}
			}
			return dir;
		}

		/// <summary>
		/// Reads a shortcut and attaches it to its parent folder. The target is looked up among the
		/// configuration's startup files by path and tag, and is left unset if none matches.
		/// </summary>
		void _LoadShortcut(BinaryReader reader, MsiShortcut parent)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sFilename = sizeReader.ReadString();
				string sTargetPath = sizeReader.ReadString();
				string sTag = sizeReader.ReadString();
				string sArgs = sizeReader.ReadString();
				short iShowCmd = sizeReader.ReadInt16();
				string sDesc = sizeReader.ReadString();

				// The icon length and bytes are always read here, so this layout matches only
				// non-normalized output.
				int iIconLength = sizeReader.ReadInt32();
				var icon = ResourceIcon.CreateFromBinary(_ReadBytes(sizeReader, iIconLength));

				MsiShortcut shortcut = new MsiShortcut(parent.Config, parent);
				shortcut.Filename = sFilename;
				shortcut.Folder = false;

				if(!string.IsNullOrEmpty(sTargetPath))
				{
					StartupFile target = _config.StartupFiles.GetStartupFileFromPath(sTargetPath, sTag);
					if(target != null) shortcut.Target = target;
				}

				shortcut.Arguments = sArgs;
				shortcut.ShowCmd = iShowCmd;
				shortcut.Description = sDesc;
				shortcut.ResourceIcon = icon;
				parent.Children.Add(shortcut);
			}
		}

		/// <summary>
		/// A folder becomes a complex record: a header, then a Shortcut collection of plain
		/// children and a ShortcutDir collection of subfolders. Each count comes from
		/// CountShortcuts or CountSubDirs and must equal the number of children its loop writes.
		/// </summary>
		void _WriteShortcut(BinaryWriter writer, MsiShortcut shortcut)
		{
			if(shortcut.Folder)
			{
				// Write this shortcut folder and any children
				writer.Write((uint)ObjectType.ShortcutDir);
				using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
				{
					_WriteShortcutDirHeader(writer, shortcut);
					msizeWriter.Write((uint)ObjectType.Shortcut | (uint)ObjectType.CollectionBit);
					using(SizeWriter fileSizeWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						fileSizeWriter.Write(shortcut.Children.CountShortcuts);
						foreach(MsiShortcut item in shortcut.Children) if(!item.Folder)
							_WriteShortcut(fileSizeWriter, item);
					}
					msizeWriter.Write((uint)ObjectType.ShortcutDir | (uint)ObjectType.CollectionBit);
					using(SizeWriter containerWriter = new SizeWriter(msizeWriter.BaseStream))
					{
						containerWriter.Write(shortcut.Children.CountSubDirs);
						foreach(MsiShortcut item in shortcut.Children) if(item.Folder)
							_WriteShortcut(containerWriter, item);
					}
				}
				return;
			}

			// A shortcut without a target stores an empty path and tag.
			string sTargetPath = string.Empty, sTag = string.Empty;
			if(shortcut.Target != null)
			{
				sTargetPath = shortcut.Target.FullPath;
				sTag = shortcut.Target.Tag;
			}

			writer.Write((uint)ObjectType.Shortcut);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(shortcut.Filename);
					encryptBinaryWriter.Write(sTargetPath);
					encryptBinaryWriter.Write(sTag);
					encryptBinaryWriter.Write(_NotNull(shortcut.Arguments));
					encryptBinaryWriter.Write(shortcut.ShowCmd);
					encryptBinaryWriter.Write(_NotNull(shortcut.Description));

					if(!_fNormalize)
					{
						byte[] icon = ResourceIcon.WriteToBinary(shortcut.ResourceIcon);
						encryptBinaryWriter.Write(icon.Length);
						encryptBinaryWriter.Write(icon);
					}
				}
			}
		}

		void _WriteShortcutDirHeader(BinaryWriter writer, MsiShortcut shortcut)
		{
			writer.Write((uint)ObjectType.ShortcutDirHeader);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(shortcut.Filename);
				}
			}
		}

		/// <summary>
		/// Creates a ProgId from the header and remembers its layer for any legacy extension
		/// records nested inside it.
		/// </summary>
		MsiProgId _LoadProgIdHeader(BinaryReader reader, Layer parent)
		{
			MsiProgId progid = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sProgId = sizeReader.ReadString();
				string sDescription = sizeReader.ReadString();
				int iIconLength = sizeReader.ReadInt32();
				var icon = ResourceIcon.CreateFromBinary(_ReadBytes(sizeReader, iIconLength));

				progid = new MsiProgId(parent.Config);
				progid.ProgIdName = sProgId;
				progid.Description = sDescription;
				progid.ResourceIcon = icon;
				parent.MsiProgIds.Add(progid);
				_dictProgIdLayers[progid] = parent;
			}
			return progid;
		}

		void _WriteProgId(BinaryWriter writer, MsiProgId progid)
		{
			// Write out header and verb list
			writer.Write((uint)ObjectType.ProgId);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				_WriteProgIdHeader(msizeWriter, progid);
				msizeWriter.Write((uint)ObjectType.Verb | (uint)ObjectType.CollectionBit);
				using(SizeWriter fileSizeWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					fileSizeWriter.Write(progid.Verbs.Count);
					foreach(MsiVerb verb in progid.Verbs) _WriteVerb(fileSizeWriter, verb);
				}
			}
		}

		void _WriteProgIdHeader(BinaryWriter writer, MsiProgId progid)
		{
			writer.Write((uint)ObjectType.ProgIdHeader);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(progid.ProgIdName);
					encryptBinaryWriter.Write(_NotNull(progid.Description));

					if(!_fNormalize)
					{
						byte[] icon = ResourceIcon.WriteToBinary(progid.ResourceIcon);
						encryptBinaryWriter.Write(icon.Length);
						encryptBinaryWriter.Write(icon);
					}
				}
			}
		}

		/// <summary>
		/// Old layout: an extension nested under a ProgId. It takes the ProgId's name, joins the
		/// layer recorded for that ProgId, and is remembered so nested legacy verbs can find the
		/// ProgId.
		/// </summary>
		MsiExtension _LoadExtensionLegacyHeader(BinaryReader reader, MsiProgId progid)
		{
			MsiExtension ext = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sExtension = sizeReader.ReadString();
				string sMimeType = sizeReader.ReadString();

				ext = new MsiExtension(progid.Config);
				ext.Name = sExtension;
				ext.MimeType = sMimeType;
				ext.ProgId = progid.ProgIdName;
				_dictProgIdLayers[progid].MsiExtensions.Add(ext);
				_dictExtensionProgIds[ext] = progid;
			}
			return ext;
		}

		void _WriteExtension(BinaryWriter writer, MsiExtension extension)
		{
			writer.Write((uint)ObjectType.Extension);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(extension.Name);
					encryptBinaryWriter.Write(extension.ProgId);
					encryptBinaryWriter.Write(_NotNull(extension.MimeType));
				}
			}
		}

		/// <summary>
		/// Legacy verb records carry an extra icon reference between target and arguments, which is
		/// read and dropped.
		/// </summary>
		void _LoadVerbLegacy(BinaryReader reader, MsiExtension extension)
		{
			// Look up progid for other data
			MsiProgId progId = _dictExtensionProgIds[extension];

			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				string sName = sizeReader.ReadString();
				string sCommand = sizeReader.ReadString();
				string sTarget = sizeReader.ReadString();
				sizeReader.ReadString(); // Icon reference, unused
				string sArgs = sizeReader.ReadString();
				bool fDefault = sizeReader.ReadBoolean();

				MsiVerb verb = new MsiVerb(progId.Config, progId);
				progId.Verbs.Add(verb);
				verb.Name = sName;
				verb.CommandName = sCommand;
				verb.Target = sTarget;
				verb.Arguments = sArgs;
				verb.Default = fDefault;
			}
		}

		void _WriteVerb(BinaryWriter writer, MsiVerb verb)
		{
			writer.Write((uint)ObjectType.Verb);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(verb.Name);
					encryptBinaryWriter.Write(_NotNull(verb.CommandName));
					encryptBinaryWriter.Write(verb.Target);
					encryptBinaryWriter.Write(_NotNull(verb.Arguments));
					encryptBinaryWriter.Write(verb.Default);
				}
			}
		}

		void _WriteFontCandidate(BinaryWriter writer, string sFontCandidate)
		{
			writer.Write((uint)ObjectType.Font);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(sFontCandidate);
				}
			}
		}

		/// <summary>
		/// Current layout: extension name, ProgId name and MIME type as three strings.
		/// </summary>
		void _LoadExtension(BinaryReader reader, Layer layer)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				MsiExtension ext = new MsiExtension(layer.Config);
				ext.Name = sizeReader.ReadString();
				ext.ProgId = sizeReader.ReadString();
				ext.MimeType = sizeReader.ReadString();
				layer.MsiExtensions.Add(ext);
			}
		}

		/// <summary>
		/// Creates a default program from the header; the icon length and bytes are always
		/// expected.
		/// </summary>
		static MsiDefaultProgram _LoadDefaultProgramHeader(BinaryReader reader, Layer layer)
		{
			MsiDefaultProgram progid = null;
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				progid = new MsiDefaultProgram(layer.Config);
				progid.Name = sizeReader.ReadString();
				progid.FriendlyName = sizeReader.ReadString();
				progid.Description = sizeReader.ReadString();
				progid.ClientType = sizeReader.ReadString();
				progid.Hidden = sizeReader.ReadBoolean();
				progid.Default = sizeReader.ReadBoolean();
				var length = sizeReader.ReadInt32();
				progid.ResourceIcon = ResourceIcon.CreateFromBinary(_ReadBytes(sizeReader, length));
				layer.MsiDefaultPrograms.Add(progid);
			}
			return progid;
		}

		void _LoadDefaultExtension(BinaryReader reader, MsiDefaultProgram defaultProgram)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				var ext = new MsiDefaultExtension(defaultProgram.Config);
				ext.Name = sizeReader.ReadString();
				ext.ProgId = sizeReader.ReadString();
				defaultProgram.Extensions.Add(ext);
			}
		}

		void _LoadDefaultProtocol(BinaryReader reader, MsiDefaultProgram defaultProgram)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				var ext = new MsiDefaultProtocol(defaultProgram.Config);
				ext.Name = sizeReader.ReadString();
				ext.ClientType = sizeReader.ReadString();
				ext.ProgId = sizeReader.ReadString();
				defaultProgram.Protocols.Add(ext);
			}
		}

		void _LoadSimpleMapi(BinaryReader reader, MsiDefaultProgram defaultProgram)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				var ext = new MsiSimpleMapi(defaultProgram.Config);
				ext.MapiDllPath = sizeReader.ReadString();
				ext.MailClientPath = sizeReader.ReadString();
				ext.ProxyPath = sizeReader.ReadString();
				defaultProgram.SimpleMapi = ext;
			}
		}

		void _LoadVerb(BinaryReader reader, MsiProgId progId)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				MsiVerb verb = new MsiVerb(progId.Config, progId);
				verb.Name = sizeReader.ReadString();
				verb.CommandName = sizeReader.ReadString();
				verb.Target = sizeReader.ReadString();
				verb.Arguments = sizeReader.ReadString();
				verb.Default = sizeReader.ReadBoolean();
				progId.Verbs.Add(verb);
			}
		}

		/// <summary>
		/// Complex record: a header, an extension collection, a protocol collection, then an
		/// optional single SimpleMapi record that the same item loop reads.
		/// </summary>
		void _WriteDefaultPrograms(BinaryWriter writer, MsiDefaultProgram defaultProgram)
		{
			// Write out header and verb list
			writer.Write((uint)ObjectType.DefaultProgram);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				_WriteDefaultProgramHeader(msizeWriter, defaultProgram);
				msizeWriter.Write((uint)ObjectType.DefaultExtension | (uint)ObjectType.CollectionBit);
				using(SizeWriter fileSizeWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					fileSizeWriter.Write(defaultProgram.Extensions.Count);
					foreach(var ext in defaultProgram.Extensions) _WriteDefaultExtension(fileSizeWriter, ext);
				}
				msizeWriter.Write((uint)ObjectType.DefaultProtocol | (uint)ObjectType.CollectionBit);
				using(SizeWriter fileSizeWriter = new SizeWriter(msizeWriter.BaseStream))
				{
					fileSizeWriter.Write(defaultProgram.Protocols.Count);
					foreach(var ext in defaultProgram.Protocols) _WriteDefaultProtocol(fileSizeWriter, ext);
				}
				if(defaultProgram.SimpleMapi != null) _WriteSimpleMapi(msizeWriter, defaultProgram.SimpleMapi);
			}
		}

		void _WriteDefaultProgramHeader(BinaryWriter writer, MsiDefaultProgram defaultProgram)
		{
			writer.Write((uint)ObjectType.DefaultProgramHeader);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(defaultProgram.Name);
					encryptBinaryWriter.Write(_NotNull(defaultProgram.FriendlyName));
					encryptBinaryWriter.Write(_NotNull(defaultProgram.Description));
					encryptBinaryWriter.Write(defaultProgram.ClientType);
					encryptBinaryWriter.Write(defaultProgram.Hidden);
					encryptBinaryWriter.Write(defaultProgram.Default);

					if(!_fNormalize)
					{
						byte[] icon = ResourceIcon.WriteToBinary(defaultProgram.ResourceIcon);
						encryptBinaryWriter.Write(icon.Length);
						encryptBinaryWriter.Write(icon);
					}
				}
			}
		}

		void _WriteSimpleMapi(BinaryWriter writer, MsiSimpleMapi simpleMapi)
		{
			writer.Write((uint)ObjectType.SimpleMapi);
			using(SizeWriter msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(BinaryWriter encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(simpleMapi.MapiDllPath);
					encryptBinaryWriter.Write(simpleMapi.MailClientPath);
					// Normalized output leaves out the proxy path.
					if(!_fNormalize) encryptBinaryWriter.Write(simpleMapi.ProxyPath);
				}
			}
		}

		void _LoadNetworkProxy(BinaryReader reader)
		{
			using(var sizeReader = _GetDecryptingReader(reader))
			{
				_config.Network.NetworkProxy.EnableTCP = sizeReader.ReadBoolean();
				_config.Network.NetworkProxy.EnableUDP = sizeReader.ReadBoolean();
				_config.Network.NetworkProxy.ServerAddress = sizeReader.ReadString();
				_config.Network.NetworkProxy.ServerPort = sizeReader.ReadUInt16();
				_config.Network.NetworkProxy.Type = (NetworkProxyType)sizeReader.ReadInt32();
				_config.Network.NetworkProxy.EnableAuthentication = sizeReader.ReadBoolean();
				_config.Network.NetworkProxy.Username = sizeReader.ReadString();
				_config.Network.NetworkProxy.Password = sizeReader.ReadString();
			}
		}

		/// <summary>
		/// One more flag is written after the password than _LoadNetworkProxy reads; those trailing
		/// bytes are left for the size reader to skip.
		/// </summary>
		void _WriteNetworkProxy(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.NetworkProxy);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
			{
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.EnableTCP);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.EnableUDP);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.ServerAddress);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.ServerPort);
				encryptBinaryWriter.Write((int)_config.Network.NetworkProxy.Type);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.EnableAuthentication);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.Username);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.Password);
				encryptBinaryWriter.Write(_config.Network.NetworkProxy.UseSpoonTicket);
			}
		}

		void _LoadClipboard(BinaryReader reader)
		{
			using(var sizeReader = _GetDecryptingReader(reader))
			{
				_config.Clipboard.IsolationMode = (ClipboardIsolationMode)sizeReader.ReadInt32();
			}
		}

		void _LoadEnvironmentVariableExGlobalSettings(BinaryReader reader)
		{
			using(var sizeReader = _GetDecryptingReader(reader))
			{
				_config.EnvironmentVariableExGlobalSettings.IsolationMode = (EnvironmentVariableExIsolationMode)sizeReader.ReadInt32();
			}
		}

		/// <summary>
		/// Device data is a record holding nested records: machine name and SID, a
		/// DeviceSystemProduct tag, the product UUID, a DeviceNetworkAdapter collection tag and a
		/// count, then one nested record per adapter. Nested records are opened on the outer
		/// reader, while the tags and the count come from the device reader.
		/// </summary>
		void _LoadDevice(BinaryReader reader)
		{
			using(var sizeReader = _GetDecryptingReader(reader))
			{
				using(var deviceReader = _GetDecryptingReader(reader)) {
					_config.Device.MachineName = deviceReader.ReadString();
					_config.Device.MachineSid = deviceReader.ReadString();
				}

				// The tag checks keep the nested layout in step; a mismatch is treated as corrupt.
				if(sizeReader.ReadUInt32() != (uint)ObjectType.DeviceSystemProduct)
					throw new InvalidDataException(Resources.XLayerCorrupt);

				using(var deviceReader = _GetDecryptingReader(reader))
				{
					_config.Device.ComputerSystemProduct.UUID = deviceReader.ReadString();
				}

				if(sizeReader.ReadUInt32() != (uint)ObjectType.CollectionBit + (uint)ObjectType.DeviceNetworkAdapter)
					throw new InvalidDataException(Resources.XLayerCorrupt);

				var count = sizeReader.ReadInt32();
				for(int i = 0; i < count; ++i)
				{
					using(var deviceReader = _GetDecryptingReader(reader))
					{
						NetworkAdapter adapter = new NetworkAdapter() { PhysicalAddress = deviceReader.ReadString() };
						_config.Device.NetworkAdapters.Add(adapter);
					}
				}
			}

		}

		/// <summary>
		/// Expects the Dependency collection tag and a count, then one nested record per dependency
		/// holding id, hash length, hash bytes and a baked-in flag.
		/// </summary>
		void _LoadDependencies(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				if(sizeReader.ReadUInt32() != (uint)ObjectType.CollectionBit + (uint)ObjectType.Dependency)
					throw new InvalidDataException(Resources.XLayerCorrupt);

				var count = sizeReader.ReadInt32();
				for(int i = 0; i < count; ++i)
				{
					using(SizeReader itemReader = _GetDecryptingReader(reader))
					{
						_LoadDependency(itemReader);
					}
				}
			}
		}

		void _LoadDependency(SizeReader itemReader)
		{
			string id = itemReader.ReadString();
			int length = itemReader.ReadInt32();
			byte[] hashString = _ReadBytes(itemReader, length);
			bool bakedIn = itemReader.ReadBoolean();

			this._config.Dependencies.Add(Dependency.Create(id, hashString, bakedIn));
		}

		/// <summary>
		/// Same layout as the dependencies, with each nested record holding a requirement's name
		/// and value.
		/// </summary>
		void _LoadRequirements(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				if(sizeReader.ReadUInt32() != (uint)ObjectType.CollectionBit + (uint)ObjectType.Requirement)
					throw new InvalidDataException(Resources.XLayerCorrupt);

				var count = sizeReader.ReadInt32();
				for(int i = 0; i < count; ++i)
				{
					using(var requirementReader = _GetDecryptingReader(reader))
					{
						var name = requirementReader.ReadString();
						var value = requirementReader.ReadString();

						var requirement = new Requirements.Requirement(name, value);

						this._config.Requirements.AddRequirement(requirement);
					}
				}
			}
		}

		/// <summary>
		/// Reads one shim. Active Directory and script shims become settings on the configuration
		/// rather than shim entries, and only their x64 entries are used. Any other shim goes to
		/// the startup or shutdown list according to _startupShimLoadComplete.
		/// </summary>
		void _LoadShim(BinaryReader reader)
		{
			using(SizeReader sizeReader = _GetDecryptingReader(reader))
			{
				sizeReader.ReadBoolean(); // Previously startup flag, now unused
				string parameter = sizeReader.ReadString();
				string filename = sizeReader.ReadString();
				Shim.Architecure arch = (Shim.Architecure)sizeReader.ReadInt32();
				Shim.ShimType type = (Shim.ShimType)sizeReader.ReadInt32();

				// Active Directory and script settings are stored as x64 shims
				if(type == Shim.ShimType.ActiveDirectory)
				{
					if(arch == Shim.Architecure.x64)
						_config.ActiveDirectory.FromShimParameter(parameter);
				}
				else if(type == Shim.ShimType.Script)
				{
					if(arch == Shim.Architecure.x64)
					{
						Scripts.FromShimParameter(parameter, out string path, out bool runAsAdmin, out bool exitOnNonZero);
						_config.Scripts.RunAsAdmin = runAsAdmin;
						_config.Scripts.ExitOnNonZeroReturnValue = exitOnNonZero;
						// The collection a script entry came from decides which path is set: the
						// first collection gives the startup script.
						if(!_startupShimLoadComplete) _config.Scripts.StartupScriptPath = path; else _config.Scripts.ShutdownScriptPath = path;
					}
				}
				else
				{
					// The stored file name is joined to a fixed prefix, because _WriteShim kept
					// only the file name.
					string path = Path.Combine(@"@APPDIR@\__Garrario", filename);
					if(!_startupShimLoadComplete) _config.StartupShims.Add(path, parameter, arch, type);
					else _config.ShutdownShims.Add(path, parameter, arch, type);
				}
			}
		}

		void _WriteClipboard(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.Clipboard);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)_config.Clipboard.IsolationMode);
				}
			}
		}
		void _WriteEnvironmentVariableExGlobalSettings(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.EnvironmentVariableExGlobalSettings);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((int)_config.EnvironmentVariableExGlobalSettings.IsolationMode);
				}
			}
		}

		/// <summary>
		/// Counterpart of _LoadDevice. Nested records go straight to the base stream, while the
		/// tags and the adapter count go through the device record's own writer.
		/// </summary>
		void _WriteDevice(BinaryWriter writer)
		{
			writer.Write((uint)ObjectType.Device);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					using(var deviceWriter = new SizeWriter(writer.BaseStream))
					{
						using(var encryptBinaryWriter2 = _GetEncryptionWriter(deviceWriter))
						{
							encryptBinaryWriter2.Write(_config.Device.MachineName);
							encryptBinaryWriter2.Write(_config.Device.MachineSid);
						}
					}

					encryptBinaryWriter.Write((uint)ObjectType.DeviceSystemProduct);
					using(var deviceWriter = new SizeWriter(writer.BaseStream))
					{
						using(var encryptBinaryWriter2 = _GetEncryptionWriter(deviceWriter))
						{
							encryptBinaryWriter2.Write(_config.Device.ComputerSystemProduct.UUID);
						}
					}

					encryptBinaryWriter.Write((uint)ObjectType.CollectionBit + (uint)ObjectType.DeviceNetworkAdapter);
					encryptBinaryWriter.Write(_config.Device.NetworkAdapters.Count);
					foreach(var adapter in _config.Device.NetworkAdapters)
					{
						using(var deviceWriter = new SizeWriter(writer.BaseStream))
						{
							using(var encryptBinaryWriter2 = _GetEncryptionWriter(deviceWriter))
							{
								encryptBinaryWriter2.Write(adapter.PhysicalAddress);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Counterpart of _LoadDependencies: the collection tag and count go through the record's
		/// writer, and each dependency is written as its own nested record on the base stream.
		/// </summary>
		void _WriteDependencies(BinaryWriter writer)
		{
			var objType = ObjectType.Dependencies;
			writer.Write((uint)objType);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((uint)ObjectType.CollectionBit + (uint)ObjectType.Dependency);
					encryptBinaryWriter.Write(_config.Dependencies.Count);
					foreach(var dependency in _config.Dependencies)
					{
						_WriteDependency(writer, dependency);
					}
				}
			}
		}

		void _WriteDependency(BinaryWriter writer, Dependency dependency)
		{
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(dependency.Identifier);
					encryptBinaryWriter.Write(dependency.Hash.Length);
					encryptBinaryWriter.Write(dependency.Hash);
					encryptBinaryWriter.Write(dependency.BakedIn);
				}
			}
		}

		/// <summary>
		/// Same pattern as the dependencies. requirement.Type is stored in the slot the loader
		/// reads as the name.
		/// </summary>
		void _WriteRequirements(BinaryWriter writer)
		{
			var objType = ObjectType.Requirements;
			writer.Write((uint)objType);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write((uint)ObjectType.CollectionBit + (uint)ObjectType.Requirement);
					encryptBinaryWriter.Write(this._config.Requirements.RequirementList.Count);
					foreach(var requirement in this._config.Requirements.RequirementList)
					{
						using(var itemSizeWriter = new SizeWriter(writer.BaseStream))
						{
							using(var itemEncryptBinaryWriter = _GetEncryptionWriter(itemSizeWriter))
							{
								itemEncryptBinaryWriter.Write(requirement.Type);
								itemEncryptBinaryWriter.Write(requirement.Value);
							}
						}
					}
				}
			}


		}

		void _WriteDefaultExtension(BinaryWriter writer, MsiDefaultExtension extension)
		{
			writer.Write((uint)ObjectType.DefaultExtension);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(extension.Name);
					encryptBinaryWriter.Write(extension.ProgId);
				}
			}
		}

		void _WriteDefaultProtocol(BinaryWriter writer, MsiDefaultProtocol protocol)
		{
			writer.Write((uint)ObjectType.DefaultProtocol);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					encryptBinaryWriter.Write(protocol.Name);
					encryptBinaryWriter.Write(protocol.ClientType);
					encryptBinaryWriter.Write(protocol.ProgId);
				}
			}
		}


		/// <summary>
		/// Two kinds share one record. It becomes a context-menu handler when IID and DLL path are
		/// both set, otherwise a menu item when description and command are set; with neither it is
		/// rejected.
		/// </summary>
		void _LoadShellExtension(BinaryReader reader, Layer layer)
		{
			using(var sizeReader = _GetDecryptingReader(reader))
			{
				string sIID = sizeReader.ReadString();
				string sDllPath = sizeReader.ReadString();
				string sAdditionalFiles = sizeReader.ReadString();
				string sDescription = sizeReader.ReadString();
				string sCommand = sizeReader.ReadString();
				string sIconPath = sizeReader.ReadString();


				ShellExtension shellextItem = null;
				if(!string.IsNullOrEmpty(sIID) && !string.IsNullOrEmpty(sDllPath))
				{
					// Additional files come back split at ';', so an empty list, written as "",
					// returns as one empty entry.
					shellextItem = ShellExtension.CreateContextMenuHandler(_config, sIID, sDllPath, sAdditionalFiles.Split(';'));
				}
				else if(!string.IsNullOrEmpty(sDescription) && !string.IsNullOrEmpty(sCommand))
				{
					shellextItem = ShellExtension.CreateContextMenuItem(_config, sDescription, sCommand, sIconPath);
				}
				else
					throw new InvalidDataException("Invalid shell extension");

				layer.ShellExtensions.Add(shellextItem);
			}
		}

		void _WriteShellExtension(BinaryWriter writer, ShellExtension extension)
		{
			writer.Write((uint)ObjectType.ShellExtension);
			using(var msizeWriter = new SizeWriter(writer.BaseStream))
			{
				using(var encryptBinaryWriter = _GetEncryptionWriter(msizeWriter))
				{
					// Null fields become empty strings, which is how the loader tells the two
					// kinds apart.
					encryptBinaryWriter.Write(extension.IID ?? string.Empty);
					encryptBinaryWriter.Write(extension.DllPath ?? string.Empty);
					string strAdditionalFiles = String.Join(";", extension.AdditionalFiles.ToArray());
					encryptBinaryWriter.Write(strAdditionalFiles);
					encryptBinaryWriter.Write(extension.Description ?? string.Empty);
					encryptBinaryWriter.Write(extension.Command ?? string.Empty);
					encryptBinaryWriter.Write(extension.IconPath ?? string.Empty);
				}
			}
		}



		/// <summary>
		/// Null and empty both give an empty string, since BinaryWriter.Write(string) throws on
		/// null.
		/// </summary>
		static string _NotNull(string s)
		{
			if(string.IsNullOrEmpty(s)) return string.Empty;
			return s;
		}

		// Reads up to count bytes in chunks, so the buffer grows only with the data actually present
		static byte[] _ReadBytes(BinaryReader reader, int count)
		{
			// 150,000 bytes are read as 65,536, 65,536 and 18,928. If the stream ends early, the
			// shorter array is returned.
			if(count < 0) throw new InvalidDataException(Resources.XLayerCorrupt);
			using(MemoryStream stm = new MemoryStream())
			{
				while(count > 0)
				{
					byte[] ab = reader.ReadBytes(Math.Min(count, 0x10000));
					if(ab.Length == 0) break;
					stm.Write(ab, 0, ab.Length);
					count -= ab.Length;
				}
				return stm.ToArray();
			}
		}

		/// <summary>
		/// A null version becomes an empty string, which _LoadEnvironmentStats treats as unset.
		/// </summary>
		static string _NotNull(Version v)
		{
			if(null == v) return string.Empty;
			return v.ToString();
		}

		/// <summary>
		/// An unset value becomes an empty string; otherwise "True" or "False", which bool.Parse
		/// reads back.
		/// </summary>
		static string _NotNull(bool? f)
		{
			if(!f.HasValue) return string.Empty;
			return f.ToString();
		}

		/// <summary>
		/// Each encoded record starts with a 32-bit length and the seed written by
		/// _GetEncryptionWriter. The returned reader decodes the body with that seed and is told
		/// about the 8 header bytes already consumed.
		/// </summary>
		static SizeReader _GetDecryptingReader(BinaryReader reader)
		{
			long lPositionWithinSegment = reader.BaseStream.Position;
			int cbLength = reader.ReadInt32();
			int iSeed = reader.ReadInt32();
			long lStreamPosition = reader.BaseStream.Position;
			return new SizeReader(new BinaryReader(new EncryptStream(reader.BaseStream, iSeed), Encoding.Unicode), cbLength, (int)(lStreamPosition - lPositionWithinSegment));
		}

		/// <summary>
		/// Writes the seed before the body so that _GetDecryptingReader can recover it. When
		/// normalizing, the seed is still written but the body goes out lowercased and unencoded.
		/// </summary>
		BinaryWriter _GetEncryptionWriter(BinaryWriter writer)
		{
			int iSeed = _GetSeed();
			writer.Write(iSeed);
			if(_fNormalize)
			{
				// Wrap the stream so it doesn't close out the stack.  Case insensitive.
				return new NormalizeWriter(new StreamNoCloseWrapper(writer.BaseStream), Encoding.Unicode);
			}
			// Wrap the stream so it doesn't close out the stack.  Case sensitive.
			return new BinaryWriter(new EncryptStream(writer.BaseStream, iSeed), Encoding.Unicode);
		}

		/// <summary>
		/// Writes a setup image: the setup signature with setup-only content.
		/// </summary>
		public static void SaveSetupConfig(Stream stmFile, Configuration config)
		{
			var configPersist = new ConfigStreamerBinary(config);
			configPersist.SetupOnly = true; // Minimum info to make a normal session happy
			configPersist.Signature = s_abSetupSignature;

			configPersist.Save(stmFile);
		}

		/// <summary>
		/// Loads a setup image with all optional content skipped; returns null and logs on failure.
		/// </summary>
		public static Configuration GetSetupConfigNoThrow(Stream stmFile, bool fCopyStream)
		{
			var configPersist = _GetPackageConfigNoThrow(stmFile, true, true, fCopyStream, s_abSetupSignature);
			return configPersist;
		}

		/// <summary>
		/// Opens the file and copies the payload to a temporary file so the file can close. Returns
		/// null after logging on any failure.
		/// </summary>
		public static Configuration GetPackageConfigNoThrow(string svmPath, bool fSkipFilesAndReg)
		{
			Configuration config = null;
			try
			{
				using(Stream stm = new FileStream(svmPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					config = _GetPackageConfig(stm, fSkipFilesAndReg, fSkipFilesAndReg, true, s_abSignature);
					config.Filename = svmPath;
				}
			}
			catch(Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while loading config: {0}", ex);
			}
			return config;
		}

		/// <summary>
		/// Copies the payload, and registry skipping follows fSkipFilesAndReg.
		/// </summary>
		public static Configuration GetPackageConfig(string svmPath, bool fSkipFilesAndReg)
		{
			return GetPackageConfig(svmPath, fSkipFilesAndReg, true);
		}

		/// <summary>
		/// The file stream is disposed when it was copied or when nothing holds on to it. Otherwise
		/// it stays open as config.BackingStream and is owned by the configuration.
		/// </summary>
		public static Configuration GetPackageConfig(string svmPath, bool fSkipFilesAndReg, bool fSkipRegistry, bool fCopyStream)
		{
			Stream stream = new FileStream(svmPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			Configuration config = null;
			try
			{
				config = _GetPackageConfig(stream, fSkipFilesAndReg, fSkipRegistry, fCopyStream, s_abSignature);
				config.Filename = svmPath;
				return config;
			}
			finally
			{
				if(fCopyStream || config == null || config.BackingStream == null) stream.Dispose();
			}
		}

		public static Configuration GetPackageConfig(string svmPath, bool fSkipFilesAndReg, bool fCopyStream)
		{
			return GetPackageConfig(svmPath, fSkipFilesAndReg, fSkipFilesAndReg, fCopyStream);
		}

		/// <summary>
		/// Same as GetPackageConfig on a stream, but logs failures and returns null instead of
		/// throwing.
		/// </summary>
		public static Configuration GetPackageConfigNoThrow(Stream stmFile, bool fSkipFilesAndReg, bool fCopyStream)
		{
			var config = _GetPackageConfigNoThrow(stmFile, fSkipFilesAndReg, fSkipFilesAndReg, fCopyStream, s_abSignature);
			return config;
		}

		public static Configuration GetPackageConfig(Stream stmFile, bool fSkipFilesAndReg, bool fCopyStream)
		{
			var config = _GetPackageConfig(stmFile, fSkipFilesAndReg, fSkipFilesAndReg, fCopyStream, s_abSignature);
			return config;
		}

		static Configuration _GetPackageConfigNoThrow(Stream stmFile, bool fSkipFilesAndReg, bool fSkipRegistry, bool fCopyStream, byte[] abSignature)
		{
			try
			{
				return _GetPackageConfig(stmFile, fSkipFilesAndReg, fSkipRegistry, fCopyStream, abSignature);
			}
			catch(Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while loading config: {0}", ex);
				return null;
			}
		}

		/// <summary>
		/// Shared loader: seeks past any executable prefix, loads into a fresh configuration whose
		/// layers are cleared first, then makes sure a layer named Default exists.
		/// </summary>
		static Configuration _GetPackageConfig(Stream stmFile, bool fSkipFilesAndReg, bool fSkipRegistry, bool fCopyStream, byte[] abSignature)
		{
			OffsetToXLayerPortionOfFile(stmFile);
			Configuration config = new Configuration();

			config.Layers.Clear(); // Start without layers; the loaded layers are added while reading
			var configPersist = new ConfigStreamerBinary(config);
			configPersist.SetupOnly = fSkipFilesAndReg;
			configPersist.SkipRegistry = fSkipRegistry;
			configPersist.CopyStream = fCopyStream;
			configPersist.Signature = abSignature;
			configPersist.Load(stmFile);

			// Add Default layer if it doesn't exist
			configPersist._config.Layers.CreateIf("Default", true);

			return configPersist._config;
		}

		/// <summary>
		/// For a PE file, moves the stream past the VM DLL header and the compressed VM and returns
		/// the position where the records begin; any other stream gets 0.
		/// </summary>
		public static long OffsetToXLayerPortionOfFile(Stream stream)
		{
			long lXLayerOffset = 0;
			if(PE.IsPE(stream))
			{
				VmDll.SeekToVmDllHeader(stream);
				VmDll.SkipCompressedVm(stream);

				lXLayerOffset = stream.Position;
			}
			return lXLayerOffset;
		}

		private static long _OffsetToXLayerPortionOfFile(string sVirtualAppPath)
		{
			using(Stream stream = new FileStream(sVirtualAppPath, FileMode.Open, FileAccess.Read))
			{
				return OffsetToXLayerPortionOfFile(stream);
			}
		}

		internal static long XLayerAlignment = 65536; // 64k alignment of segments
		/// <summary>
		/// Boundary used by Save and Load for the payload start and by _SerializeFile for large
		/// uncompressed blobs.
		/// </summary>
		internal static long XLayerPayloadAlignment = 65536;
	}
}
