/*
 * Parses one xclog text file into a tree node: the PID from the file name, then, once the header
 * line supplies the command line and start ticks, the parent PID, VM version, architecture, OS
 * text, VM flags, end of VM init and each child process the log records spawning. Create picks the
 * subclass from the file name. After a LogDirSet has loaded all files, _ResolveChildren matches
 * each recorded spawn to another log by command, parent PID and start tick, and links the two
 * through Parents and Children, or adds an UnresolvedLogPlaceholder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Globalization;

namespace TelvoVex.Common.Debugger.Logs
{
    public abstract class LogFile : Log
    {
        // Regular expressions used to parse logs:
        private static readonly Regex _regexTicks = new Regex(" tick:0x([a-z0-9]+), ", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the hex PID and group 2 any suffix after it; an empty suffix marks an
        /// original log.
        /// </summary>
        private static readonly Regex _regexFilename = new Regex(@"xclog_0x([0-9a-f]+)(.*).txt", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 holds the command line and group 3 the start time text; the trailing part is
        /// optional, so a header without pid and start time still matches.
        /// </summary>
        private static readonly Regex _regexHeader = new Regex(@".*, log:""Start of diagnostic log for process with command line: (.*)(, current pid.* start time: (.*)"")?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.RightToLeft);
        private static readonly Regex _regexParentPid = new Regex(@"Parent process pid: 0x([a-f0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 2 holds the process name and group 4 the command line; either may be missing.
        /// </summary>
        private static readonly Regex _regexCreateProc = new Regex(@"lvl:ent, func:CreateProcessInternalW(, name:""(.*)"")?(, commandline:""(.*)"")?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.RightToLeft);
        /// <summary>
        /// Captures two hex words, extended flags first and base flags second, in the order
        /// _ParseVmFlags reads them.
        /// </summary>
        private static readonly Regex _regexFlags = new Regex(@"final composed vm flags: (0x[0-9a-f]+ 0x[0-9a-f]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the created command and group 2 a digit that _ParseChildProcessesSpawnIf
        /// reads as spawned in the virtual environment when it is 1.
        /// </summary>
        private static readonly Regex _regexSpawnVm = new Regex(@"func:SpawnVm, log:""Creating process (.*)\. is process external: \d, SpawnVm config setting: \d, Spawn in virt env: (\d)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _regexVmVer = new Regex(@"Application executing with VM version: (.+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _regexVerParse = new Regex(@"\d+\.\d+(\.\d+)?(\.\d+)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _regexVmArch = new Regex(@"Virtual Environment is ([0-9]+bit)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _regexOsInfo = new Regex(@"""OS Information - ([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Marks the end of VM initialization; the next marker is tried instead only for VM
        /// versions below 23.11.2 that run with the UseDllInjection extended flag.
        /// </summary>
        private static readonly Regex _regexEndOfVmInit = new Regex(@"log\:""Call application entry point", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _regexEndOfVmInitFor_Pre23_11_2_DllInjection = new Regex(@"log\:""Computing entry point", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Properties:
        public string Path { get; private set; }
        public string NetworkLogPath { get; private set; }
		public long Size { get; private set; }

        /// <summary>
        /// Holds -1 after a large log stops parsing early; the getter then counts the whole file on
        /// first read and caches the result.
        /// </summary>
        private int _lines;
		public int Lines { 
            get
            { 
                if (IsLargeLog && _lines < 0)
                {
                    _lines = _CountLogLines();
                }
                return _lines;
            }
            private set
            {
                _lines = value;
            }
        }

        public int Pid { get; private set; }
        public int ParentPid { get; private set; }
        public DateTime StartTime { get; private set; }
        /// <summary>
        /// StartTime stays DateTime.MinValue when the header carries no parsable start time.
        /// </summary>
        public bool HasStartTime { get { return StartTime != DateTime.MinValue; } }
        public uint EndTicks { get; private set; }

        public uint VmFlags { get; private set; }
        public ulong VmFlagsEx { get; private set; }

        public TimeSpan Duration { get; private set; }
        public LogEnvironment Environment { get; private set; }

        public bool IsLargeLog { get; private set; }
        public int EndOfVmInitLine { get; private set; }
        public DateTime LastModifiedTime { get; private set; }

        /// <summary>
        /// Compares the file's current UTC write time with the one captured at parse time;
        /// LogDirSet.Refresh re-parses a log only when this returns true.
        /// </summary>
        public bool HasBeenModified()
        {
            var fileInfo = new FileInfo(Path);
            return fileInfo.LastWriteTimeUtc != LastModifiedTime;
        }

        /// <summary>
        /// Tests the name in a fixed order, delta then truncated then original, so a name matching
        /// several goes to the first; anything else becomes a DuplicateLogFile.
        /// </summary>
        public static LogFile Create(string path, CancellationToken cancelToken)
        {
            if (DeltaLogFile.IsDeltaLogFile(path))
            {
                return new DeltaLogFile(path, cancelToken);
            }
            else if (TruncatedLogFile.IsTruncatedLogFile(path))
            {
                return new TruncatedLogFile(path, cancelToken);
            }
            else if (IsOriginalLogFile(path))
            {
                return new OriginalLogFile(path, cancelToken);
            }
            return new DuplicateLogFile(path, cancelToken);
        }

        // Internal: the commands spawned by this child process:
        private List<SpawnedCommand> _spawnedCommandLines = new List<SpawnedCommand>();

        protected LogFile(string path, CancellationToken cancelToken)
        {
            Path = path;

            FileInfo fileInfo = new FileInfo(Path);
            Size = fileInfo.Length;
            LastModifiedTime = fileInfo.LastWriteTimeUtc;
            // A log over 100 MiB (104,857,600 bytes) stops parsing once the end-of-VM-init marker
            // is found, so spawns after that point are not recorded.
            IsLargeLog = Size > (100 * 1024 * 1024);

            // Example: xclog_0x1a4.txt gives Pid 420 and NetworkLogPath xcnetwork_0x1a4.txt in the
            // same directory; a name that doesn't match leaves Pid 0 and NetworkLogPath null.
            var match = _regexFilename.Match(Path);
            if (match.Success)
            {
                // Parse the PID out of the filename:
                Pid = Convert.ToInt32(match.Groups[1].Value, 16);
                var networkFile = string.Format("xcnetwork_0x{0:x}.txt", Pid);
                NetworkLogPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), networkFile);
            }

            // Parse the log for more clues:
            bool flagsIdentified = false;
            bool endOfVmInitIdentified = false;
            string lastLine = string.Empty;
            string vmVer = string.Empty;
            string vmArch = null;
            bool preSplitInjectionVersion = false;
            string osInfo = null;
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (StreamReader reader = new StreamReader(File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
#pragma warning disable 0168
                while (!reader.EndOfStream)
                {
                    // Lines is read before the increment, so cancellation is checked before the
                    // first line and after every 100 lines.
                    if (Lines % 100 == 0)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                    }

                    ++Lines;
                    var line = reader.ReadLine().Trim();
                    // Blank lines still count toward Lines but are not parsed and never become
                    // lastLine.
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    lastLine = line;

                    // Check if we've parsed the header line yet:
                    if (string.IsNullOrEmpty(CommandLine))
                    {
                        // Until a header is found, each line is tried only against the header
                        // regex; no other field is parsed before it.
                        match = _regexHeader.Match(line);
                        if (match.Success)
                        {
                            CommandLine = match.Groups[1].Value;
                            // StartTicks is 0 when the header line has no tick field.
                            StartTicks = _GetTicksFromTraceLine(line);
                            DateTime startTime;
                            if (match.Groups.Count >= 4
                                && !string.IsNullOrEmpty(match.Groups[3].Value)
                                && DateTime.TryParse(match.Groups[3].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out startTime))
                            {
                                StartTime = startTime;
                            }
                        }
                    }
                    else
                    {
                        // Each of these fields keeps the first value found; later matching lines
                        // are ignored.
                        if (ParentPid == 0)
                        {
                            match = _regexParentPid.Match(line);
                            if (match.Success)
                            {
                                ParentPid = Convert.ToInt32(match.Groups[1].Value, 16);
                            }
                        }

                        if (string.IsNullOrEmpty(vmVer))
                        {
                            match = _regexVmVer.Match(line);
                            if (match.Success)
                            {
                                vmVer = match.Groups[1].Value;

                                match = _regexVerParse.Match(vmVer);
                                System.Version parsedVersion;
                                // Example: a version of 23.10.5 is below 23.11.2, so the older
                                // end-of-init marker may apply; an unparsable version leaves
                                // preSplitInjectionVersion false.
                                if (System.Version.TryParse(match.Groups[0].Value, out parsedVersion))
                                {
                                    preSplitInjectionVersion = parsedVersion < new System.Version(23, 11, 02);
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(vmArch))
                        {
                            match = _regexVmArch.Match(line);
                            if (match.Success)
                            {
                                vmArch = match.Groups[1].Value;
                            }
                        }

                        if (string.IsNullOrEmpty(osInfo))
                        {
                            match = _regexOsInfo.Match(line);
                            if (match.Success)
                            {
                                osInfo = match.Groups[1].Value;
                            }
                        }

                        if (!flagsIdentified)
                        {
                            match = _regexFlags.Match(line);
                            if (match.Success)
                            {
                                flagsIdentified = true;

                                uint flags; ulong flagsEx;
                                // Example: "0x4 0x10" sets VmFlagsEx to 4 and VmFlags to 16.
                                _ParseVmFlags(match.Groups[1].Value, out flags, out flagsEx);
                                VmFlags = flags;
                                VmFlagsEx = flagsEx;
                            }
                        }

                        if (!endOfVmInitIdentified)
                        {
                            match = _regexEndOfVmInit.Match(line);

                            if (!match.Success)
                            {
                                // The flags check runs earlier in the loop, so the flags line must
                                // come before the marker for the older marker to be accepted.
                                if (preSplitInjectionVersion && (VmFlagsEx & (ulong)PelvaZa.Config.ConfigStreamerBinary.VmFlagEx.UseDllInjection) != 0)
                                {
                                    match = _regexEndOfVmInitFor_Pre23_11_2_DllInjection.Match(line);
                                }
                            }

                            if (match.Success)
                            {
                                endOfVmInitIdentified = true;
                                // A 1-based line number that counts blank lines too.
                                EndOfVmInitLine = Lines;
                                if (IsLargeLog)
                                {
                                    // Breaking here means lastLine, and so EndTicks, come from the
                                    // end-of-init line rather than the end of the file.
                                    Lines = -1;
                                    break;
                                }
                            }
                        }

                        // Only lines after the header are scanned for spawns, and in a large log
                        // the line that ends VM init is not.
                        _ParseChildProcessesSpawnIf(line);
                    }
                }
#pragma warning restore 0168
            }

            if (string.IsNullOrEmpty(CommandLine))
            {
                // A file with no header gets this command line, which also becomes its Name.
                CommandLine = "[corrupt]";
            }
            Name = CleanCommandLine(CommandLine, true);
            if (IsLargeLog)
            {
                Name = "LARGE: " + Name;
            }
            Environment = new LogEnvironment(vmVer, vmArch, osInfo);

            // Get duration:
            EndTicks = _GetTicksFromTraceLine(lastLine);
            if (EndTicks != 0)
            {
                // Example: StartTicks 0x1000 (4096) and EndTicks 0x1F40 (8000) give a Duration of
                // 3904 ms; equal ticks leave Duration zero.
                var durationMilliseconds = EndTicks - StartTicks;
                if (durationMilliseconds > 0)
                {
                    Duration = TimeSpan.FromMilliseconds(durationMilliseconds);
                }
            }
        }

        private void _ParseChildProcessesSpawnIf(string line)
        {
            // An entry line for CreateProcessInternalW records a spawn; the command line group is
            // preferred and the process name is used when it is empty.
            var match = _regexCreateProc.Match(line);
            if (match.Success)
            {
                var ticks = _GetTicksFromTraceLine(line);
                var cmd = match.Groups[4].Value;
                if (string.IsNullOrEmpty(cmd))
                {
                    cmd = match.Groups[2].Value;
                }
                // Stripping escaped quotes here matches the cleaning _ResolveChildren applies to
                // candidate command lines, so both sides compare alike.
                cmd = CleanCommandLine(cmd, false);
                _spawnedCommandLines.Add(new SpawnedCommand(cmd, ticks, null));
            }

            match = _regexSpawnVm.Match(line);
            if (match.Success)
            {
                string cmd = CleanCommandLine(match.Groups[1].Value, false);
                bool virt = (match.Groups[2].Value == "1");
                // Searching backwards pairs the SpawnVm line with the most recent matching spawn
                // whose virtual flag is still unset; with no such spawn the line has no effect.
                for (int i = _spawnedCommandLines.Count - 1; i >= 0; --i)
                {
                    if (!_spawnedCommandLines[i].SpawnedAsVirt.HasValue && _spawnedCommandLines[i].Command.Equals(cmd, StringComparison.OrdinalIgnoreCase))
                    {
                        _spawnedCommandLines[i].SpawnedAsVirt = virt;
                        break;
                    }
                }
            }
        }

        private static void _ParseVmFlags(string flagsString, out uint flags, out ulong flagsEx)
        {
            flags = 0;
            flagsEx = 0;

            // One word fills only flags; two words fill flagsEx from the first and flags from the
            // second; any other count leaves both 0. Base-16 conversion accepts the 0x prefix.
            var parts = flagsString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                flags = Convert.ToUInt32(parts[0], 16);
            }
            else if ((parts.Length == 2))
            {
                flagsEx = Convert.ToUInt64(parts[0], 16);
                flags = Convert.ToUInt32(parts[1], 16);
            }
        }

        private static uint _GetTicksFromTraceLine(string line)
        {
            var match = _regexTicks.Match(line);
            if (match.Success)
            {
                return Convert.ToUInt32(match.Groups[1].Value, 16);
            }
            return 0;
        }

        public static bool IsOriginalLogFile(string path)
        {
            var match = _regexFilename.Match(path);
            return (match.Success && string.IsNullOrEmpty(match.Groups[2].Value));
        }

        /// <summary>
        /// Runs after every log in logSet is loaded; Parents on other logs may already be filled by
        /// earlier calls, which the ancestor walk below depends on.
        /// </summary>
        internal void _ResolveChildren(LogDirSet logSet)
        {
            // Get ancestors first so we don't consider those as candidate children:
            var ancestorPids = new HashSet<int>();
            {
                // Walks Parents breadth-first from this log so neither this log's PID nor any
                // ancestor's can be picked as a child, which would form a cycle.
                var ancestorsToConsider = new List<LogFile>();
                ancestorsToConsider.Add(this);
                while (ancestorsToConsider.Count > 0)
                {
                    var ancestor = ancestorsToConsider[0];
                    ancestorsToConsider.RemoveAt(0);
                    ancestorPids.Add(ancestor.Pid);
                    ancestorsToConsider.AddRange(ancestor.Parents);
                }
            }

            // Only original logs are candidates, and the list keeps logSet's start-tick order, so
            // the earliest-starting match wins.
            var candidateLogs = logSet.Where(l => !ancestorPids.Contains(l.Pid) && (l is OriginalLogFile)).ToList();

            foreach (var spawnedCmd in _spawnedCommandLines)
            {
                bool foundChild = false;
                for (int candNdx = 0; candNdx < candidateLogs.Count; ++candNdx)
                {
                    var candidateLog = candidateLogs[candNdx];
                    // A candidate with no recorded parent PID may be claimed by any log.
                    if (candidateLog.ParentPid == 0 || candidateLog.ParentPid == Pid)
                    {
                        var logCmd = CleanCommandLine(candidateLog.CommandLine, false);
                        // The child must start strictly after the spawn and less than 5000 ticks
                        // later. Example: a spawn at tick 10000 matches a log starting at 12000
                        // but not one at 10000 or 15000.
                        if (spawnedCmd.Command.Equals(logCmd, StringComparison.OrdinalIgnoreCase)
                            && spawnedCmd.Tick < candidateLog.StartTicks
                            && candidateLog.StartTicks < (spawnedCmd.Tick + 5000))
                        {
                            foundChild = true;
                            candidateLog.Parents.Add(this);
                            Children.Add(candidateLog);
                            // Removing the candidate stops a later spawn of the same command in
                            // this log from claiming it again.
                            candidateLogs.RemoveAt(candNdx);

                            // Duplicate logs can be children too:
                            foreach (var dupe in logSet.Where(l => l.Pid == candidateLog.Pid && !(l is OriginalLogFile)))
                            {
                                dupe.Parents.Add(this);
                                Children.Add(dupe);
                            }

                            break;
                        }
                    }
                }

                if (!foundChild)
                {
                    // IsNative is the inverse of the SpawnVm virtual flag, or null when no SpawnVm
                    // line was paired with the spawn.
                    Children.Add(new UnresolvedLogPlaceholder(spawnedCmd.Command, spawnedCmd.Tick, this, (spawnedCmd.SpawnedAsVirt.HasValue) ? !spawnedCmd.SpawnedAsVirt : null));
                }
            }
        }

        /// <summary>
        /// Reads the file again to count every line, blank ones included; only the Lines getter
        /// calls this, for large logs.
        /// </summary>
        private int _CountLogLines()
        {
            using (StreamReader reader = new StreamReader(File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                int count = 0;
                while (!reader.EndOfStream)
                {
                    reader.ReadLine();    
                    ++count;
                }
                return count;
            }
        }

        /// <summary>
        /// One spawn recorded while parsing; SpawnedAsVirt starts null and is set at most once,
        /// from a SpawnVm line.
        /// </summary>
        private class SpawnedCommand
        {
            public string Command { get; set; }
            public uint Tick { get; set; }
            public bool? SpawnedAsVirt { get; set; }

            public SpawnedCommand(string cmd, uint tick, bool? virt)
            {
                Command = cmd;
                Tick = tick;
                SpawnedAsVirt = virt;
            }

            public override string ToString()
            {
                return Command;
            }
        }
    }

    /// <summary>
    /// A log named by PID alone with no suffix; only these resolve their own children and only
    /// these can be matched to a spawn by command.
    /// </summary>
    public class OriginalLogFile : LogFile
    {
        public OriginalLogFile(string path, CancellationToken cancelToken) : base(path, cancelToken)
        {
        }
    }
}
