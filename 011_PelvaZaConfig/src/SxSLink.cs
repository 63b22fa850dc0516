/*
 * Rebuilds a side-by-side assembly store under @WINDIR@\XSxS in each layer from the manifests
 * found across all layers of a configuration. Link runs three passes: it walks each layer's files
 * to collect WinSxS manifests, policies, standalone and embedded manifests into two per-filesystem
 * tables. It then rewrites each application manifest's references against the best version found
 * in any layer. Finally it writes each collected assembly's manifest and files into the store. The
 * outer tables get their per-filesystem entries only in Link, so the helpers depend on Link having
 * registered the filesystem first.
 */
namespace PelvaZa.Config
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Diagnostics;
	using System.Linq;

	using PE=PelvaZa.Core.Images.PE.PE;
	using ResourceEntry=PelvaZa.Core.Images.PE.ResourceEntry;

	using Braretro.Common.Utility;
	using PelvaZa.Core.Images.SxS;

	public class SxSLink
	{
		/// <summary>
		/// Virtual root for all generated manifests and assembly files; Link deletes it in each
		/// layer before regenerating.
		/// </summary>
		public const string XsxsPath = "@WINDIR@\\XSxS";

		/// <summary>
		/// What one assembly key maps to in one filesystem: the first assembly manifest kept, the
		/// first policy, and the manifest-listed files found beside it, paired with the names the
		/// manifest lists them under.
		/// </summary>
		class AssemblyData
		{
			public AssemblyManifest							Manifest;
			public AssemblyManifest							Policy;
			public List<KeyValuePair<string, VirtualFileNode>>	Files = new List<KeyValuePair<string, VirtualFileNode>>();

			public override string ToString ()
			{
				if (Manifest != null)
					return Manifest.ToString ();
				if (Policy != null)
					return Policy.ToString ();
				return "[empty]";
			}
		}

		private Progress _status;

		private Configuration _config;
		/// <summary>
		/// Per filesystem, standalone and embedded manifests keyed by a generated file name
		/// compared case-insensitively; each is rewritten and written under XSxS\Manifests.
		/// </summary>
		private Dictionary<VirtualFilesystem, Dictionary<string, AssemblyManifest>> _tblAllManifests;
		/// <summary>
		/// Per filesystem, assembly data keyed by AssemblyManifest.UniqueKey; only entries holding
		/// a Manifest are written out.
		/// </summary>
		private Dictionary<VirtualFilesystem, Dictionary<int, AssemblyData>> _tblAllAssemblies;

		public SxSLink (Configuration config, Progress status)
		{
			if (config == null)
				throw new ArgumentNullException ("config");
			if (status == null)
				throw new ArgumentNullException ("status");

			_config		= config;
			_status		= status;

			_tblAllManifests = new Dictionary<VirtualFilesystem, Dictionary<string, AssemblyManifest>>();
			_tblAllAssemblies = new Dictionary<VirtualFilesystem, Dictionary<int, AssemblyData>>();
		}

		/// <summary>
		/// Must run once per instance: each layer's filesystem is added to both tables with
		/// Dictionary.Add, so a second call throws.
		/// </summary>
		public void Link ()
		{
			IEnumerable<Layer> layers = _config.Layers.GetAllLayers();

			// Phase 1: Search for all SxS assemblies and manifests.

			if (_status != null) {
				// The phase total counts files in all layers, matching the one StartObject call
				// made per file during the walk.
				int iNodeCount = layers.Sum (layer => layer.Filesystem.Files ().Count ());
				_status.StartPhase (Messages.Preparing, iNodeCount);
			}

			foreach (Layer layer in layers) {

				_tblAllManifests.Add (layer.Filesystem, new Dictionary<string, AssemblyManifest>(StringComparer.InvariantCultureIgnoreCase));
				_tblAllAssemblies.Add (layer.Filesystem, new Dictionary<int, AssemblyData>());

				// Remove old SxS state.
				VirtualDirNode xsxsDir = layer.Filesystem.GetDir (XsxsPath);
				if (xsxsDir != null)
					xsxsDir.RemoveSelf ();

				// @WINDIR@ roots are walked first, so WinSxS manifests and policies claim their
				// keys before manifests from elsewhere in the same layer are merged in.
				foreach (VirtualRootDirNode rootDir in layer.Filesystem.Roots.Where(rootDir => rootDir.Name == "@WINDIR@").Concat(layer.Filesystem.Roots.Where(rootDir => rootDir.Name != "@WINDIR@"))) {
					_ProcessDirNode (rootDir);
				}
			}

			// Resolve SxS dependencies
			HashSet<string> manifestNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			// Names come from every layer's standalone and embedded manifests only (WinSxS entries
			// never enter _tblAllManifests), so a reference can match a manifest found in another
			// layer.
			foreach (KeyValuePair<VirtualFilesystem, Dictionary<string, AssemblyManifest>> kv in _tblAllManifests) {
				foreach (KeyValuePair<string, AssemblyManifest> kv2 in kv.Value) {
					manifestNames.Add(kv2.Value.Name);
				}
			}

			foreach (KeyValuePair<VirtualFilesystem, Dictionary<string, AssemblyManifest>> filesystemPair in _tblAllManifests) {
				VirtualFilesystem filesystem = filesystemPair.Key;

				foreach (KeyValuePair<string, AssemblyManifest> manifestPair in filesystemPair.Value) {
					AssemblyManifest manifest = manifestPair.Value;
					if (manifest.IsPolicy) continue;
					foreach (AssemblyReference reference in manifest.AssemblyReferences) {
						string newName = null;
						// An unknown name is retried by its last path segment: "Vendor\Lib"
						// becomes "Lib" when a manifest named "Lib" was collected.
						if (!manifestNames.Contains(reference.Name)) {
							string searchName = Path.GetFileName(reference.Name);
							if (manifestNames.Contains(searchName)) {
								newName = searchName;
							}
						}
						string renamedArch = null;
						AssemblyManifest bestAsmMatch;
						GenericVersion bestVersion = _SearchBestAssemblyVersionMatch(reference, newName, null, out bestAsmMatch);
						// If nothing matched and the reference has no architecture, the
						// referencing manifest's own architecture is tried, e.g. an unspecified
						// reference inside an amd64 manifest is looked up as amd64.
						if (bestVersion == null && String.IsNullOrEmpty(reference.ProcessorArchitecture) && !String.IsNullOrEmpty(manifest.ProcessorArchitecture)) {
							renamedArch = manifest.ProcessorArchitecture;
							bestVersion = _SearchBestAssemblyVersionMatch(reference, newName, renamedArch, out bestAsmMatch);
						}
						if (newName != null || bestVersion != null) {
							bool diffManifest = bestVersion != null && (bestAsmMatch == null || !bestAsmMatch.HasRegistrationFreeComDefinitions);
							manifest.UpdateAssemblyReference(reference, newName, bestVersion != null ? bestVersion.ToString() : null, renamedArch, diffManifest);
						}
					}
					// Every application manifest is written, changed or not, since the old XSxS
					// tree was removed earlier in Link.
					_WriteAppManifest(filesystem, manifestPair.Key, manifest);
				}
			}

			foreach (KeyValuePair<VirtualFilesystem, Dictionary<int, AssemblyData>> filesystemPair in _tblAllAssemblies) {

				VirtualFilesystem filesystem = filesystemPair.Key;

				// Policy-only entries are skipped; Privatize runs before saving, so the written
				// manifest carries its effect.
				foreach (AssemblyData data in filesystemPair.Value.Values) {
					if (data.Manifest != null) {
						data.Manifest.Privatize ();
						_WriteAsmManifest (filesystem, data.Manifest);
						foreach (KeyValuePair<string, VirtualFileNode> file in data.Files) {
							_WriteAsmFile (filesystem, data.Manifest, file.Key, file.Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Depth-first: a container's files are handled before its subdirectories.
		/// </summary>
		private void _ProcessDirNode (VirtualContainerNode node)
		{
			foreach (VirtualFileNode fileNode in node.Items) {
				_ProcessFileNode (fileNode);
			}

			foreach (VirtualDirNode dirNode in node.Containers) {
				_ProcessDirNode (dirNode);
			}
		}

		private void _ProcessFileNode (VirtualFileNode node)
		{
			// Any exception from parsing or PE reading, including an unsupported machine type, is
			// traced and only this file is skipped, so the walk continues.
			try {
				if (_status != null)
					_status.StartObject (node.Name);

				string path = node.GetFullPath ();

				// Three cases by path: WinSxS manifests, WinSxS policies, and everything else,
				// where standalone .manifest files and PE images with embedded manifests are
				// treated as application manifests.
				if (path.StartsWith ("@WINDIR@\\WinSxS\\Manifests\\", StringComparison.InvariantCultureIgnoreCase)) {
					if (node.Name.EndsWith (".manifest", StringComparison.InvariantCultureIgnoreCase)) {
						AssemblyManifest manifest = new AssemblyManifest(node.CreateStream ());
						manifest.AddSourcePath (path);
						AssemblyData data = _GetAssemblyData (node.Filesystem, manifest.UniqueKey);
						// Within WinSxS the first manifest or policy seen for a key wins; later
						// duplicates are ignored.
						if (manifest.IsPolicy) {
							if (data.Policy == null)
								data.Policy = manifest;
						}
						else {
							if (data.Manifest == null) {
								data.Manifest = manifest;

								// The payload directory is the manifest name without its
								// extension: "Manifests\x86_foo.manifest" searches
								// "@WINDIR@\WinSxS\x86_foo".
								string WinSxS_Dir = @"@WINDIR@\WinSxS\" + node.Name.Remove (node.Name.Length - ".manifest".Length);
								_SearchForAssemblyFiles (node.Filesystem, data, manifest, WinSxS_Dir);
							}
						}
					}
				}
				else if (path.StartsWith ("@WINDIR@\\WinSxS\\Policies", StringComparison.InvariantCultureIgnoreCase)) {
					if (node.Name.EndsWith (".policy", StringComparison.InvariantCultureIgnoreCase)) {
						AssemblyManifest manifest = new AssemblyManifest (node.CreateStream());
						manifest.AddSourcePath (path);
						AssemblyData data = _GetAssemblyData (node.Filesystem, manifest.UniqueKey);
						if (data.Policy == null)
							data.Policy = manifest;
					}
				}
				else {
					bool fullManifest = false;
					List<KeyValuePair<string, AssemblyManifest>> manifests = new List<KeyValuePair<string, AssemblyManifest>>();
					if (node.Name.EndsWith (".manifest", StringComparison.InvariantCultureIgnoreCase)) {
						// Can try to find related asm.
						fullManifest = true;
						AssemblyManifest apmManifest = new AssemblyManifest (node.CreateStream());
						apmManifest.AddSourcePath (path);
						// A manifest without an architecture takes it from the PE image beside it,
						// when one opens.
						if (String.IsNullOrEmpty(apmManifest.ProcessorArchitecture)) {
							PE pe;
							if (_TryOpenPEForManifest (node, out pe)) {
								apmManifest.ProcessorArchitecture = _ManifestArchFromMachineType(pe.MachineType);
							}
						}
						// Keying by file name plus FileHash keeps same-named manifests apart
						// unless their hashes also match.
						string sManifestName = String.Format ("{0}_0x{1}.manifest", node.Name, Util.BlobToString (node.FileHash));
						manifests.Add (new KeyValuePair<string, AssemblyManifest>(sManifestName, apmManifest));
					}
					else {
						PE pe = null;
						// The PE is disposed here because only the parsed manifests are used after
						// this block.
						try {
							if (_TryOpenPE (node, out pe)) {
								// Search for embedded manifest resources.
								manifests = _RetrieveManifests (node, pe);
							}
						}
						finally {
							if (pe != null)
								pe.Dispose ();
						}
					}
					foreach (KeyValuePair<string, AssemblyManifest> kv in manifests) {
						string sManifestName = kv.Key;
						AssemblyManifest manifest = kv.Value;
						// Example: a nameless, versionless "app.exe.manifest" is named "app.exe";
						// one embedded in "app.exe" takes "app.exe" unchanged.
						if (String.IsNullOrEmpty(manifest.Name) && String.IsNullOrEmpty(manifest.Version)) {
							// Fixup name if this is a weird manifest
							manifest.Name = node.Name;
							if (manifest.Name.EndsWith (".manifest", StringComparison.InvariantCultureIgnoreCase)) {
								manifest.Name = manifest.Name.Remove (manifest.Name.Length - 9);
							}
						}
						AssemblyData data = _GetAssemblyData (node.Filesystem, manifest.UniqueKey);
						if (manifest.IsPolicy) {
							if (data.Policy == null)
								data.Policy = manifest;
						} else {
							// For a key already held, an embedded manifest only adds its source
							// paths to the existing one, while a standalone .manifest file
							// replaces it and inherits the old source paths.
							if (data.Manifest == null) {
								data.Manifest = manifest;
							} else {
								IEnumerable<string> paths = manifest.SourcePaths;
								if (fullManifest) { // don't merge manifests from external source paths into standalone manifest files (overwrite instead)
									paths = data.Manifest.SourcePaths;
									data.Manifest = manifest;
								}
								if (paths.Any()) {
									foreach (string sourcePath in paths) {
										data.Manifest.AddSourcePath (sourcePath);
									}
								}
							}
							// Files are looked up beside the manifest's source file: for
							// "Root\App\app.exe" the directory is "Root\App". Each manifest for
							// the same key appends its own findings to Files.
							string searchDirectory = path.Substring (0, path.LastIndexOf ('\\'));
							_SearchForAssemblyFiles (node.Filesystem, data, manifest, searchDirectory);
						}
						// The first manifest under a generated name is kept; a later one with the
						// same name and hash is not added.
						if (!_tblAllManifests[node.Filesystem].ContainsKey (sManifestName))
							_tblAllManifests [node.Filesystem].Add (sManifestName, manifest);
					}
				}
			}
			catch (Exception ex) {
				Trace.WriteLine (String.Format("Failed to load manifest in SxS search for file {0}. Might not be a SxS manifest.\n{1}", node.Name, ex));
			}
		}

		/// <summary>
		/// Only manifest-listed files that exist under the directory are added; the lazy query runs
		/// once, inside AddRange.
		/// </summary>
		private static void _SearchForAssemblyFiles (VirtualFilesystem filesystem, AssemblyData asmData, AssemblyManifest manifest, string sSearchDirectory)
		{
			var filesInManifest = manifest.Files.
				Select (sFileName => new { sFileName, file = filesystem.GetFile (sSearchDirectory + "\\" + sFileName) });

			var filesWithNodes = filesInManifest.Where (b => b.file != null).
				Select (b=>new KeyValuePair<string, VirtualFileNode>(b.sFileName, b.file));
			asmData.Files.AddRange(filesWithNodes);
		}

		/// <summary>
		/// Creates an empty entry on first use; the filesystem must already be registered by Link,
		/// or the outer lookup throws KeyNotFoundException.
		/// </summary>
		private AssemblyData _GetAssemblyData (VirtualFilesystem filesystem, int key)
		{
			if (!_tblAllAssemblies[filesystem].ContainsKey (key))
				_tblAllAssemblies[filesystem].Add (key, new AssemblyData());

			return _tblAllAssemblies[filesystem][key];
		}

		/// <summary>
		/// Returns the highest version the reference resolves to across all layers: an exact
		/// manifest match, or a policy target when higher. It sets bestManifest to a manifest of
		/// that version when one was collected. Example: a 1.0 reference with a 1.0 manifest and a
		/// policy to 2.0 returns 2.0, with bestManifest set to the 2.0 manifest, or null if none
		/// exists.
		/// </summary>
		GenericVersion _SearchBestAssemblyVersionMatch (AssemblyReference asmRef, string newName, string newArch, out AssemblyManifest bestManifest)
		{
			string archToUse = newArch ?? asmRef.ProcessorArchitecture;
			string nameToUse = newName ?? asmRef.Name;
			int iVersionLessKey = AssemblyManifest.MakeUniqueKey (nameToUse, asmRef.Version, asmRef.Language, archToUse);

			bestManifest = null;
			GenericVersion bestVersion = null;
			foreach (Dictionary<int, AssemblyData> dict in _tblAllAssemblies.Values) {

				AssemblyData data;

				// Try to find a matching manifest
				if (dict.TryGetValue (iVersionLessKey, out data)) {
					// Consider found manifest.
					if (data.Manifest != null && data.Manifest.Name.Equals (nameToUse, StringComparison.InvariantCultureIgnoreCase) &&
						data.Manifest.Version.Equals (asmRef.Version, StringComparison.InvariantCultureIgnoreCase) &&
						data.Manifest.Language.Equals (asmRef.Language, StringComparison.InvariantCultureIgnoreCase) &&
						data.Manifest.ProcessorArchitecture.Equals (archToUse, StringComparison.InvariantCultureIgnoreCase)) {
						// The fields are compared as well as the integer key, so only a full name,
						// version, language and architecture match is taken.
						GenericVersion foundVersion = new GenericVersion (asmRef.Version);
						if (bestVersion == null || foundVersion > bestVersion) {
							bestManifest = data.Manifest;
							bestVersion = foundVersion;
						}
					}
				}

				// Try to find a matching policy
				foreach (AssemblyData policyLookup in dict.Values) {
					if (policyLookup.Policy != null) {
						string newVersion;
						if (policyLookup.Policy.CanUpgrade (asmRef, out newVersion)) {
							// The candidate is the redirect target the policy reports.
							GenericVersion policyVersion = new GenericVersion (newVersion);
							// A policy target replaces the pick only when strictly higher, and
							// clears bestManifest because the policy is not that version's
							// manifest.
							if (bestVersion == null || policyVersion > bestVersion) {
								bestManifest = null;
								bestVersion = policyVersion;
							}
						}
					}
				}
			}
			if (bestVersion != null && bestManifest == null) {
				// We found a version, but no good manifest
				// Meaning we upgrade to a version that doesn't exist
				// At least try to find an assembly with a similar signature
				int iVersionedKey = AssemblyManifest.MakeUniqueKey (nameToUse, bestVersion.ToString(), asmRef.Language, archToUse);
				foreach (Dictionary<int, AssemblyData> dict in _tblAllAssemblies.Values) {
					AssemblyData data;
					if (dict.TryGetValue (iVersionedKey, out data)) {
						// Consider found manifest.
						if (data.Manifest != null && data.Manifest.Name.Equals (nameToUse, StringComparison.InvariantCultureIgnoreCase) &&
							new GenericVersion(data.Manifest.Version) == bestVersion &&
							data.Manifest.Language.Equals (asmRef.Language, StringComparison.InvariantCultureIgnoreCase) &&
							data.Manifest.ProcessorArchitecture.Equals (archToUse, StringComparison.InvariantCultureIgnoreCase)) {
							bestManifest = data.Manifest;
							break;
						}
					}
				}
			}
			return bestVersion;
		}

		private static void _WriteAppManifest (VirtualFilesystem filesytem, string sManifestName, AssemblyManifest manifest)
		{
			// Path.GetTempFileName creates an empty file, so FileMode.Open succeeds; the save is
			// closed before the file is reopened for reading.
			string sTempFile = Path.GetTempFileName ();

			using (FileStream manifestStream = new FileStream (sTempFile, FileMode.Open, FileAccess.Write, FileShare.Read)) {
				manifest.Save (manifestStream);
			}

			// The read stream goes to the virtual node and is not disposed here; DeleteOnClose
			// removes the temp file once that stream is closed.
			FileStream manifestFile = new FileStream (sTempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
			_AddSxSFile (filesytem, "Manifests\\" + sManifestName, manifestFile);
		}

		private static void _WriteAsmManifest (VirtualFilesystem filesystem, AssemblyManifest manifest)
		{
			// Nameless manifests are not written.
			if (String.IsNullOrEmpty (manifest.Name)) return;

			string sTempFile = Path.GetTempFileName ();

			using (FileStream manifestStream = new FileStream (sTempFile, FileMode.Open, FileAccess.Write, FileShare.Read)) {
				manifest.Save (manifestStream);
			}

			FileStream manifestFile = new FileStream (sTempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

			string path = _GetAsmFilePath (manifest);
			string sFileName = _GetAsmFileName (manifest);
			// A second copy named after the bare assembly name is written only when that name is a
			// plain file name without ".." and differs from the primary name, which can happen
			// only for fully qualified names.
			if (manifest.Name.IndexOfAny(Path.GetInvalidFileNameChars()) == -1 && manifest.Name.IndexOf("..", StringComparison.Ordinal) == -1 && manifest.Name != sFileName) {
				// Prevent major breakage if the assembly name has invalid file name characters. E.g. backslash wrongly inside the name
				string sTempFile2 = Path.GetTempFileName ();
				// The extra copy gets its own temp file and stream instead of sharing manifestFile
				// with the other node.
				using (FileStream manifestStream2 = new FileStream (sTempFile2, FileMode.Open, FileAccess.Write, FileShare.Read)) {
					manifest.Save (manifestStream2);
				}
				FileStream manifestFile2 = new FileStream (sTempFile2, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
				_AddSxSFile (filesystem, string.Format ("{0}\\{1}.manifest", path, manifest.Name), manifestFile2);
			}
			_AddSxSFile (filesystem, string.Format("{0}\\{1}.manifest", path, sFileName), manifestFile);
		}

		/// <summary>
		/// Assembly files are linked to their original source node rather than copied, in the same
		/// directory as the assembly's manifest.
		/// </summary>
		private static void _WriteAsmFile (VirtualFilesystem filesystem,  AssemblyManifest manifest, string sName, VirtualFileNode sourceNode)
		{
			string path = _GetAsmFilePath (manifest);
			_AddSxSFile (filesystem, string.Format("{0}\\{1}", path, sName), sourceNode);
		}

		/// <summary>
		/// Without a version, or with registration-free COM definitions, the assembly is stored
		/// under its plain name.
		/// </summary>
		private static bool _UseFullyQualifiedAssemblyName (AssemblyManifest manifest)
		{
			if (String.IsNullOrEmpty(manifest.Version))
				// Can't reconstruct a full manifest.
				return false;
			if (manifest.HasRegistrationFreeComDefinitions)
				// Will not support local assemblies for these
				return false;
			return true;
		}

		/// <summary>
		/// Example: language "en-us" gives "en-us" and a backslash before
		/// NameWithArchitectureAndVersion; no language gives that name alone; a non-qualified
		/// manifest gives just Name.
		/// </summary>
		private static string _GetAsmFilePath (AssemblyManifest manifest)
		{
			string path = string.Empty;

			if (!_UseFullyQualifiedAssemblyName(manifest))
				path = manifest.Name;
			else {

				if (!String.IsNullOrEmpty (manifest.Language))
					path = manifest.Language + "\\";
				path += manifest.NameWithArchitectureAndVersion;
			}

			return path;
		}

		/// <summary>
		/// The file name never carries the language, so a language-specific manifest lands at
		/// language\qualified-name\qualified-name.manifest.
		/// </summary>
		private static string _GetAsmFileName (AssemblyManifest manifest)
		{
			string path = string.Empty;

			if (!_UseFullyQualifiedAssemblyName(manifest))
				path = manifest.Name;
			else {
				path = manifest.NameWithArchitectureAndVersion;
			}

			return path;
		}

		/// <summary>
		/// Both overloads place sPath relative to XsxsPath with full isolation and mark the node
		/// precacheable; this one gives the node the same source as sourceNode.
		/// </summary>
		private static void _AddSxSFile (VirtualFilesystem fs, string sPath, VirtualFileNode sourceNode)
		{
			VirtualFileNode newNode =
				fs.GetDir (XsxsPath, true, VirtualNodeIsolation.Full).GetFile (sPath, true);
			newNode.Precacheable = true;
			newNode.SetSameSourceAs (sourceNode, false);
		}

		private static void _AddSxSFile (VirtualFilesystem fs, string sPath, Stream stm)
		{
			VirtualFileNode newNode =
				fs.GetDir (XsxsPath, true, VirtualNodeIsolation.Full).GetFile (sPath, true);
			newNode.Precacheable = true;
			newNode.SetSourceStream (stm);
		}

		/// <summary>
		/// Size and IsPE are checked before a PE is constructed; on true the caller owns pe and
		/// must dispose it.
		/// </summary>
		private static bool _TryOpenPE (VirtualFileNode node, out PE pe)
		{
			pe = null;
			if (node.FileSize < PE.MinSize) return false;
			if (!node.IsPE) return false;

			pe = new PE (node.CreateStream (), false, node.Name, true, true, true, null, null);
			return true;
		}

		/// <summary>
		/// For "foo.manifest" tries "foo", then "foo.dll".
		/// </summary>
		private static bool _TryOpenPEForManifest (VirtualFileNode node, out PE pe)
		{
			pe = null;
			string sPath = node.GetFullPath ();
			string sPathPE = sPath.Remove (sPath.Length - ".manifest".Length);

			VirtualFileNode peNode = node.Filesystem.GetFile (sPathPE);
			if (peNode != null && _TryOpenPE(peNode, out pe)) return true;
			peNode = node.Filesystem.GetFile (sPathPE + ".dll");
			if (peNode != null && _TryOpenPE(peNode, out pe)) return true;

			return false;
		}

		/// <summary>
		/// Only x86, AMD64 and ARM64 images map to an architecture; any other machine type throws,
		/// which _ProcessFileNode catches, skipping that file's manifests.
		/// </summary>
		private static string _ManifestArchFromMachineType(PE.MachineTypeValue machineType) {
			switch (machineType) {
			case PE.MachineTypeValue.Intel386:
				return "x86";
			case PE.MachineTypeValue.AMD64:
				return "amd64";
			case PE.MachineTypeValue.ARMv8_A64:
				return "arm64";
			default:
				throw new NotSupportedException(string.Format("Unexpected PE machine type 0x{0:X} when resolving SxS manifest processorArchitecture.", (ushort)machineType));
			}
		}

		/// <summary>
		/// Returns an empty list when the image has no resources.
		/// </summary>
		private static List<KeyValuePair<string, AssemblyManifest>> _RetrieveManifests(VirtualFileNode node, PE pe) {
			var files = new List<KeyValuePair<string, AssemblyManifest>>();

			if (pe.ResourceTable == null) return files;

			// First: Try to get manifest from RT_MANIFEST resource.
			var resIdRoot = pe.ResourceTable.IdEntries.Cast<ResourceEntry>().FirstOrDefault(entry => entry.Id == 24u);
			// Type 24 is the numeric RT_MANIFEST resource type; when no ID entry has it, a type
			// named "RT_MANIFEST" is tried.
			if (resIdRoot == null) {
				resIdRoot = pe.ResourceTable.NameEntries.Cast<ResourceEntry>().FirstOrDefault(entry=>entry.Name == "RT_MANIFEST");
			}
			ResourceEntry resManifestRoot = resIdRoot;
			if (resManifestRoot != null && resManifestRoot.ResourceTable != null) {
				// Each resource ID under the type yields one manifest, read from its first
				// language entry; IDs without entries are skipped. ID 1 in "app.exe" becomes
				// "app.exe_0x<hash>.1.manifest".
				foreach (ResourceEntry mres in resManifestRoot.ResourceTable.IdEntries) {
					if (mres.ResourceTable == null) continue;
					if (mres.ResourceTable.IdEntries.Count == 0) continue;

					string sManifestName = String.Format("{0}_0x{1}.{2}.manifest", node.Name, Util.BlobToString(node.FileHash), mres.Id.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
					AssemblyManifest manifest = new AssemblyManifest (new MemoryStream (((ResourceEntry)mres.ResourceTable.IdEntries [0]).Data));
					manifest.AddSourcePath (node.GetFullPath ());

					// Embedded manifests without an architecture take it from the image's machine
					// type.
					if (String.IsNullOrEmpty (manifest.ProcessorArchitecture)) {
						manifest.ProcessorArchitecture = _ManifestArchFromMachineType(pe.MachineType);
					}

					files.Add (new KeyValuePair<string, AssemblyManifest> (sManifestName, manifest));
				}
			}

			return files;
		}
	}
}
