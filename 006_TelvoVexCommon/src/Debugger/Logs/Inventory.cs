/*
 * Reads a trace log line by line, keeps the lines that pass the caller's regex filters, and groups
 * recognized function-call traces by the resource path they touched. For each path it counts
 * status codes and collects any loaded versions. The process architecture comes from the first
 * "Virtual Environment is 32/64bit" log line, and lines read before that line are parsed as
 * 64-bit. When a configuration file is given, each path is matched against every configuration
 * layer's registry or filesystem nodes on its first sighting to record its isolation. Lines that
 * look like traces but lack a needed attribute or status are kept as problem traces. WriteReport
 * writes the result to a text file, and LogInventoryPath supports equality and difference strings
 * for comparing entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PelvaZa.Config;

namespace TelvoVex.Common.Debugger.Logs
{
    /// <summary>
    /// Only Create builds an instance; all properties are set once there.
    /// </summary>
    public class Inventory
    {
        public string LogPath { get; private set; }
        /// <summary>
        /// Holds one entry per distinct path, merged case-insensitively.
        /// </summary>
        public List<LogInventoryPath> Paths { get; private set; }
        /// <summary>
        /// Holds raw log lines, in read order, that matched a function trace but could not be fully
        /// parsed.
        /// </summary>
        public List<string> ProblemTraces { get; private set; }
        /// <summary>
        /// False both for a 64-bit log and for a log with no architecture line at all.
        /// </summary>
        public bool X86Process { get; private set; }
        /// <summary>
        /// True only when Create got a non-empty configuration path, so isolations were looked up.
        /// </summary>
        public bool IncludesIsolationSettings { get; private set; }

        private Inventory(string logPath, bool x86Process, bool includesIsolation, List<LogInventoryPath> paths, List<string> problemTraces)
        {
            LogPath = logPath;
            Paths = paths;
            ProblemTraces = problemTraces;
            X86Process = x86Process;
            IncludesIsolationSettings = includesIsolation;
        }

        /// <summary>
        /// Opens the log with FileShare.ReadWrite, so a log another process still has open for
        /// writing can be read. The configuration is loaded before any line is parsed, because
        /// isolations are computed as each path is first seen. A cancellation throws
        /// OperationCanceledException, and no partial inventory is returned.
        /// </summary>
        public static Inventory Create(string logPath, string configPath, IEnumerable<Regex> filters, CancellationToken cancelToken)
        {
            // A null filter set is replaced by an empty one, so Filter.MatchLine always gets a
            // non-null sequence.
            if (filters == null)
                filters = new Regex[] { };

            List<string> problemTraces = new List<string>();
            // Keys ignore case, so "C:\A" and "c:\a" are merged into the entry created by
            // whichever appears first.
            Dictionary<string, LogInventoryPath> paths = new Dictionary<string, LogInventoryPath>(StringComparer.OrdinalIgnoreCase);
            // Null means no architecture line has been seen yet; the first match fixes the value
            // and later matches are not checked.
            bool? x86 = null;

            int iterationCount = 0;
            bool configIncluded = !string.IsNullOrEmpty(configPath);
            // The Configuration is created and disposed even when no configuration path was given;
            // it is simply never loaded then.
            using (Configuration config = new Configuration())
            using (StreamReader reader = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                if (configIncluded)
                    config.Load(configPath);

                while (!reader.EndOfStream)
                {
                    if ((iterationCount++ % 100) == 0)
                        cancelToken.ThrowIfCancellationRequested();

                    string line = reader.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Check if this is a "virtual environment is x-bit" line
                        if (x86 == null)
                        {
                            // Group 1 is "32" or "64"; any other value cannot match the pattern.
                            Match archMatch = _regexArch.Match(line);
                            if (archMatch.Success)
                                x86 = archMatch.Groups[1].Value == "32";
                        }

                        // Filter all lines first
                        if (Filter.MatchLine(line, filters))
                            _ParseFunctionTraceIf(line, paths, problemTraces, configIncluded ? config : null, x86 ?? false);
                    }
                }
            }

            return new Inventory(logPath, x86 ?? false, configIncluded, paths.Values.ToList(), problemTraces);
        }

        /// <summary>
        /// Returns false only when the line is not a function trace. Lines that are dropped or
        /// recorded as problem traces still return true.
        /// </summary>
        private static bool _ParseFunctionTraceIf(string line, Dictionary<string, LogInventoryPath> paths, List<string> problemTraces, Configuration config, bool x86Proc)
        {
            Match funcMatch = _regexFunc.Match(line);
            if (!funcMatch.Success)
                return false;

            // The name is lowercased so the lowercase case labels match whatever casing the log
            // uses.
            string funcName = funcMatch.Groups[1].Value.ToLower();

            string path;
            Version v = null;
            switch (funcName)
            {
                // DLL handle lookups are keyed by the name attribute rather than by a path.
                case "ldrgetdllhandle":
                    if (!_GetName(line, out path))
                    {
                        problemTraces.Add(line);
                        return true;
                    }
                    break;
                // Window-class functions are keyed by the class name with a "window-class:"
                // prefix, which keeps them apart from file and registry keys in the same
                // dictionary.
                case "createwindowexw":
                case "createwindowexa":
                case "getclassinfoexw":
                case "getclassinfoexa":
                case "registerclassw":
                case "registerclassa":
                case "registerclassexw":
                case "registerclassexa":
                case "createwindoww":
                case "createwindowa":
                case "getclassinfow":
                case "getclassinfoa":
                case "findwindoww":
                case "findwindowa":
                    if (!_GetName(line, out path))
                    {
                        problemTraces.Add(line);
                        return true;
                    }
                    path = "window-class:" + path;
                    break;
                // Registry value queries are keyed by key path plus value name. For example,
                // path:"\REGISTRY\MACHINE\Software\X" with name:"" becomes
                // "\REGISTRY\MACHINE\Software\X\(default)".
                case "ntqueryvaluekey":
                    string valueName;
                    if (!_GetPath(line, out path) || !_GetName(line, out valueName))
                    {
                        problemTraces.Add(line);
                        return true;
                    }
                    if (string.IsNullOrEmpty(valueName))
                        valueName = "(default)";
                    path = path + "\\" + valueName;
                    break;
                // The file name is optional here; when no name attribute is present, _GetName
                // leaves filename empty and the directory path alone is used.
                case "ntquerydirectoryfile":
                    if (!_GetPath(line, out path))
                    {
                        problemTraces.Add(line);
                        return true;
                    }
                    string filename;
                    _GetName(line, out filename);
                    if (!string.IsNullOrEmpty(filename))
                        path = path + "\\" + filename;
                    break;
                // The version is optional. v stays null when the attribute is missing or cannot be
                // parsed, and then no version is added.
                case "ldrloaddll":
                    if (!_GetPath(line, out path))
                    {
                        problemTraces.Add(line);
                        return true;
                    }
                    _GetVersion(line, out v);
                    break;
                // Any other function is keyed by its path or module attribute. A line with neither
                // is dropped silently, unless it still contains " path:" (for example an unquoted
                // value), in which case it is kept as a problem.
                default:
                    if (!_GetPath(line, out path))
                    {
                        if (line.IndexOf(" path:", StringComparison.OrdinalIgnoreCase) >= 0)
                            problemTraces.Add(line);
                        return true;
                    }
                    break;
            }
            // An attribute that is present but empty, such as path:"", drops the line without
            // recording a problem.
            if (string.IsNullOrEmpty(path))
                return true;

            // A trace without a status: or gle: hex value is recorded as a problem and adds
            // nothing to the inventory.
            uint statusCode;
            if (!_GetStatusCode(line, out statusCode))
            {
                problemTraces.Add(line);
                return true;
            }

            // Isolations are computed only when a path is first seen, using the architecture known
            // at that moment; later sightings reuse them.
            LogInventoryPath item;
            if (!paths.TryGetValue(path, out item))
                item = new LogInventoryPath(path, config != null
                    ? _GetIsolation(path, config, x86Proc)
                    : Enumerable.Empty<LogInventoryPathIsolation>());

            item.AddStatusCode(statusCode);

            if (v != null)
                item.AddVersion(v);

            // This stores a newly created entry. For an existing entry it writes back the same
            // object that was already updated.
            paths[path] = item;

            return true;
        }

        /// <summary>
        /// Registry paths are those starting with \registry\ in any case; every other path is
        /// treated as a filesystem path.
        /// </summary>
        private static IEnumerable<LogInventoryPathIsolation> _GetIsolation(string path, Configuration config, bool x86)
        {
            List<LogInventoryPathIsolation> foundIso = new List<LogInventoryPathIsolation>();
            if (path.StartsWith(@"\registry\", StringComparison.OrdinalIgnoreCase))
            {
                // The log stores registry path in a virtual format
                // Convert to physical registry format
                bool isWow64;
                // Converts the log's form to the configuration's registry form; isWow64 reports
                // whether 32-bit redirection changed the path.
                string regPath = _ReplaceRegistryPath(path, x86, out isWow64);
                foreach (Layer layer in config.Layers)
                    _AddIsolationIf(foundIso, regPath, layer.Registry, isWow64);

                // Both the redirected view and the unredirected view can apply to a 32-bit
                // process, so both are looked up.
                if (x86 && isWow64)
                {
                    // If this is a 32-bit process and the registry path is wow64 redirected, 
                    // also fetch isolations for the direct 32-bit registry path

                    List<LogInventoryPathIsolation> foundIso32 = new List<LogInventoryPathIsolation>();
                    // Passing false skips redirection and resets isWow64 to false, giving the
                    // plain path.
                    regPath = _ReplaceRegistryPath(path, false, out isWow64);
                    foreach (Layer layer in config.Layers)
                        _AddIsolationIf(foundIso32, regPath, layer.Registry, false);

                    // The unredirected matches are appended without comparing depth against the
                    // redirected ones, so the result can hold entries of different depths.
                    foundIso.AddRange(foundIso32);
                }
            }
            else
            {
                // Filesystem matches are always flagged as not wow64-redirected.
                bool isWow64 = false;
                string filePath = PathReplacer.ReplacePath(path);
                foreach (Layer layer in config.Layers)
                    _AddIsolationIf(foundIso, filePath, layer.Filesystem, isWow64);
            }

            return foundIso;
        }

        /// <summary>
        /// Across layers, keeps only the matches with the greatest Depth. Ties are all kept, and a
        /// deeper match replaces everything gathered so far. For example, depths arriving as 3, 5,
        /// 5, 2 leave two entries of depth 5.
        /// </summary>
        private static void _AddIsolationIf(List<LogInventoryPathIsolation> isos, string path, VirtualSubsystem subsystem, bool isWow64)
        {
            LogInventoryPathIsolation iso = _GetIsolation(path, subsystem, isWow64);
            if (iso != null)
            {
                // Only use the least deep isolations
                if (isos.Count == 0 || isos.First().Depth == iso.Depth)
                    isos.Add(iso);
                else if (isos.First().Depth < iso.Depth)
                {
                    isos.Clear();
                    isos.Add(iso);
                }
            }
        }

        /// <summary>
        /// Walks up the path until a subsystem node exists. For "a\b\c" it tries "a\b\c", then
        /// "a\b", then "a", and returns null if none exists. Depth is the backslash count of the
        /// matched prefix, so a match at "a\b" has depth 1.
        /// </summary>
        private static LogInventoryPathIsolation _GetIsolation(string path, VirtualSubsystem subsystem, bool isWow64)
        {
            while (true)
            {
                VirtualNode node = subsystem.GetNode(path);
                if (node != null)
                    return new LogInventoryPathIsolation(node.Isolation, path.Where(c => (c == '\\')).Count(), isWow64);

                int index = path.LastIndexOf('\\');
                if (index < 0)
                    return null;

                path = path.Substring(0, index);
            }
        }

        private static string _ReplaceRegistryPath(string path, bool x86, out bool isWow64)
        {
            isWow64 = false;

            path = path.Substring(@"\registry\".Length);

            if (path.StartsWith("machine", StringComparison.OrdinalIgnoreCase))
                path = @"HKEY_LOCAL_MACHINE" + path.Substring("machine".Length);
            else if (path.StartsWith("user", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring("user".Length);
                path = path.TrimStart(new char[] { '\\' });
                // With no further backslash, as in "user\S", the whole path is just the hive root.
                int index = path.IndexOf(@"\");
                if (index < 0)
                    path = @"HKEY_CURRENT_USER";
                else
                    path = @"HKEY_CURRENT_USER" + path.Substring(index);
            }

            // Only a 32-bit process is redirected; isWow64 is true when the redirected path
            // differs from the input, ignoring case.
            if (x86)
            {
                string wowitizedPath = PathReplacer.WowitizeRegPathNaive(path);
                isWow64 = !wowitizedPath.Equals(path, StringComparison.OrdinalIgnoreCase);
                path = wowitizedPath;
            }

            // The final conversion applies to every path, redirected or not.
            path = PathReplacer.GetVirtualRegPathFromNative(path);

            return path;
        }

        /// <summary>
        /// Creates or overwrites the file at path. The header is the log path, the bitness and a
        /// blank line, followed by either one flat section or grouped sections, and then any
        /// problem traces.
        /// </summary>
        public void WriteReport(string path, bool flatList, bool includeStatusCounts)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine(LogPath);
                writer.WriteLine("{0}bit process", X86Process ? "32" : "64");
                writer.WriteLine();

                if (flatList)
                {
                    writer.WriteLine("Paths:");
                    _WritePaths(writer, Paths, includeStatusCounts);
                }
                else
                {
                    // HasError is true once any nonzero code has been seen, so a path that both
                    // succeeded and failed is listed under errors.
                    List<LogInventoryPath> successPaths = new List<LogInventoryPath>();
                    List<LogInventoryPath> errorPaths = new List<LogInventoryPath>();

                    foreach (LogInventoryPath item in Paths)
                    {
                        if (!item.HasError)
                            successPaths.Add(item);
                        else
                            errorPaths.Add(item);
                    }

                    // A path whose nonzero code occurred at least 25 times is listed under Common
                    // Error Paths and again under Error Paths. For example, 0xc0000034 seen 30
                    // times on one path puts it in both sections.
                    if (errorPaths.Any())
                    {
                        // Check if there's a common error(file not found/registry) and write a separate list
                        List<LogInventoryPath> commonErrorPaths = new List<LogInventoryPath>();
                        foreach (LogInventoryPath item in errorPaths)
                        {
                            foreach (LogPathStatusCode code in item.StatusCodes)
                            {
                                // Code 0 is excluded, so frequent successes never make a path a
                                // common error.
                                if (code.Code != 0 && code.Count >= 25)
                                {
                                    commonErrorPaths.Add(item);
                                    break;
                                }
                            }
                        }

                        if (commonErrorPaths.Any())
                        {
                            writer.WriteLine("Common Error Paths:");
                            _WritePaths(writer, commonErrorPaths, includeStatusCounts);
                        }

                        writer.WriteLine("Error Paths:");
                        _WritePaths(writer, errorPaths, includeStatusCounts);
                    }

                    if (successPaths.Any())
                    {
                        writer.WriteLine("Success Paths:");
                        _WritePaths(writer, successPaths, includeStatusCounts);
                    }
                }

                // Problem traces are written verbatim, in the order they were read.
                if (ProblemTraces.Any())
                {
                    writer.WriteLine("Problem traces:");
                    foreach (string trace in ProblemTraces)
                        writer.WriteLine(trace);
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Entries are sorted by lowercased path. Each entry is written as its path line with
        /// optional ": versions", then an indented line of isolations, then one indented line per
        /// status code. Codes are printed in lowercase hex without padding; for example, code
        /// 0xC0000034 seen 3 times prints "    0xc0000034 (3)" when counts are included.
        /// </summary>
        private void _WritePaths(StreamWriter writer, IEnumerable<LogInventoryPath> paths, bool includeStatusCounts)
        {
            foreach (LogInventoryPath item in paths.OrderBy(v => v.Path.ToLower()))
            {
                writer.Write(item);
                if (item.Versions.Any())
                    writer.Write(": {0}", string.Join(", ", item.Versions));
                writer.WriteLine();

                if (item.Isolations.Any())
                {
                    writer.Write("    ");
                    bool firstLine = true;
                    foreach (LogInventoryPathIsolation iso in item.Isolations)
                    {
                        if (!firstLine)
                            writer.Write(", ");
                        firstLine = false;

                        writer.Write("{0} ({1}{2})",
                            iso.Iso,
                            iso.Depth,
                            iso.Wow64Redirected ? ", wow64" : ""
                        );
                    }
                    writer.WriteLine();
                }

                foreach (LogPathStatusCode code in item.StatusCodes)
                {
                    writer.Write("    0x{0}", code.Code.ToString("x"));
                    if (includeStatusCounts)
                        writer.Write(" ({0})", code.Count);
                    writer.WriteLine();
                }
            }
            writer.WriteLine();
        }

        /// <summary>
        /// Prefers the path attribute over module. It returns true with an empty string when the
        /// quoted value is empty, and callers drop such lines.
        /// </summary>
        private static bool _GetPath(string line, out string path)
        {
            path = string.Empty;
            Match match = _regexPath.Match(line);
            if (match.Success)
                path = match.Groups[2].Value;
            else
            {
                match = _regexModule.Match(line);
                if (match.Success)
                    path = match.Groups[2].Value;
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The unanchored pattern takes the first quoted value after any text ending in "name:",
        /// such as classname: or name:. It returns true with an empty name for name:"".
        /// </summary>
        private static bool _GetName(string line, out string name)
        {
            name = string.Empty;
            Match match = _regexName.Match(line);
            if (!match.Success)
                return false;
            name = match.Groups[2].Value;
            return true;
        }
                
        /// <summary>
        /// Parses the hex digits as unsigned. The pattern accepts letters beyond f, and such a
        /// value, or one longer than eight digits, makes Convert throw out of Create.
        /// </summary>
        private static bool _GetStatusCode(string line, out uint statusCode)
        {
            statusCode = 0;
            Match match = _regexStatus.Match(line);
            if (!match.Success)
                return false;
            statusCode = Convert.ToUInt32(match.Groups[2].Value, 16);
            return true;
        }

        /// <summary>
        /// Returns false and leaves version null when the attribute is missing or Version.TryParse
        /// rejects the text.
        /// </summary>
        private static bool _GetVersion(string line, out Version version)
        {
            version = null;
            Match match = _regexVersion.Match(line);
            if (!match.Success)
                return false;
            return Version.TryParse(match.Groups[1].Value, out version);
        }

        /// <summary>
        /// A line counts as a function trace only when ", status:" or ", ret:" directly follows the
        /// function name.
        /// </summary>
        private static Regex _regexFunc = new Regex(@"func\:([_a-z0-9]+), (status|ret):", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex _regexPath = new Regex(@"(path)\:""([^""]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex _regexModule = new Regex(@"(module)\:""([^""]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex _regexName = new Regex(@"(class)?name\:""([^""]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex _regexStatus = new Regex(@"(status|gle)\:0x([a-z0-9]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex _regexVersion = new Regex(@"version\:""([^""]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches only the exact log message, in any letter case, and captures the bit width.
        /// </summary>
        private static Regex _regexArch = new Regex(@"log:""Virtual Environment is (32|64)bit""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Value equality over all three fields lets LogInventoryPath compare isolation lists by
    /// content.
    /// </summary>
    public class LogInventoryPathIsolation
    {
        public VirtualNodeIsolation Iso { get; private set; }
        public int Depth { get; private set; }
        public bool Wow64Redirected { get; private set; }

        public LogInventoryPathIsolation(VirtualNodeIsolation iso, int depth, bool isWow64)
        {
            Iso = iso;
            Depth = depth;
            Wow64Redirected = isWow64;
        }

        public override int GetHashCode()
        {
            return Iso.GetHashCode() ^ Depth.GetHashCode() ^ Wow64Redirected.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            LogInventoryPathIsolation item = obj as LogInventoryPathIsolation;
            if (item == null)
                return false;
            return Iso == item.Iso && Depth == item.Depth && Wow64Redirected == item.Wow64Redirected;
        }
    }

    /// <summary>
    /// Equality and hash use only the code, so comparisons of status-code lists ignore how often
    /// each code occurred.
    /// </summary>
    public class LogPathStatusCode
    {
        public uint Code { get; private set; }
        public int Count { get; private set; }

        public LogPathStatusCode(uint code)
        {
            Code = code;
            // The count starts at zero, and AddStatusCode increments it right after creation, so
            // every stored code has a count of at least 1.
            Count = 0;
        }

        public void Increment()
        {
            ++Count;
        }

        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            LogPathStatusCode item = obj as LogPathStatusCode;
            if (item == null)
                return false;
            return Code == item.Code;
        }
    }

    /// <summary>
    /// Aggregates every trace seen for one path: its status-code counts, loaded versions and the
    /// isolations found when it was first seen.
    /// </summary>
    public class LogInventoryPath
    {
        public string Path { get; private set; }
        public IEnumerable<LogInventoryPathIsolation> Isolations { get; private set; }

        public IEnumerable<LogPathStatusCode> StatusCodes
        {
            get
            {
                // The codes are sorted ascending on every read, so list comparisons and output do
                // not depend on insertion order.
                return _statusCodes.Values.OrderBy(c => c.Code);
            }
        }

        public IEnumerable<Version> Versions
        {
            get
            {
                return _versions.OrderBy(v => v);
            }
        }

        /// <summary>
        /// HasError is set true by the first nonzero code and never cleared.
        /// </summary>
        public bool HasError { get; private set; }

        private Dictionary<uint, LogPathStatusCode> _statusCodes = new Dictionary<uint, LogPathStatusCode>();
        private HashSet<Version> _versions = new HashSet<Version>();

        public LogInventoryPath(string path, IEnumerable<LogInventoryPathIsolation> isolations)
        {
            // The stored path is lowercased, so reports show lowercase even though the inventory
            // dictionary keys keep their first-seen casing.
            Path = path.ToLower();
            Isolations = isolations;
        }

        public void AddStatusCode(uint code)
        {
            LogPathStatusCode item;
            if (!_statusCodes.TryGetValue(code, out item))
            {
                item = new LogPathStatusCode(code);
                _statusCodes.Add(code, item);
            }

            item.Increment();

            if (code != 0)
                HasError = true;
        }

        public void AddVersion(Version v)
        {
            // Adding a version already present has no effect.
            _versions.Add(v);
        }

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// Returns status, isolation and version strings in that order, skipping any that are
        /// empty.
        /// </summary>
        public List<string> GetDetailsStrings()
        {
            List<string> details = new List<string>();

            if (StatusCodes.Any())
                details.Add(_GetStatusCodesString());

            if (Isolations.Any())
                details.Add(_GetIsolationsString());

            if (Versions.Any())
                details.Add(_GetVersionsString());

            return details;
        }

        public override int GetHashCode()
        {
            // Path is already lowercase; the other parts are folded in with XOR, so their order
            // does not change the hash.
            int h = Path.ToLower().GetHashCode();

            foreach (KeyValuePair<uint, LogPathStatusCode> item in _statusCodes)
                h ^= item.GetHashCode();

            foreach (LogInventoryPathIsolation iso in Isolations)
                h ^= iso.GetHashCode();

            foreach (Version v in Versions)
                h ^= v.GetHashCode();

            return h;
        }

        //
        // Equal properties for comparing two instances of the same path
        //
        public override bool Equals(object obj)
        {
            // Compares the path ignoring case, then status codes by value only (counts are
            // ignored), isolations in their stored order, and versions sorted.
            LogInventoryPath other = obj as LogInventoryPath;
            if (other == null)
                return false;

            if (!Path.Equals(other.Path, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!StatusCodes.SequenceEqual(other.StatusCodes))
                return false;

            if (!Isolations.SequenceEqual(other.Isolations))
                return false;

            if (!Versions.SequenceEqual(other.Versions))
                return false;

            return true;
        }

        //
        // String representation of *differences* between two instances of the same path
        //
        public static List<string> GetDiffStrings(LogInventoryPath p1, LogInventoryPath p2)
        {
            // Uses the same comparisons as Equals, so two equal entries give an empty list. A "*"
            // prefix marks status lists where only one side has a success code: p1 {0x0 ×4}
            // against p2 {0xc0000034 ×2} gives "*0x0 (4) != 0xc0000034 (2)". The counts appear in
            // the text only when the sets of codes differ.
            List<string> diff = new List<string>();

            if (!p1.Path.Equals(p2.Path, StringComparison.OrdinalIgnoreCase))
                diff.Add(string.Format("{0} != {1}", p1.Path, p2.Path));

            if (!p1.StatusCodes.SequenceEqual(p2.StatusCodes))
            {
                // Highlight if status codes differ between success/fail
                bool successErrorMismatch = !(p1._HasSuccessStatusCode() == p2._HasSuccessStatusCode());
                diff.Add(string.Format("{0}{1} != {2}",
                    successErrorMismatch ? "*" : "",
                    p1._GetStatusCodesString(),
                    p2._GetStatusCodesString()
                ));
            }

            if (!p1.Isolations.SequenceEqual(p2.Isolations))
                diff.Add(string.Format("{0} != {1}", p1._GetIsolationsString(), p2._GetIsolationsString()));

            if (!p1.Versions.SequenceEqual(p2.Versions))
                diff.Add(string.Format("{0} != {1}", p1._GetVersionsString(), p2._GetVersionsString()));

            return diff;
        }

        /// <summary>
        /// Only code 0 counts as success here.
        /// </summary>
        private bool _HasSuccessStatusCode()
        {
            HashSet<uint> successStatusCodes = new HashSet<uint>(new uint[] { 
                0x0 
            });

            foreach (LogPathStatusCode code in StatusCodes)
                if (successStatusCodes.Contains(code.Code))
                    return true;

            return false;
        }

        private string _GetStatusCodesString()
        {
            StringBuilder ret = new StringBuilder();
            foreach (LogPathStatusCode code in StatusCodes.OrderBy(v => v.Code))
            {
                if (ret.Length != 0)
                    ret.Append(", ");
                ret.AppendFormat("0x{0} ({1})", code.Code.ToString("x"), code.Count);
            }
            return ret.ToString();
        }

        private string _GetVersionsString()
        {
            return string.Join(", ", Versions.OrderBy(v => v));
        }

        private string _GetIsolationsString()
        {
            StringBuilder ret = new StringBuilder();
            // Isolations are sorted by Iso for display, whereas Equals and GetDiffStrings compare
            // them in stored order.
            foreach (LogInventoryPathIsolation iso in Isolations.OrderBy(v => v.Iso))
            {
                if (ret.Length != 0)
                    ret.Append(", ");
                ret.AppendFormat("{0} (depth: {1}, wow64: {2})",
                    iso.Iso,
                    iso.Depth,
                    iso.Wow64Redirected
                );
            }
            return ret.ToString();
        }
    }
}
