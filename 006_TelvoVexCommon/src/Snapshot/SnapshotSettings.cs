/*
 * Reads snapshot settings from an XML file and answers three questions: which processes are
 * excluded, which paths are excluded, and which containers are all-or-nothing roots. Load chooses
 * a settings file, opens a NativeHost and walks the top-level Processes, Filesystem and Registry
 * elements. The Filesystem and Registry sections share _LoadSettings, which is given delegates for
 * path expansion and wildcard matching, plus the attribute names for that section. Include and
 * Exclude entries build up in a temporary case-insensitive map where true means included. Only
 * paths still marked false are copied into ExcludedPaths at the end. Roots, isolation overrides
 * and all-or-nothing roots are recorded as soon as they are read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using Microsoft.Win32;

using Braretro.Common.Utility;
using TelvoVex.Common.Logging;
using PelvaZa.Config;

namespace TelvoVex.Common.Snapshot {
    public class SnapshotSettings {
        /// <summary>
        /// Turns a raw path from the settings into the form that gets stored; the flag asks for the
        /// WoW64 variant of the path.
        /// </summary>
        private delegate String NormalizePath(String rawPath, Boolean fMakeWow64Path);
        /// <summary>
        /// Returns the full paths under parentPath whose final names match a wildcard pattern.
        /// </summary>
        private delegate IEnumerable<String> GetMatchingItems(IHost host, String parentPath, String pattern);

        private const String SettingsFilename = "SnapshotSettings_21.xml";

        /// <summary>
        /// Sets the allowed fileIsolation values. The Registry section passes null instead, so any
        /// enum value is accepted there.
        /// </summary>
        private static readonly VirtualNodeIsolation[] _ValidFileIsolations = new VirtualNodeIsolation[] {
            VirtualNodeIsolation.Full, VirtualNodeIsolation.Merge, VirtualNodeIsolation.Defaulted
        };

        private LogManager _logger;
        /// <summary>
        /// Exact process names, compared without regard to case. The constructor seeds this set
        /// with the running process's own name.
        /// </summary>
        private HashSet<String> _ExcludedProcesses;
        private List<Regex> _ExcludedProcessesPatterns;
        /// <summary>
        /// Full paths of direct children that are exempt from their parent's non-inclusive
        /// all-or-nothing rule.
        /// </summary>
        private CaseInsensativeHashSet _AllOrNothingRootExceptions;
        /// <summary>
        /// Maps each all-or-nothing root path to its inclusive flag, compared without regard to
        /// case. When a path is added more than once, the first entry wins.
        /// </summary>
        private Dictionary<String, Boolean> _AllOrNothingRoots;
        public List<String> FileRoots;
        public List<String> RegistryRoots;
        /// <summary>
        /// The key is the override's path, or the path plus '\' plus the item pattern when a
        /// pattern is given, so one folder can hold several pattern-specific overrides.
        /// </summary>
        public Dictionary<String, IsolationOverride> FileIsolationOverrides { get; private set; }
        public Dictionary<String, IsolationOverride> RegistryIsolationOverrides { get; private set; }
        public CaseInsensativeHashSet ExcludedPaths { get; private set; }

        /// <summary>
        /// This is a struct, so _LoadSettings reads a copy from the dictionary, changes it and
        /// stores it back; changing the copy alone would be lost.
        /// </summary>
        public struct IsolationOverride {
            public VirtualNodeIsolation? ContainerIsolation;
            public VirtualNodeIsolation? ItemIsolation;
            public String Path;
            public Regex ItemPattern;

            /// <summary>
            /// A null pattern means the override applies to every item in its container.
            /// </summary>
            public Boolean AppliesToItem(String itemName) {
                return (ItemPattern == null || ItemPattern.IsMatch(itemName));
            }
        }

        public SnapshotSettings(LogManager logger) {
            _logger = logger;
            
            FileRoots = new List<String>();
            RegistryRoots = new List<String>();

            _AllOrNothingRoots = new Dictionary<String, Boolean>(StringComparer.InvariantCultureIgnoreCase);
            _AllOrNothingRootExceptions = new CaseInsensativeHashSet();
            ExcludedPaths = new CaseInsensativeHashSet();

            FileIsolationOverrides = new Dictionary<String, IsolationOverride>(StringComparer.InvariantCultureIgnoreCase);
            RegistryIsolationOverrides = new Dictionary<String, IsolationOverride>(StringComparer.InvariantCultureIgnoreCase);

            _ExcludedProcessesPatterns = new List<Regex>();
            _ExcludedProcesses = new HashSet<String>(StringComparer.InvariantCultureIgnoreCase);
            // The Process object is disposed once its name has been read.
            using (Process pThis = Process.GetCurrentProcess()) {
                _ExcludedProcesses.Add(pThis.ProcessName);
            }
        }

        /// <summary>
        /// Exact names are checked first, then each wildcard regex. The regexes are not anchored,
        /// so "setup*" (regex "setup.*") also matches "mysetup1".
        /// </summary>
        public Boolean IsProcessExcluded(String processName) {
            if (_ExcludedProcesses.Contains(processName)) return true;
            foreach (Regex regex in _ExcludedProcessesPatterns) {
                if (regex.IsMatch(processName)) return true;
            }
            return false;
        }

        public void ExcludePath(String path) {
            if (!this.ExcludedPaths.Contains(path)) {
                this.ExcludedPaths.Add(path);
            }
        }

        /// <summary>
        /// Only containers can qualify. A path qualifies when it is itself registered as inclusive,
        /// or when it is a direct child of a registered non-inclusive root and is neither an
        /// exception nor registered itself. Example: with "HKCU\Software\X" registered as false,
        /// "HKCU\Software\X\Y" returns true, but "HKCU\Software\X" itself returns false.
        /// </summary>
        public Boolean IsAllOrNothingRoot(String path, Boolean isContainer) {
            Int32 ixp = path.LastIndexOf('\\');

            // A path with no backslash has no parent and returns false, even if it is registered
            // as a root.
            if (ixp < 0) return false;
            String parentPath = path.Substring(0, ixp);

            return 
                isContainer && (
                    (_AllOrNothingRoots.ContainsKey(path) && _AllOrNothingRoots[path]) || (
                        !_AllOrNothingRootExceptions.Contains(path) &&
                        !_AllOrNothingRoots.ContainsKey(path) &&
                        _AllOrNothingRoots.ContainsKey(parentPath) && 
                        !_AllOrNothingRoots[parentPath]
                    )
                )
            ;
        }

        /// <summary>
        /// Chooses the settings file in this order: the copy beside the entry assembly, then the
        /// per-user copy under LocalApplicationData\Publisher\ProductName, then the default path.
        /// </summary>
        public void Load(EnvironmentStats envStats) {
            String defaultPath = VirtualPathsEx.DefaultSnapshotSettings;
            String appLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), SnapshotSettings.SettingsFilename);
            String localUpdatable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppSettings.Publisher + @"\" + AppSettings.ProductName + @"\" + SnapshotSettings.SettingsFilename);

            Boolean appFileExists = File.Exists(appLocation);
            Boolean updateableFileExists = File.Exists(localUpdatable);
            // When neither file exists, the per-user copy is seeded from the newest versioned
            // product folder, or from the default file. The two existence flags were taken before
            // the copy, so this run still reads defaultPath and the new copy is picked up on the
            // next Load.
            if (!appFileExists && !updateableFileExists) {
                Directory.CreateDirectory(Path.GetDirectoryName(localUpdatable));
                Workaround.FileCopy(_FindVersionedSettingsFile(AppSettings.Publisher, AppSettings.ProductName, SnapshotSettings.SettingsFilename) ?? defaultPath, localUpdatable);
            }

            String settingsPath = (appFileExists ? appLocation : (updateableFileExists ? localUpdatable : defaultPath));

            // The host is used to enumerate directories, files, subkeys and values when expanding
            // wildcards. It is disposed as soon as loading finishes.
            using (NativeHost mh = new NativeHost(_logger)) {
                this.Load(mh, envStats, settingsPath);
            }
        }

        public void Load(IHost host, EnvironmentStats envStats, String settingsPath) {
            _logger.Trace(LogManager.TraceLevel.Info, "Loading snapshot settings from {0}", settingsPath);

            // A single map is shared by the Filesystem and Registry sections; a value of true
            // marks a path as explicitly included.
            Dictionary<String, Boolean> hshExcludePaths = new Dictionary<String, Boolean>(StringComparer.InvariantCultureIgnoreCase);

            using (XmlTextReader reader = new XmlTextReader(File.OpenRead(settingsPath))) {
                // With a null resolver, the reader does not fetch external DTDs or entities that
                // the file refers to.
                reader.XmlResolver = null;
                // The reader is placed on the root element, so the loop below visits its children.
                // Each section handler returns after consuming its own end tag, so the next
                // EndElement seen here is the root's end tag.
                reader.MoveToContent();

                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        switch (reader.Name) {
                            case "Processes":
                                _LoadProcesses(reader);
                                break;
                            case "Filesystem":
                                _LoadSettings(
                                    host,
                                    envStats,
                                    reader,
                                    hshExcludePaths,
                                    this.FileIsolationOverrides,
                                    SnapshotSettings.FileIsolationAttribute,
                                    SnapshotSettings.FilePatternAttribute,
                                    SnapshotSettings._ValidFileIsolations,
                                    _AllOrNothingRoots,
                                    _AllOrNothingRootExceptions,
                                    FileRoots,
                                    _ExpandFilePath,
                                    _GetPatternMatchedFiles
                                );
                                break;
                            case "Registry":
                                _LoadSettings(
                                    host,
                                    envStats,
                                    reader,
                                    hshExcludePaths,
                                    this.RegistryIsolationOverrides,
                                    SnapshotSettings.ValueIsolationAttribute,
                                    SnapshotSettings.ValuePatternAttribute,
                                    null,
                                    _AllOrNothingRoots,
                                    _AllOrNothingRootExceptions,
                                    RegistryRoots,
                                    _ExpandRegPath,
                                    _GetPatternMatchedReg
                                );
                                break;
                            default:
                                reader.Skip();
                                break;
                        }
                    } else if (
                        reader.NodeType == XmlNodeType.EndElement
                    ) {
                        break;
                    }
                }
            }

            // SnapIEMode adds four inclusive all-or-nothing roots, for the Internet Explorer
            // registry keys and profile folders. It also drops every pending include or exclude
            // whose path contains "\internet explorer", so those rules are not applied. A root
            // already declared in the file keeps its original flag, because _AddAllOrNothingRoot
            // never overwrites an entry.
            Boolean fSnapIEMode = Persistence.GetBool("SnapIEMode", false);
            if (fSnapIEMode) {
                _logger.Trace(LogManager.TraceLevel.Info, "Adding SnapIEMode settings");
                _AddAllOrNothingRoot(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer", true, _AllOrNothingRoots);
                _AddAllOrNothingRoot(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer", true, _AllOrNothingRoots);
                _AddAllOrNothingRoot(Path.Combine(PathReplacer.GetSpecialFolder(SpecialFolder.AppData, false), @"Internet Explorer"), true, _AllOrNothingRoots);
                _AddAllOrNothingRoot(Path.Combine(PathReplacer.GetSpecialFolder(SpecialFolder.AppDataLocal, false), @"Internet Explorer"), true, _AllOrNothingRoots);

                List<String> lstIEExcludes = new List<String>();
                // Matching keys are collected first and removed afterwards, so the dictionary is
                // not changed while its keys are being walked.
                hshExcludePaths.Keys.ToList().ForEach(p => {
                    if (p.ToLowerInvariant().Contains("\\internet explorer")) lstIEExcludes.Add(p);
                });
                lstIEExcludes.ForEach(p => hshExcludePaths.Remove(p));
            }

            // An excluded path that some Include also named is stored as true, so it is left out
            // here.
            foreach (KeyValuePair<String, Boolean> exclude in hshExcludePaths) {
                if (!exclude.Value) this.ExcludedPaths.Add(exclude.Key);
            }
        }

        /// <summary>
        /// Reads Process children until the Processes end tag. A name containing * becomes a
        /// case-insensitive regex with each * replaced by ".*"; any other name is added to the
        /// exact-name set. Other child elements are skipped.
        /// </summary>
        private void _LoadProcesses(XmlTextReader reader) {
            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    if (reader.Name == "Process") {
                        String processName = reader.GetAttribute("name");
                        if (processName.Contains("*")) {
                            String regexp = processName.Replace("*", ".*");
                            _ExcludedProcessesPatterns.Add(new Regex(regexp, RegexOptions.IgnoreCase | RegexOptions.Compiled));
                        } else if (!_ExcludedProcesses.Contains(processName)) {
                            _ExcludedProcesses.Add(processName);
                        }
                    } else {
                        reader.Skip();
                    }
                } else if (reader.NodeType == XmlNodeType.EndElement) {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the children of one Filesystem or Registry element until its end tag. The results
        /// go into the collections passed in, and the per-section delegates and attribute names
        /// decide how paths are expanded and which attributes are read.
        /// </summary>
        private static void _LoadSettings(
            IHost host, 
            EnvironmentStats envStats,
            XmlTextReader reader,
            Dictionary<String, Boolean> hshExcludePaths,
            Dictionary<String, IsolationOverride> hshIsolationOverrides,
            String sItemIsolationAttribute,
            String sItemPatternAttribute,
            VirtualNodeIsolation[] validItemIsolations,
            Dictionary<String, Boolean> hshAllOrNothingRoots,
            CaseInsensativeHashSet hshAllOrNothingExceptions,
            List<String> lstRoots,
            NormalizePath pathNormalizer,
            GetMatchingItems matcher
        ) {
            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    String sElement = reader.Name;
                    switch (sElement) {
                        case "Root": {
                            // The Root path is stored as written, without going through
                            // pathNormalizer.
                            String sPath = reader.GetAttribute("path");
                            lstRoots.Add(sPath);

                            // For roots, wow64If defaults to false. When it is true on a non-x86
                            // machine, the unWowitized form is added too, unless the list already
                            // holds it.
                            Boolean fWow64If = Boolean.Parse(reader.GetAttribute("wow64If") ?? "false");
                            if (fWow64If && envStats.Architecture != OSArchitecture.x86) {
                                String sUW64File = PathReplacer.UnWowitizeFileSymbols(sPath);
                                if (!lstRoots.Contains(sUW64File)) lstRoots.Add(sUW64File);
                            }
                        } break;
                        case "AllOrNothing": {
                            _LoadAllOrNothingRoot(reader, hshAllOrNothingRoots, hshAllOrNothingExceptions, pathNormalizer);
                        } break;
                        case "Isolation": {
                            String sActualPath = reader.GetAttribute("path");
                            String sItemPattern = reader.GetAttribute(sItemPatternAttribute);
                            // Example: path "C:\App\" with pattern "*.config" gives the key
                            // "C:\App\*.config"; with no pattern the key is just the path.
                            String sOverrideKey = (String.IsNullOrEmpty(sItemPattern) ? sActualPath : sActualPath.TrimEnd('\\') + '\\' + sItemPattern);

                            IsolationOverride isolationOverride;
                            // Repeated Isolation elements with the same key merge: attributes
                            // given later overwrite earlier ones, and attributes left out keep
                            // their earlier values.
                            if (!hshIsolationOverrides.TryGetValue(sOverrideKey, out isolationOverride)) {
                                isolationOverride = new IsolationOverride();
                                isolationOverride.Path = sActualPath;
                            }

                            if (!String.IsNullOrEmpty(sItemPattern)) {
                                // A pattern is matched against item names only, so a backslash in
                                // it is rejected.
                                if (sItemPattern.IndexOf('\\') >= 0) throw new FormatException(String.Format(
                                    "{0}=\"{1}\" on <Isolation path=\"{2}\" /> must be a name pattern such as *.config, not a path", sItemPatternAttribute, sItemPattern, sActualPath
                                ));

                                isolationOverride.ItemPattern = _CreatePathPattern(sItemPattern);
                            }

                            String sContainerIsolation = reader.GetAttribute("isolation");
                            if (!String.IsNullOrEmpty(sContainerIsolation)) {
                                // Container isolation is parsed with no list of allowed values, so
                                // any VirtualNodeIsolation name is accepted.
                                isolationOverride.ContainerIsolation = _ParseIsolation(sContainerIsolation, sActualPath, "isolation", null);
                            }

                            String sItemIsolation = reader.GetAttribute(sItemIsolationAttribute);
                            if (!String.IsNullOrEmpty(sItemIsolation)) {
                                isolationOverride.ItemIsolation = _ParseIsolation(sItemIsolation, sActualPath, sItemIsolationAttribute, validItemIsolations);
                            }

                            // These checks run on the merged override, so an attribute supplied by
                            // an earlier element with the same key also satisfies them.
                            if (!isolationOverride.ContainerIsolation.HasValue && !isolationOverride.ItemIsolation.HasValue) {
                                throw new FormatException(String.Format(
                                    "<Isolation path=\"{0}\" /> must specify an \"isolation\" and/or a \"{1}\" attribute", sActualPath, sItemIsolationAttribute
                                ));
                            }

                            // A pattern only narrows item isolation, so a pattern with no item
                            // isolation has nothing to apply to.
                            if (isolationOverride.ItemPattern != null && !isolationOverride.ItemIsolation.HasValue) {
                                throw new FormatException(String.Format(
                                    "<Isolation path=\"{0}\" {1}=\"{2}\" /> requires a \"{3}\" attribute for the pattern to apply to", sActualPath, sItemPatternAttribute, sItemPattern, sItemIsolationAttribute
                                ));
                            }

                            hshIsolationOverrides[sOverrideKey] = isolationOverride;
                        } break;
                        case "Include":
                        case "Exclude": {
                            String sPath = reader.GetAttribute("path");

                            // Unlike Root, wow64If defaults to true here. On non-x86 machines the
                            // WoW64 variant is added before the plain path, and both go through
                            // the same include and exclude rules.
                            Boolean fWow64If = Boolean.Parse(reader.GetAttribute("wow64If") ?? "true");
                            Boolean fInclude = (reader.Name == "Include");

                            if (fWow64If && envStats.Architecture != OSArchitecture.x86) {
                                _AddPaths(host, pathNormalizer(sPath, true), fInclude, hshExcludePaths, matcher);
                            }

                            _AddPaths(host, pathNormalizer(sPath, false), fInclude, hshExcludePaths, matcher);
                        } break;
                        default:
                            reader.Skip();
                            break;
                    }
                } else if (reader.NodeType == XmlNodeType.EndElement) {
                    break;
                }
            }
        }

        /// <summary>
        /// Parses the value as an enum name without regard to case. A parse failure becomes a
        /// FormatException that names the attribute and the path. When validValues is given, the
        /// result must appear in it, and the error message lists the supported values.
        /// </summary>
        private static VirtualNodeIsolation _ParseIsolation(String value, String path, String sAttribute, VirtualNodeIsolation[] validValues) {
            VirtualNodeIsolation userIsolation;
            try {
                userIsolation = (VirtualNodeIsolation) Enum.Parse(typeof(VirtualNodeIsolation), value, true);
            } catch (ArgumentException) {
                throw new FormatException(String.Format("Unrecognized {0}=\"{1}\" on <Isolation path=\"{2}\" />", sAttribute, value, path));
            }

            if (validValues != null && Array.IndexOf(validValues, userIsolation) < 0) {
                throw new FormatException(String.Format(
                    "{0}=\"{1}\" on <Isolation path=\"{2}\" /> is not supported.  Supported values are: {3}", 
                    sAttribute, value, path, 
                    String.Join(", ", validValues.Select(v => v.ToString()).ToArray())
                ));
            }

            return userIsolation;
        }

        /// <summary>
        /// Only the final segment is treated as a wildcard pattern, and it is expanded against what
        /// the host finds now. A path without * is added as written, whether or not it exists.
        /// </summary>
        private static void _AddPaths(IHost host, String value, Boolean include, Dictionary<String, Boolean> hshPaths, GetMatchingItems getMatching) {
            String sFilename = LongFile.GetFileName(value);
            if (sFilename.Contains("*")) {
                String sParentPath = LongFile.GetDirectoryName(value);

                // A parent of "C:" (as for "C:\*.tmp") becomes "C:\", so the enumeration lists the
                // drive root.
                if (sParentPath.Length == 2) sParentPath += @"\";

                foreach (String sPath in getMatching(host, sParentPath, sFilename)) {
                    _AddPath(sPath, include, hshPaths);
                }
            } else {
                _AddPath(value, include, hshPaths);
            }
        }

        /// <summary>
        /// Example: Exclude X then Include X leaves X as true; Include X then Exclude X also leaves
        /// it true.
        /// </summary>
        private static void _AddPath(String sPath, Boolean include, Dictionary<String, Boolean> hshPaths) {
            if (include) {
                hshPaths.Remove(sPath);
                hshPaths.Add(sPath, true);
            } else {
                // In snapshot scenarios, explicit inclusions have precedence over everything
                if (!hshPaths.ContainsKey(sPath)) hshPaths.Add(sPath, false);
            }
        }

        /// <summary>
        /// Reads the path, the wow64If flag (default true), the inclusive flag (default false) and
        /// any nested Exception names. Each root is registered together with its exceptions, which
        /// become root + '\' + name. Here the WoW64 variant depends on Util.IsRunning64Bit rather
        /// than on envStats, and it is registered before the plain path.
        /// </summary>
        private static void _LoadAllOrNothingRoot(XmlTextReader reader, Dictionary<String, Boolean> hshAllOrNothingRoots, CaseInsensativeHashSet hshAllOrNothingExceptions, NormalizePath pathNormalizer) {
            String sPath = reader.GetAttribute("path");
            Boolean fWow64If = Boolean.Parse(reader.GetAttribute("wow64If") ?? "true");
            Boolean fInclusive = Boolean.Parse(reader.GetAttribute("inclusive") ?? "false");
            List<String> lstExceptionNames = new List<String>();
            // An empty element has no end tag, so reading on here would consume the parent's
            // children.
            if (!reader.IsEmptyElement) {
                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        if (reader.Name == "Exception") {
                            String sName = reader.GetAttribute("name");
                            lstExceptionNames.Add(sName);
                        } else {
                            reader.Skip();
                        }
                    } else if (reader.NodeType == XmlNodeType.EndElement) {
                        break;
                    }
                }
            }
            if (fWow64If && Util.IsRunning64Bit) {
                String sRoot = pathNormalizer(sPath, true);
                _AddAllOrNothingRoot(sRoot, fInclusive, hshAllOrNothingRoots);
                foreach (String name in lstExceptionNames) {
                    _AddAllOrNothingException(Path.Combine(sRoot, name), hshAllOrNothingExceptions);
                }
            }
            {
                String sRoot = pathNormalizer(sPath, false);
                _AddAllOrNothingRoot(sRoot, fInclusive, hshAllOrNothingRoots);
                foreach (String name in lstExceptionNames) {
                    _AddAllOrNothingException(Path.Combine(sRoot, name), hshAllOrNothingExceptions);
                }
            }
        }

        private static void _AddAllOrNothingException(String sPath, CaseInsensativeHashSet hshAllOrNothingExceptions) {
            if (!hshAllOrNothingExceptions.Contains(sPath)) {
                hshAllOrNothingExceptions.Add(sPath);
            }
        }

        /// <summary>
        /// Directories are listed before files. Because of yield, the host is queried only when
        /// _AddPaths iterates the results.
        /// </summary>
        private static IEnumerable<String> _GetPatternMatchedFiles(IHost host, String parentPath, String pattern) {
            Regex regexpPattern = _CreatePathPattern(pattern);
            foreach (String subDir in host.GetDirectories(parentPath)) {
                if (regexpPattern.IsMatch(LongFile.GetFileName(subDir))) yield return subDir;
            }
            foreach (String file in host.GetFiles(parentPath)) {
                if (regexpPattern.IsMatch(LongFile.GetFileName(file))) yield return file;
            }
        }

        /// <summary>
        /// Escapes the pattern, then restores * as ".*" and ? as "."; the result is anchored and
        /// ignores case. Example: "*.config" becomes "^.*\.config$", which matches "App.CONFIG" but
        /// not "app.configx".
        /// </summary>
        private static Regex _CreatePathPattern(String pattern) {
            return new Regex(
                '^' + Regex.Escape(pattern)
                    .Replace(@"\*", ".*")
                    .Replace(@"\?", ".")
                + '$'
            , RegexOptions.IgnoreCase);
        }

        private static String _ExpandFilePath(String sRawExclude, Boolean fMakeWow64Path) {
            String sExpandedPath = (fMakeWow64Path ? PathReplacer.UnWowitizeFileSymbols(sRawExclude) : sRawExclude);
            return (
                PathReplacer.RevertPath(sExpandedPath, false).Replace("@PUBLISHER@", AppSettings.Publisher)
            );
        }

        private IEnumerable<String> _GetPatternMatchedReg(IHost host, String parentPath, String pattern) {
            Regex regexpPattern = _CreatePathPattern(pattern);
            // The host may return null for subkeys or values, and that is treated as an empty
            // list. Subkeys are listed before values, each as parentPath + '\' + name.
            IEnumerable<String> subKeyNames = host.GetSubKeyNames(parentPath);

            if (subKeyNames != null) foreach (String subKey in subKeyNames) {
                if (regexpPattern.IsMatch(subKey)) yield return parentPath + '\\' + subKey;
            }
            IEnumerable<HostValue> values = host.GetValues(parentPath);
            if (values != null) foreach (HostValue value in values) {
                if (regexpPattern.IsMatch(value.Name)) yield return parentPath + '\\' + value.Name;
            }
        }

        private static String _ExpandRegPath(String sRawExclude, Boolean fMakeWow64Path) {
            String sValidatedExclude = (fMakeWow64Path ? PathReplacer.WowitizeRegPathNaive(sRawExclude) : sRawExclude);
            return (sValidatedExclude.Replace("@PUBLISHER@", AppSettings.Publisher));
        }

        /// <summary>
        /// Each section reads its item isolation and item pattern from its own attribute names,
        /// which _LoadSettings receives as parameters.
        /// </summary>
        private const String FileIsolationAttribute = "fileIsolation";
        private const String ValueIsolationAttribute = "valueIsolation";

        private const String FilePatternAttribute = "filePattern";
        private const String ValuePatternAttribute = "valuePattern";

        /// <summary>
        /// Looks under LocalApplicationData\publisher for folders named "productName N" and returns
        /// the settings file from the one with the highest N that holds it. Example: if "Prod 3"
        /// and "Prod 12" both hold the file, "Prod 12" wins, because N is compared as a number.
        /// Returns null when the publisher folder is missing or no folder qualifies.
        /// </summary>
        private static String _FindVersionedSettingsFile(String publisher, String productName, String filename) {
            String productFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), publisher);
            if (!Directory.Exists(productFolder)) return null;

            Int32 latestVersion = -1;
            String latestPath = null;
            foreach (String folder in Directory.GetDirectories(productFolder, productName + " *")) {
                Int32 folderVersion;
                // A folder whose suffix is not an integer is ignored, and so is a higher-numbered
                // folder that lacks the file.
                if (Int32.TryParse(Path.GetFileName(folder).Substring(productName.Length).Trim(), out folderVersion) && folderVersion > latestVersion) {
                    var testPath = Path.Combine(folder, filename);
                    if (File.Exists(testPath)) {
                        latestVersion = folderVersion;
                        latestPath = testPath;
                    }
                }
            }

            return latestPath;
        }

        /// <summary>
        /// When a path is added more than once, the first inclusive flag wins and later ones are
        /// ignored.
        /// </summary>
        private static void _AddAllOrNothingRoot(String sPath, Boolean fInclusive, Dictionary<String, Boolean> hshAllOrNothingRoots) {
            if (!hshAllOrNothingRoots.ContainsKey(sPath)) {
                hshAllOrNothingRoots.Add(sPath, fInclusive);
            }
        }
    }
}
