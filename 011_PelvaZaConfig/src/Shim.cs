/*
 * Models native DLL shims kept in a configuration and saves them to and loads them from XML. A
 * Shims collection owns an ordered list of Shim entries and one changed flag; each Shim setter
 * that really alters a value reports through Shim.MarkChanged to that shared flag, which callers
 * read through Changed and clear with ResetChanged. Shims.Load walks child elements and hands each
 * Shim element to Shim.Load, which normalizes its attributes and adds an entry through Shims.Add.
 * MoveSourceToConfigIf registers an outside DLL as a hidden file node in the Braretro system
 * layer's storage folder and adopts that node's path. After that the path starts with
 * RootStoragePath and is saved verbatim instead of relative to the configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace PelvaZa.Config {
	using System.Collections.Generic;
	using Braretro.Common.Utility;
	using PelvaZa.Config.Extensions;
	using PelvaZa.Core.Images.PE;

	//...................................
	// a shim, wrapping events with custom code in native dll support

	public class Shim {
		//----------------------------
		// bits

		public const string ElementName = "Shim";
		private const string c_sPathAttribute   = "path";
		private const string c_sParamAttribute  = "param";
		private const string c_sArchAttribute   = "arch";
		private const string c_sTypeAttribute   = "type";
		private const string c_sDllExt          = ".dll";

		//----------------------------
		// implementation

		private readonly Shims _shims;
		/// <summary>
		/// Holds either an absolute path outside the configuration or, once moved in, a path that
		/// starts with RootStoragePath.
		/// </summary>
		private string _sourcePath;
		private string _param;
		private OSArchitecture? _arch;
		private ShimType _type;

		public string SourcePath {
			get { return _sourcePath; }
			set {
				if (string.IsNullOrEmpty(value)) {
					throw new ArgumentException("Must specify a shim dll source path.", "SourcePath");
				}

				// Only this setter enforces a rooted path; the constructor, Load and the
				// SourceNode setter store paths without this check.
				if (!Path.IsPathRooted(value)) {
					throw new ArgumentException("Must specify absolute path.", "SourcePath");
				}

				// Assigning the same path again leaves the collection's Changed flag untouched.
				if (value != _sourcePath) {
					_sourcePath = value;
					MarkChanged();
				}
			}
		}

		//----------------------------
		// source file node in the config

		public VirtualFileNode SourceNode {
			// Paths outside the storage root have no node here; config-sourced paths are looked up
			// in the Braretro system layer first, then in the default layer.
			get {
				if (!IsConfigSourced) {
					return null;
				}

				// The Braretro system layer is searched first, then the default layer.
				var file = _shims.Config.Layers.GetSystemLayer(Layers.SystemLayer.Braretro).Filesystem.GetFile(SourcePath, false);
				// fallback to the default layer
				if (file == null) {
					file = _shims.Config.Layers.DefaultLayer.Filesystem.GetFile(SourcePath, false);
				}

				return file;
			}
			set {
				// A new path marks the configuration changed; the check then rejects a node that
				// the lookup does not resolve back to.
				string sourcePath = value.GetFullPath();
				if (sourcePath != _sourcePath) {
					_sourcePath = sourcePath;
					MarkChanged();
				}
				// verify
				if (SourceNode != value) {
					throw new InvalidOperationException("Invalid source node");
				}
			}
		}

		public string Parameter {
			get { return _param; }
			set {
				// Null is rejected but an empty string is allowed, which is also what Load
				// substitutes for a missing param attribute.
				if (value == null) {
					throw new ArgumentNullException("Parameter");
				}

				if (value != _param) {
					_param = value;
					MarkChanged();
				}
			}
		}

		public OSArchitecture? Architecture {
			get { return _arch; }
			set {
				if (value != _arch) {
					_arch = value;
					MarkChanged();
				}
			}
		}

		/// <summary>
		/// Fixed at construction; it can only be chosen through Shims.Add.
		/// </summary>
		public ShimType Type {
			get { return _type; }
		}

		// in config?
		public bool IsConfigSourced {
			get { return _IsConfigSourced(SourcePath); }
		}

		private static bool _IsConfigSourced(string path) {
			// This is a case-insensitive prefix test with no separator check, so any path
			// beginning with the root text counts as config-sourced.
			return path.StartsWith(Shims.RootStoragePath, StringComparison.OrdinalIgnoreCase);
		}

		//----------------------------
		// ctors

		internal Shim(Shims shims, string sourcePath, string param, OSArchitecture? arch, ShimType type) {
			// Null or empty paths and a null param are rejected, but rootedness is not checked
			// here.
			if (shims == null) {
				throw new ArgumentNullException("shims");
			}

			if (string.IsNullOrEmpty(sourcePath)) {
				throw new ArgumentException("Must specify a shim dll source path.", "sShimDllSourcePath");
			}

			if (param == null) {
				throw new ArgumentNullException("sShimParam");
			}

			_shims = shims;
			_sourcePath = sourcePath;
			_param = param;
			_arch = arch;
			_type = type;
		}

		/// <summary>
		/// A config-sourced shim is only checked for an existing node. Otherwise the method builds
		/// a unique name, gets a hidden node in the storage folder, points it at the original disk
		/// path and adopts the node's full path.
		/// </summary>
		public void MoveSourceToConfigIf() {
			// see if it needs to be moved in
			if (IsConfigSourced) {
				if (SourceNode == null) {
					throw new FileNotFoundException("Unable to find source for shim " + SourcePath);
				}
				return;
			}

			VirtualDirNode storageDir = _shims.GetShimStorageFolder();

			// not yet moved
			// gather a unique name

			// architecture suffix for the file name
			string arch_suffix = _arch switch {
				OSArchitecture.x64 => "_x64",
				OSArchitecture.x86 => "_x86",
				OSArchitecture.Arm64 => "_arm64",
				null => string.Empty,
				_ => throw new ArgumentException($"Unknown architecture: {_arch}"),
			};

			var fileName = Path.GetFileNameWithoutExtension(SourcePath);

			// next append a unique component (first bytes of the file content's hash)
			var contentHash = string.Concat(Util.FileHash(SourcePath).Take(16).Select(b => b.ToString("x2")));

			var destFile = fileName + arch_suffix + "_" + contentHash + Path.GetExtension(SourcePath);

			VirtualFileNode sourceNode = storageDir.GetFile(destFile, true);
			sourceNode.Hide = true;

			sourceNode.SetSourcePath(SourcePath);

			// adopt
			_sourcePath = sourceNode.GetFullPath();
		}

		public void MarkChanged() {
			_shims.MarkChanged();
		}

		//----------------------------
		// save support

		internal void Save(Configuration config, XmlTextWriter writer) {
			writer.WriteStartElement(ElementName);

			// Config-sourced paths are written verbatim. Other paths are made relative through
			// GetRelativePath, and Load reverses this with GetAbsolutePathIf.
			string path = _sourcePath;
			if (!IsConfigSourced) {
				path = config.GetRelativePath(path);
			}
			writer.WriteAttributeString(c_sPathAttribute, path);
			writer.WriteAttributeString(c_sParamAttribute, _param);
			// A missing arch attribute is what Load reads back as a null architecture.
			if (_arch.HasValue) {
				writer.WriteAttributeString(c_sArchAttribute, _arch.Value.ToString());
			}
			// User is the default and is omitted, so Load must treat an absent type as User.
			if (_type != ShimType.User) {
				writer.WriteAttributeString(c_sTypeAttribute, _type.ToString());
			}

			writer.WriteEndElement();
		}

		internal static void Load(Configuration config, Shims shims, XmlTextReader reader) {
			string path = reader.GetAttribute(c_sPathAttribute);
			if (string.IsNullOrEmpty(path)) {
				throw new InvalidConfigException();
			}

			// The same prefix test as IsConfigSourced decides whether the path was stored verbatim
			// or relative.
			if (!_IsConfigSourced(path)) {
				path = config.GetAbsolutePathIf(path);
			}

			string param = reader.GetAttribute(c_sParamAttribute);
			if (string.IsNullOrEmpty(param)) {
				param = string.Empty;
			}

			OSArchitecture? arch = null;
			var sArch = reader.GetAttribute(c_sArchAttribute);
			// Parsing ignores case; an unrecognized arch string loads as a null architecture
			// rather than failing.
			if (!string.IsNullOrEmpty(sArch) && Enum.TryParse(sArch, true, out OSArchitecture archv)) {
				arch = archv;
			}

			// An absent type (User is not written) or an unparsable one loads as User.
			ShimType type = ShimType.User;
			var sType = reader.GetAttribute(c_sTypeAttribute);
			if (!string.IsNullOrEmpty(sType) && Enum.TryParse(sType, true, out ShimType typev)) {
				type = typev;
			}

			// Going through Add marks the collection changed, so Changed is true after any load
			// that added a shim until ResetChanged is called.
			shims.Add(path, param, arch, type);
		}

		/// <summary>
		/// Reads the DLL's PE machine type and maps it to an architecture. Any failure, including
		/// an unsupported machine type, ends in the catch, so the result is null for unreadable,
		/// non-PE or unsupported files.
		/// </summary>
		public static OSArchitecture? GetArchitectureOfShim(String path) {
			try {
				using (var inputStream = File.OpenRead(path)) {
					var pe = new PelvaZa.Core.Images.PE.PE(inputStream, false, path, true, true, true, null, null);
					switch (pe.MachineType) {
					case PE.MachineTypeValue.x64:
						return OSArchitecture.x64;
					case PE.MachineTypeValue.x86:
						return OSArchitecture.x86;
					case PE.MachineTypeValue.ARM64:
						return OSArchitecture.Arm64;
					default:
						// This exception is caught by the catch below and turned into a null
						// result.
						throw new ArgumentException(String.Format("Unsupported PE machine type: 0x{0:X4}", (ushort)pe.MachineType));
					}
				}
			} catch {
				// Can't parse file as native OS DLL
				return null;
			}
		}

		public enum ShimType {
			User,
			ActiveDirectory,
			Script,
		}
	} // Shim

	//...................................

	public abstract class Shims : IEnumerable<Shim>, IConfigHandler {
		//--------------------------------------------------------------------------
		// Constants

		internal const string RootStoragePath = "@APPDIR@\\__Xenocode";

		//................................
		// SortComparer

		// used by Sort()
		private class SortComparer : IComparer<Shim> {
			public int Compare(Shim x, Shim y) {
				// Orders shims by SourcePath, ignoring case, so Sort produces a stable, path-based
				// order.
				return StringComparer.OrdinalIgnoreCase.Compare(x.SourcePath, y.SourcePath);
			}
		} //SortComparer

		//--------------------------------------------------------------------------
		// Member Variables

		private readonly Configuration _config;
		/// <summary>
		/// Keeps insertion order until Sort is called; the indexer and enumerator expose this list
		/// directly.
		/// </summary>
		private readonly List<Shim> _shims = new List<Shim>();
		private bool _fChanged;

		//--------------------------------------------------------------------------
		// Constructor

		protected Shims(Configuration config) {
			_config = config;
		}

		//--------------------------------------------------------------------------
		// Public Properties

		public abstract string Name { get; }

		public Configuration Config {
			get { return _config; }
		}

		public Shim this[int index] {
			get { return _shims[index]; }
		}

		//--------------------------------------------------------------------------
		public int Count {
			get { return _shims.Count; }
		}

		public void MarkChanged() {
			_fChanged = true;
		}

		public Shim Add(string sDllSourcePath, string sOnInitParam, OSArchitecture? arch, Shim.ShimType type) {
			var shim = new Shim(this, sDllSourcePath, sOnInitParam, arch, type);
			// No duplicate check is made, so the same path can be added more than once.
			_shims.Add(shim);
			MarkChanged();

			return shim;
		}

		public void Clear() {
			_shims.Clear();
			MarkChanged();
		}

		// storage folder of shims
		internal VirtualDirNode GetShimStorageFolder() {
			// Each call applies Hide and full isolation to the storage folder again before
			// returning it.
			VirtualDirNode fsn = _config.Layers.GetSystemLayer(Layers.SystemLayer.Braretro).Filesystem.GetDir(RootStoragePath, true);
			fsn.Hide = true;
			fsn.Isolation = VirtualNodeIsolation.Full;
			return fsn;
		}

		internal void Sort() {
			_shims.Sort(new SortComparer());
		}

		public IEnumerator<Shim> GetEnumerator() {
			return _shims.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return _shims.GetEnumerator();
		}

		//--------------------------------------------------------------------------
		// IConfigHandler

		public bool Changed {
			get { return _fChanged; }
		}

		/// <summary>
		/// Only Shim elements are written here; there is no enclosing element, while Load expects
		/// the reader to start on one.
		/// </summary>
		public void Save(XmlTextWriter writer) {
			foreach (Shim shim in _shims) {
				shim.Save(_config, writer);
			}
		}

		/// <summary>
		/// Load appends to the existing list without clearing it.
		/// </summary>
		public void Load(XmlTextReader reader) {
			if (!reader.IsEmptyElement) {
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element) {
						if (reader.Name == Shim.ElementName) {
							Shim.Load(_config, this, reader);
						} else {
							reader.SkipUnknownElement("Shims");
						}
					} else if (reader.NodeType == XmlNodeType.EndElement) {
						// The loop stops at the first end element; it can only reach the
						// container's end because Save writes each Shim as an element with
						// attributes and no content.
						break;
					}
				} // while read
			}
		} // Load

		public void ResetChanged() {
			_fChanged = false;
		}
	} // Shims

	//...................................
	// Startup shims

	public class StartupShims : Shims {
		public StartupShims(Configuration config)
			: base(config) {
		}

		public override string Name {
			// The two derived collections differ only in this name.
			get { return "StartupShims"; }
		}
	} // StartupShims

	//...................................
	// Shutdown shims

	public class ShutdownShims : Shims {
		public ShutdownShims(Configuration config)
			: base(config) {
		}

		public override string Name {
			get { return "ShutdownShims"; }
		}
	} // ShutdownShims
} // PelvaZa.Config
