/*
 * Builds a private side-by-side assembly store under @WINDIR@\XSxS in each layer's virtual
 * filesystem. Link first walks every layer, and _ProcessFileNode collects WinSxS store manifests
 * and policies, loose .manifest files, and manifests embedded in PE resources into per-filesystem
 * tables keyed by the manifest's unique key. A second pass upgrades each application manifest's
 * references to the highest version found in any layer, either directly or through a policy, and
 * writes the manifest out. A final pass privatizes and writes each assembly manifest and links its
 * files to their sources. All passes share the two tables, so the scan must finish before either
 * write pass runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Exception = System.Exception;

using PelvaZa.Core.Images.PE;
using PelvaZa.Core.Images.SxS;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
    public class SxSLink
    {
        /// <summary>
        /// Root of the generated store; every file this class writes lands beneath it, and Link
        /// deletes it before scanning.
        /// </summary>
        public const String XsxsPath        = "@WINDIR@\\XSxS";
        private Progress _status;
        private Configuration _config;
        /// <summary>
        /// Application manifests per filesystem, keyed by generated file name compared
        /// case-insensitively; filled only for manifests found outside the WinSxS Manifests and
        /// Policies folders.
        /// </summary>
        private Dictionary<VirtualFilesystem, Dictionary<string, AssemblyManifest>> _tblAllManifests;
        /// <summary>
        /// Assembly identities per filesystem, keyed by AssemblyManifest.UniqueKey; the version
        /// search reads across all filesystems.
        /// </summary>
        private Dictionary<VirtualFilesystem, Dictionary<int, AssemblyData>> _tblAllAssemblies;

        /// <summary>
        /// One identity's non-policy manifest, its policy and the files found beside it. Any of
        /// these may be null, and Files is null when none of the listed files existed.
        /// </summary>
        private class AssemblyData
        {
            public AssemblyManifest Manifest;
            public AssemblyManifest Policy;
            public List<KeyValuePair<String, VirtualFileNode>> Files;
        }

        public SxSLink(Configuration config, Progress status)
        {
            if (config == null)
                throw new ArgumentNullException("config");
            if (status == null)
                throw new ArgumentNullException("status");

            _config = config;
            _status = status;

            _tblAllManifests = new Dictionary<VirtualFilesystem, Dictionary<string, AssemblyManifest>>();
            _tblAllAssemblies = new Dictionary<VirtualFilesystem, Dictionary<int, AssemblyData>>();
        }

        public void Link()
        {
            IEnumerable<Layer> allLayers = _config.Layers.GetAllLayers();

            if (_status != null)
            {
                // Sums file counts over all layers to size the progress phase; _ProcessFileNode
                // then reports each file by name.
                int nCountAllFiles =
                    allLayers.Sum(layer => layer.Filesystem.Files().Count())
                    ;

                _status.StartPhase(Messages.Preparing, nCountAllFiles);
            }

            foreach (Layer layer in allLayers)
            {
                // Both tables need this filesystem's entry before scanning, since _GetAssemblyData
                // and the manifest table index them directly.
                _tblAllManifests.Add(layer.Filesystem, new Dictionary<string, AssemblyManifest>(StringComparer.InvariantCultureIgnoreCase));
                _tblAllAssemblies.Add(layer.Filesystem, new Dictionary<int, AssemblyData>());

                VirtualDirNode xsxsDir = layer.Filesystem.GetDir(SxSLink.XsxsPath, false);
                // Removing earlier output first keeps it from being scanned back in as input; the
                // write passes rebuild it.
                if (xsxsDir != null)
                    xsxsDir.RemoveSelf();

                // @WINDIR@ roots are processed before all other roots, so WinSxS store manifests
                // get the first claim on an identity's Manifest slot before application-local
                // copies of the same identity are seen.
                foreach (var rootDir in layer.Filesystem.Roots.Where(rootDir => rootDir.Name == "@WINDIR@").Concat(layer.Filesystem.Roots.Where(rootDir => rootDir.Name != "@WINDIR@")))
                    _ProcessDirNode(rootDir);
            }

            // 2nd pass on the manifests, find newer versions of an assembly if one exist.
            foreach (var p in _tblAllManifests)
            {
                VirtualFilesystem fs = p.Key;

                foreach (var p2 in p.Value)
                {
                    // Policies are skipped here: they are neither upgraded nor written as
                    // application manifests.
                    if (p2.Value.IsPolicy)
                        continue;

                    foreach (AssemblyReference asmRef in p2.Value.AssemblyReferences)
                    {
                        string sNewArch = null;

                        // Null means no layer holds a manifest for this exact identity and no
                        // policy offers an upgrade for it.
                        GenericVersion bestVersion = _SearchBestAssemblyVersionMatch(asmRef);
                        if (bestVersion == null)
                        {
                            // The retry runs only after a first miss; sNewArch stays null unless
                            // it runs, and is passed on together with the found version.
                            if (String.IsNullOrEmpty(asmRef.ProcessorArchitecture) && !String.IsNullOrEmpty(p2.Value.ProcessorArchitecture))
                            {
                                // Search with the same architecture as of the manifest
                                // A version reference might not have an architecture.
                                sNewArch = p2.Value.ProcessorArchitecture;
                                bestVersion = _SearchBestAssemblyVersionMatch(asmRef, sNewArch);
                            }
                        }

                        if (bestVersion != null)
                        {
                            p2.Value.PrivatizeAssemblyReferenceWithUpgrade(asmRef, bestVersion.ToString(), sNewArch);
                        }
                    }

                    // Every non-policy application manifest is written, whether or not any of its
                    // references was upgraded.
                    _WriteAppManifest(fs, p2.Key, p2.Value);
                }
            }

            // Let's write everything.
            foreach (var p in _tblAllAssemblies)
            {
                VirtualFilesystem fs = p.Key;

                foreach (var q in p.Value.Values)
                {
                    // Identities known only through a policy have no Manifest and produce no
                    // output.
                    if (q.Manifest == null)
                        continue;

                    // Privatize runs before saving, so the written manifest is the privatized
                    // form.
                    q.Manifest.Privatize();
                    _WriteAsmManifest(fs, q.Manifest);

                    // Files is null when none of the manifest's files were found; then only the
                    // manifest is written.
                    if (q.Files != null)
                    {
                        foreach (var q2 in q.Files)
                        {
                            _WriteAsmFile(fs, q.Manifest, q2.Key, q2.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk: a container's files are handled before any of its subdirectories.
        /// </summary>
        private void _ProcessDirNode(VirtualContainerNode node)
        {
            foreach (VirtualFileNode fileNode in node.Items)
            {
                _ProcessFileNode(fileNode);
            }

            foreach (VirtualDirNode dirNode in node.Containers)
            {
                _ProcessDirNode(dirNode);
            }
        }

        private void _ProcessFileNode(VirtualFileNode node)
        {
            // Any failure while reading one file is traced and swallowed, so a malformed manifest
            // or PE does not stop the scan of the remaining files.
            try
            {
                if (_status != null)
                {
                    _status.StartObject(node.Name);
                }

                string sFullPath = node.GetFullPath();

                // Manifests in the store folder describe installed assemblies whose files sit in a
                // sibling folder named after the manifest, e.g. x.manifest is paired with
                // @WINDIR@\WinSxS\x.
                if (sFullPath.StartsWith("@WINDIR@\\WinSxS\\Manifests\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (node.Name.EndsWith(".manifest", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AssemblyManifest manifest = new AssemblyManifest(node.GetStream());

                        AssemblyData asmData = _GetAssemblyData(node.Filesystem, manifest.UniqueKey);
                        if (manifest.IsPolicy)
                        {
                            // The first manifest or policy seen for a key wins; later ones with
                            // the same key are ignored.
                            if (asmData.Policy == null)
                            {
                                asmData.Policy = manifest;
                            }
                        }
                        else
                        {
                            // Store manifests only fill an empty slot, unlike the application
                            // branch below, which can also replace one whose files were not found.
                            if (asmData.Manifest == null)
                            {
                                asmData.Manifest = manifest;

                                string sSearchDirectory = "@WINDIR@\\WinSxS\\" + node.Name.Remove(node.Name.Length - ".manifest".Length);
                                _SearchForAssemblyFiles(node.Filesystem, asmData, manifest, sSearchDirectory);
                            }
                        }
                    }
                }
                else if (sFullPath.StartsWith("@WINDIR@\\WinSxS\\Policies", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only .policy files in the Policies folder are read; each fills the
                    // identity's Policy slot if it is still empty, and no files are searched for
                    // it.
                    if (node.Name.EndsWith(".policy", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AssemblyManifest manifest = new AssemblyManifest(node.GetStream());

                        AssemblyData asmData = _GetAssemblyData(node.Filesystem, manifest.UniqueKey);
                        if (asmData.Policy == null)
                        {
                            asmData.Policy = manifest;
                        }
                    }
                }
                else
                {
                    // Anything else is application content: either a loose .manifest file or a PE
                    // whose resources may hold one or more manifests.
                    var manifests = new List<KeyValuePair<string, AssemblyManifest>>();

                    if (node.Name.EndsWith(".manifest", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AssemblyManifest manifest = new AssemblyManifest(node.GetStream());
                        // An architecture missing from a loose manifest is taken from the PE it
                        // describes: amd64 for a 64-bit image, otherwise x86. If no such PE opens,
                        // the architecture stays empty.
                        if (String.IsNullOrEmpty(manifest.ProcessorArchitecture))
                        {
                            PE pe;
                            if (_TryOpenPEForManifest(node, out pe))
                                manifest.ProcessorArchitecture = pe.IsX64 ? "amd64" : "x86";
                        }
                        
                        // Appending the file's hash to its name lets same-named manifests with
                        // different content get separate entries, e.g. app.exe.manifest becomes
                        // app.exe.manifest_0x<hash>.manifest.
                        string manifestName = String.Format("{0}_0x{1}.manifest", node.Name, Util.BlobToString(node.FileHash));
                        manifests.Add(new KeyValuePair<string, AssemblyManifest>(manifestName, manifest));
                    }
                    else
                    {
                        PE pe = null;

                        // The PE is disposed here whether or not reading its resources throws.
                        try
                        {
                            if (_TryOpenPE(node, out pe))
                            {
                                manifests = _RetrieveManifests(node, pe);
                            }
                        }
                        finally
                        {
                            if (pe != null)
                                pe.Dispose();
                        }
                    }

                    foreach (var p in manifests)
                    {
                        string manifestName = p.Key;
                        AssemblyManifest manifest = p.Value;

                        // A manifest with neither name nor version is named after its file,
                        // dropping a trailing .manifest, so foo.dll.manifest gives foo.dll; this
                        // runs before the identity lookup below.
                        if (String.IsNullOrEmpty(manifest.Name) && String.IsNullOrEmpty(manifest.Version))
                        {
                            manifest.Name = node.Name;
                            if (manifest.Name.EndsWith(".manifest", StringComparison.InvariantCultureIgnoreCase))
                                manifest.Name = manifest.Name.Remove(manifest.Name.Length - ".manifest".Length);
                        }

                        AssemblyData asmData = _GetAssemblyData(node.Filesystem, manifest.UniqueKey);
                        if (manifest.IsPolicy)
                        {
                            if (asmData.Policy == null)
                            {
                                asmData.Policy = manifest;
                            }
                        }
                        else
                        {
                            // Unlike the store branch, an application manifest also replaces an
                            // earlier one whose files were not found, so a later copy sitting
                            // beside its files can win.
                            if (asmData.Manifest == null || asmData.Files == null)
                            {
                                asmData.Manifest = manifest;

                                // Files are looked for in the folder holding the manifest or PE,
                                // e.g. a\b\x.manifest searches a\b.
                                string sSearchDirectory = sFullPath.Substring(0, sFullPath.LastIndexOf('\\'));
                                _SearchForAssemblyFiles(node.Filesystem, asmData, manifest, sSearchDirectory);
                            }
                        }

                        // The first manifest under a given name, compared case-insensitively, is
                        // kept.
                        if (!_tblAllManifests[node.Filesystem].ContainsKey(manifestName))
                        {
                            _tblAllManifests[node.Filesystem].Add(manifestName, manifest);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("Failed to load manifest in SxS search for file {0}.  Might not be a SxS manifest.", node.Name));
                Util.TraceException(ex);
            }
        }

        /// <summary>
        /// Keeps only the listed files that exist under sSearchDirectory, each paired with the name
        /// used in the manifest. Files is left unchanged when none exist, which lets a later
        /// application manifest with the same key take over.
        /// </summary>
        private static void _SearchForAssemblyFiles(VirtualFilesystem filesystem, AssemblyData asmData, AssemblyManifest manifest, string sSearchDirectory)
        {
            var files = manifest.Files
                .Select(sFileName => new { sFileName, file = filesystem.GetFile(sSearchDirectory + "\\" + sFileName, false) })
                .Where(b => b.file != null)
                .Select(b => new KeyValuePair<string, VirtualFileNode>(b.sFileName, b.file))
                .ToList();

            if (files.Count != 0)
            {
                asmData.Files = files;
            }
        }

        private AssemblyData _GetAssemblyData(VirtualFilesystem filesystem, int key)
        {
            // Creates an empty entry on first use; the filesystem must already be registered by
            // Link.
            if (!_tblAllAssemblies[filesystem].ContainsKey(key))
            {
                _tblAllAssemblies[filesystem].Add(key, new AssemblyData());
            }
            return _tblAllAssemblies[filesystem][key];
        }

        /// <summary>
        /// Candidates come from every layer, not just the referencing one. They are the referenced
        /// version itself when an assembly with exactly that identity has a manifest, and each
        /// version a policy reports it can upgrade the reference to. The highest by GenericVersion
        /// comparison is returned, or null if there are no candidates.
        /// </summary>
        private GenericVersion _SearchBestAssemblyVersionMatch(AssemblyReference asmRef, string sNewArch = null)
        {
            // looking for the biggest version existing
            int nUniqueKey = AssemblyManifest.MakeUniqueKey(
                asmRef.Name,
                asmRef.Version,
                asmRef.Language,
                  !String.IsNullOrEmpty(sNewArch)
                ? sNewArch
                : asmRef.ProcessorArchitecture
            );

            GenericVersion bestVersion = null;

            foreach (var dic in _tblAllAssemblies.Values)
            {
                if (dic.ContainsKey(nUniqueKey) && dic[nUniqueKey].Manifest != null)
                {
                    GenericVersion v = new GenericVersion(asmRef.Version);
                    if (bestVersion == null || v > bestVersion)
                        bestVersion = v;
                }

                foreach (AssemblyData data in dic.Values)
                {
                    if (data.Policy != null)
                    {
                        String strVersionCandidate;

                        if (data.Policy.CanUpgrade(asmRef, out strVersionCandidate))
                        {
                            // Candidate is the redirect target the policy reports.
                            GenericVersion v = new GenericVersion(strVersionCandidate);
                            if (bestVersion == null || v > bestVersion)
                                bestVersion = v;
                        }
                    }
                }
            }

            return bestVersion;
        }

        private static void _WriteAppManifest(VirtualFilesystem filesytem, string sManifestName, AssemblyManifest manifest)
        {
            // GetTempFileName creates an empty file, so FileMode.Open succeeds; the manifest is
            // saved and the writer closed before the file is reopened for reading.
            String sTempFilePath = Path.GetTempFileName();
            using (FileStream fs = new FileStream(sTempFilePath, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                manifest.Save(fs);
            }
            // DeleteOnClose removes the temp file when this stream is closed; the stream is handed
            // to the virtual file as its source and is not closed here.
            FileStream fs2 = new FileStream(sTempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            _AddSxSFile(filesytem, "Manifests\\" + sManifestName, fs2);
        }

        private static void _WriteAsmManifest(VirtualFilesystem filesystem, AssemblyManifest manifest)
        {
            // Nameless manifests are not written, though Link still adds their files.
            if (String.IsNullOrEmpty(manifest.Name))
                return;

            String sTempFilePath = Path.GetTempFileName();
            using (FileStream fs = new FileStream(sTempFilePath, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                manifest.Save(fs);
            }
            // The bytes are read before the file is reopened with DeleteOnClose, because the
            // optional alias entry needs its own copy, independent of that stream.
            byte[] manifestBytes = File.ReadAllBytes(sTempFilePath);
            FileStream fs2 = new FileStream(sTempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

            string sAsmFilePath = _GetAsmFilePath(manifest);
            string sAsmFilename = _GetAsmFileName(manifest);

            // The alias under the manifest's plain name is added only if that name is usable as a
            // file name, contains no ".." that could leave the folder, and differs from the main
            // file name, which would otherwise be written twice.
            if (manifest.Name.IndexOfAny(Path.GetInvalidFileNameChars()) == -1 
                && manifest.Name.IndexOf("..", StringComparison.Ordinal) == -1 
                && manifest.Name != sAsmFilename)
            {
                // This entry takes its own in-memory copy of the manifest as source.
                _AddSxSFile(filesystem, String.Format("{0}\\{1}.manifest", sAsmFilePath, manifest.Name), new MemoryStream(manifestBytes));
            };

            // Main entry, e.g. <folder>\<NameWithArchitectureAndVersion>.manifest for a versioned
            // assembly.
            _AddSxSFile(filesystem, String.Format("{0}\\{1}.manifest", sAsmFilePath, sAsmFilename), fs2);
        }

        private static void _WriteAsmFile(VirtualFilesystem filesystem, AssemblyManifest manifest, string sName, VirtualFileNode sourceNode)
        {
            string sAsmFilePath = _GetAsmFilePath(manifest);
            // Files land in the same folder as their manifest, under the names the manifest lists.
            _AddSxSFile(filesystem, String.Format("{0}\\{1}", sAsmFilePath, sName), sourceNode);
        }

        private static bool _IsUnidentityAssembly(AssemblyManifest manifest)
        {
            // An assembly without a version is treated as unidentified and placed by its name
            // alone.
            return String.IsNullOrEmpty(manifest.Version);
        }

        /// <summary>
        /// Returns the folder relative to XSxS: just the name when there is no version, otherwise
        /// an optional language folder plus NameWithArchitectureAndVersion, e.g.
        /// en-us\&lt;NameWithArchitectureAndVersion&gt;.
        /// </summary>
        private static string _GetAsmFilePath(AssemblyManifest manifest)
        {
            string sAsmFilePath = String.Empty;

            if (_IsUnidentityAssembly(manifest))
            {
                // WinSxS Path
                sAsmFilePath = manifest.Name;
            }
            else
            {
                // WinSxS Path
                if (!String.IsNullOrEmpty(manifest.Language))
                {
                    sAsmFilePath = manifest.Language + "\\";
                }

                sAsmFilePath += manifest.NameWithArchitectureAndVersion;
            }

            return sAsmFilePath;
        }

        /// <summary>
        /// Uses the same rule as _GetAsmFilePath without the language folder, so for a versioned
        /// assembly the manifest file name matches its folder's last segment.
        /// </summary>
        private static string _GetAsmFileName(AssemblyManifest manifest)
        {
            string sAsmFilePath = String.Empty;

            if (_IsUnidentityAssembly(manifest))
            {
                // WinSxS Path
                sAsmFilePath = manifest.Name;
            }
            else
            {
                // WinSxS Path
                sAsmFilePath = manifest.NameWithArchitectureAndVersion;
            }

            return sAsmFilePath;
        }

        private static void _AddSxSFile(VirtualFilesystem fs, string sPath, VirtualFileNode sourceNode)
        {
            // Creates the XSxS root with full isolation and the file on demand, then points the
            // new file at the existing node's content via SetSameSourceAs.
            fs.GetDir(SxSLink.XsxsPath, true, VirtualNodeIsolation.Full)
                .GetFile(sPath, true)
                .SetSameSourceAs(sourceNode, false);
        }

        private static void _AddSxSFile(VirtualFilesystem fs, string sPath, Stream stm)
        {
            // Uses the same placement, but the given stream becomes the file's source.
            fs.GetDir(SxSLink.XsxsPath, true, VirtualNodeIsolation.Full)
                .GetFile(sPath, true)
                .SetSourceStream(stm, null, null);
        }

        private static bool _TryOpenPE(VirtualFileNode node, out PE pe)
        {
            pe = null;

            // Files too small for a PE image, or not flagged as PE, are rejected without opening a
            // stream.
            if (node.FileSize < PE.MinSize)
            {
                return false;
            }
            else if (!node.IsPE)
            {
                return false;
            }

            pe = new PE(node.GetStream(), false, node.Name, true);

            return true;
        }

        private static bool _TryOpenPEForManifest(VirtualFileNode node, out PE pe)
        {
            pe = null;
            string sFullPath = node.GetFullPath();
            // Strips .manifest from the full path, e.g. ...\foo.manifest gives ...\foo, which is
            // tried as is and then as ...\foo.dll.
            var sBaseFilename = sFullPath.Remove(sFullPath.Length -".manifest".Length);

            //first try: the manifest is named exactly like the file it represents, including the extension.
            var fileNode = node.Filesystem.GetFile(sBaseFilename, false);
            if (fileNode != null && _TryOpenPE(fileNode, out pe))
                return true;

            //second try: the targeted dll doesn't have its extension in the manifest file name.
            fileNode = node.Filesystem.GetFile(sBaseFilename + ".dll", false);
            if (fileNode != null && _TryOpenPE(fileNode, out pe))
                return true;

            return false;
        }

        private static List<KeyValuePair<string, AssemblyManifest>>  _RetrieveManifests(VirtualFileNode node, PE pe)
        {
            var manifests = new List<KeyValuePair<string, AssemblyManifest>>();

            // Images without resources yield an empty list.
            if (pe.ResourceTable == null)
            {
                return manifests;
            }

            ResourceEntry manifestEntry = pe.ResourceTable
                .IdEntries.Cast<ResourceEntry>()
                .FirstOrDefault(entry => entry.Id == 24); // RT Manifest

            if (manifestEntry == null)
            {
                // Use names, this happens
                manifestEntry = pe.ResourceTable
                    .NameEntries.Cast<ResourceEntry>()
                    .FirstOrDefault(entry => entry.Name == "RT_MANIFEST");
            }

            if (manifestEntry != null && manifestEntry.ResourceTable != null)
            {
                foreach (ResourceEntry entry in manifestEntry.ResourceTable.IdEntries)
                {
                    // Each entry under the manifest type is one resource id. Ids with no language
                    // entries are skipped; otherwise only the first language's data is parsed.
                    if (entry.ResourceTable == null || entry.ResourceTable.IdEntries.Count == 0)
                    continue;

                    // The resource id is added after the file name and hash, e.g.
                    // a.dll_0x<hash>.1.manifest, so several manifests in one image stay distinct.
                    string manifestName = string.Format("{0}_0x{1}.{2}.manifest", node.Name, Util.BlobToString(node.FileHash), entry.Id.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    AssemblyManifest manifest
                        = new AssemblyManifest(new MemoryStream(((ResourceEntry)entry.ResourceTable.IdEntries[0]).Data));

                    // The architecture falls back to the image's own: amd64 for a 64-bit PE,
                    // otherwise x86.
                    if (String.IsNullOrEmpty(manifest.ProcessorArchitecture))
                    {
                        manifest.ProcessorArchitecture = pe.IsX64 ? "amd64" : "x86";
                    }

                    manifests.Add(new KeyValuePair<string, AssemblyManifest>(manifestName, manifest));
                }
            }

            return manifests;
        }
    }
}
