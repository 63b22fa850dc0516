using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PelvaZa.Platform;

namespace PelvaZa
{
    /// <summary>
    /// One run of a container: it holds the sandbox, hands launches to the VM runtime, and tracks
    /// the processes the runtime reports over the manager's pipe until none is left (idle).
    /// </summary>
    public class VirtualAppSession : IDisposable
    {
        public delegate void ProcessStartedHandler(VirtualAppSession sender, uint pid, uint pseudoPid, string sProcessName, string sStartupFilePath);
        public delegate void ProcessEndedHandler(VirtualAppSession sender, uint pseudoPid);
        public delegate void ThreadStartedHandler(VirtualAppSession sender, uint pseudoPid, uint pseudoTid, uint discriminant);
        public delegate void ExecutionStatisticHandler(VirtualAppSession sender, SvmExecutionStatistic stat);
        public delegate void SessionIdleHandler(VirtualAppSession sender);
        public delegate void MonitoringEventHandler(VirtualAppSession sender, string sEvent);

        public event ProcessStartedHandler ProcessStarted;
        public event ProcessEndedHandler ProcessEnded;
        public event ThreadStartedHandler ThreadStarted;
        public event ExecutionStatisticHandler ExecutionStatistic;
        public event SessionIdleHandler SessionIdle;
        public event MonitoringEventHandler MonitoringEvent;

        readonly VirtualAppManager _manager;
        readonly object _lock = new object();
        // live processes reported over the pipe: pid to pseudo pid
        readonly Dictionary<uint, uint> _processes = new Dictionary<uint, uint>();
        readonly HashSet<uint> _reportedPids = new HashSet<uint>();
        // runtime processes of launches still running
        readonly List<Process> _launches = new List<Process>();
        readonly ManualResetEvent _idle = new ManualResetEvent(true);
        FileStream _stmSessionFile;
        SandboxLaunchServer _launchServer;
        long _cPagesArrived;

        internal VirtualAppSession(VirtualAppManager manager, long id)
        {
            _manager = manager;
            Id = id;
            State = VmState.PreInit;
            AdditionalMergeFolders = new List<string>();
        }

        public long Id { get; private set; }
        public VirtualAppStartInfo StartInfo { get; private set; }
        public VmState State { get; private set; }
        /// <summary>The latest port mappings the runtime reported.</summary>
        public RuntimePortMappings PortMappings { get; private set; }
        /// <summary>The latest object mappings the runtime reported.</summary>
        public RuntimeObjectMappings ObjectMappings { get; private set; }
        public List<string> AdditionalMergeFolders { get; private set; }
        /// <summary>Blocks of streamed layers that have arrived.</summary>
        public long PagesArrived { get { return Interlocked.Read(ref _cPagesArrived); } }

        /// <summary>
        /// Prepares the sandbox and its log folder and takes the sandbox. A session that another
        /// host runs in the same sandbox is waited for up to timeout milliseconds.
        /// </summary>
        public void Init(VirtualAppStartInfo startInfo, int timeout)
        {
            if (State != VmState.PreInit)
                throw new InvalidOperationException("The session is already initialized.");
            Directory.CreateDirectory(startInfo.SandboxPath);
            Directory.CreateDirectory(startInfo.LogPath);

            var watch = Stopwatch.StartNew();
            while (Utils.IsAppSessionRunning(startInfo.SandboxPath))
            {
                if (watch.ElapsedMilliseconds >= timeout)
                    throw new SandboxInUseException();
                Thread.Sleep(100);
            }
            try
            {
                _stmSessionFile = new FileStream(Utils.GetSessionFilePath(startInfo.SandboxPath), FileMode.Create,
                    FileAccess.Write, FileShare.Read | FileShare.Delete);
            }
            catch (IOException)
            {
                throw new SandboxInUseException();
            }
            StartInfo = startInfo;
            _launchServer = new SandboxLaunchServer(Utils.GetLaunchPipeName(startInfo.SandboxPath), this);
            foreach (var svm in _Layers())
                svm.OwningSession = this;
            lock (_lock)
            {
                State = VmState.Idle;
                _WriteProcessIds();
            }
        }

        /// <summary>
        /// Hands the launch to the VM runtime, which starts the file inside the sandbox. The
        /// returned process ends when the virtual process does.
        /// </summary>
        public VirtualProcess Launch(string sFile, string sVerb, string sParameters, string sWorkingDir, string sTrigger, IDictionary<string, string> environment)
        {
            return Launch(sFile, sVerb, sParameters, sWorkingDir, sTrigger, environment, null);
        }

        /// <summary>
        /// Has the runtime start a service of the sandbox instead of a file.
        /// </summary>
        public VirtualProcess Launch(string sService, IDictionary<string, string> environment)
        {
            return Launch(null, null, null, null, null, environment, null, sService);
        }

        /// <summary>
        /// The same, with files the runtime merges into the sandbox for this launch.
        /// </summary>
        internal VirtualProcess Launch(string sFile, string sVerb, string sParameters, string sWorkingDir, string sTrigger, IDictionary<string, string> environment, IEnumerable<string> mergeFiles, string sService = null)
        {
            lock (_lock)
            {
                if (State == VmState.PreInit || State == VmState.Stopping || State == VmState.Disposed)
                    throw new InvalidOperationException(string.Format("The session cannot launch in state {0}.", State));

                var psi = new ProcessStartInfo(StartInfo.RuntimePath, _MakeRuntimeArguments(sFile, sVerb, sParameters, sWorkingDir, sTrigger, environment, mergeFiles, sService));
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = (StartInfo.ProcessFlags & ProcessFlags.RedirectStandardInput) != 0;
                psi.RedirectStandardOutput = (StartInfo.ProcessFlags & ProcessFlags.RedirectStandardOutput) != 0;
                psi.RedirectStandardError = (StartInfo.ProcessFlags & ProcessFlags.RedirectStandardError) != 0;
                foreach (var variable in _Environment(environment))
                    psi.EnvironmentVariables[variable.Key] = variable.Value;

                var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                process.Exited += (sender, e) => _OnRuntimeExited(process);
                _launches.Add(process);
                _idle.Reset();
                State = VmState.Running;
                try
                {
                    process.Start();
                }
                catch
                {
                    _launches.Remove(process);
                    _CheckIdle();
                    throw;
                }
                return new VirtualProcess(process);
            }
        }

        /// <summary>
        /// Start info's variables ("NAME=VALUE"), then the launch's own, which win.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> _Environment(IDictionary<string, string> environment)
        {
            foreach (var entry in StartInfo.OverriddenEnvVariables)
            {
                int i = entry.IndexOf('=');
                if (i > 0)
                    yield return new KeyValuePair<string, string>(entry.Substring(0, i), entry.Substring(i + 1));
            }
            if (environment != null)
                foreach (var variable in environment)
                    yield return variable;
        }

        IEnumerable<SvmRef> _Layers()
        {
            return new[] { StartInfo.EntrySvm, StartInfo.StartFilesSvm }.Concat(StartInfo.DependencySvmPaths)
                .Where(svm => svm != null).Distinct();
        }

        string _MakeRuntimeArguments(string sFile, string sVerb, string sParameters, string sWorkingDir, string sTrigger, IDictionary<string, string> environment, IEnumerable<string> mergeFiles, string sService)
        {
            var args = new List<KeyValuePair<string, string>>();
            Action<string, object> add = (name, value) => { if (value != null) args.Add(new KeyValuePair<string, string>(name, value.ToString())); };
            add("pipe", _manager.PipeName);
            add("session", Id);
            add("xvm", StartInfo.XvmPath);
            add("sandbox", StartInfo.SandboxPath);
            add("logs", StartInfo.LogPath);
            add("service", sService);
            add("file", sFile);
            add("verb", sVerb);
            add("params", sParameters);
            add("dir", sWorkingDir);
            add("trigger", sTrigger);
            add("process-flags", (int)StartInfo.ProcessFlags);
            add("notify", (int)StartInfo.NotificationFlags);
            add("stats-layer", StartInfo.ExclusiveXLayerIdToSendExecutionStatsFor);
            foreach (var svm in _Layers())
                add("layer", svm.Path);
            foreach (var file in mergeFiles ?? StartInfo.AdditionalMergeFiles)
                add("merge", file);
            foreach (var variable in _Environment(environment))
                add("env", variable.Key + "=" + variable.Value);
            foreach (var map in StartInfo.OverriddenPortMaps)
                add("port-map", map);
            foreach (var entry in StartInfo.OverriddenDnsEntries)
                add("dns", entry);
            foreach (var setting in StartInfo.ForceEnableSettings)
                add("enable", setting);
            foreach (var setting in StartInfo.ForceDisableSettings)
                add("disable", setting);
            return string.Join(" ", args.Select(a => "--" + a.Key + " " + _QuoteArgument(a.Value)));
        }

        /// <summary>
        /// Quotes one command-line argument so that it is read back as the same string.
        /// </summary>
        static string _QuoteArgument(string s)
        {
            var sb = new StringBuilder("\"");
            int cBackslashes = 0;
            foreach (char c in s)
            {
                if (c == '\\')
                {
                    cBackslashes++;
                    continue;
                }
                // Backslashes are doubled only before a quote, which is escaped itself.
                sb.Append('\\', c == '"' ? cBackslashes * 2 + 1 : cBackslashes);
                sb.Append(c);
                cBackslashes = 0;
            }
            return sb.Append('\\', cBackslashes * 2).Append('"').ToString();
        }

        void _OnRuntimeExited(Process process)
        {
            // The runtime's report of its process can still be in the pipe when it ends; it gets
            // a moment to be read.
            uint pid = (uint)process.Id;
            SpinWait.SpinUntil(() => { lock (_lock) return _reportedPids.Contains(pid) && !_processes.ContainsKey(pid); }, 2000);
            lock (_lock)
                _launches.Remove(process);
            _CheckIdle();
        }

        void _CheckIdle()
        {
            lock (_lock)
            {
                if (_launches.Count > 0 || _processes.Count > 0 || _idle.WaitOne(0))
                    return;
                if (State == VmState.Running)
                    State = VmState.Idle;
                _idle.Set();
            }
            SessionIdle?.Invoke(this);
        }

        void _WriteProcessIds()
        {
            // The hosting process comes first, then the virtual processes.
            if (_stmSessionFile == null)
                return;
            uint pidHost;
            using (var host = Process.GetCurrentProcess())
                pidHost = (uint)host.Id;
            var pids = new[] { pidHost }.Concat(_processes.Keys);
            var bytes = Encoding.ASCII.GetBytes(string.Join("\n", pids));
            _stmSessionFile.SetLength(0);
            _stmSessionFile.Write(bytes, 0, bytes.Length);
            _stmSessionFile.Flush();
        }

        public bool WaitForIdle(int milliseconds)
        {
            return _idle.WaitOne(milliseconds);
        }

        public uint[] GetCurrentProcessIds()
        {
            lock (_lock)
                return _processes.Keys.ToArray();
        }

        internal void OnProcessStarted(uint pid, uint pseudoPid, string sProcessName, string sStartupFilePath)
        {
            lock (_lock)
            {
                _processes[pid] = pseudoPid;
                _reportedPids.Add(pid);
                _idle.Reset();
                if (State == VmState.Idle)
                    State = VmState.Running;
                _WriteProcessIds();
            }
            ProcessStarted?.Invoke(this, pid, pseudoPid, sProcessName, sStartupFilePath);
        }

        internal void OnProcessEnded(uint pid, uint pseudoPid)
        {
            lock (_lock)
            {
                _processes.Remove(pid);
                _WriteProcessIds();
            }
            ProcessEnded?.Invoke(this, pseudoPid);
            _CheckIdle();
        }

        internal void OnThreadStarted(uint pseudoPid, uint pseudoTid, uint discriminant)
        {
            ThreadStarted?.Invoke(this, pseudoPid, pseudoTid, discriminant);
        }

        internal void OnExecutionStatistic(SvmExecutionStatistic stat)
        {
            // The runtime sends statistics for the one layer the start info names.
            stat.SvmId = StartInfo.ExclusiveXLayerIdToSendExecutionStatsFor;
            ExecutionStatistic?.Invoke(this, stat);
        }

        internal void OnMonitoringEvent(string sEvent)
        {
            MonitoringEvent?.Invoke(this, sEvent);
        }

        internal void OnRuntimePortMappings(uint pid, RuntimePortMappings mappings)
        {
            PortMappings = mappings;
        }

        internal void OnRuntimeObjectMappings(uint pid, RuntimeObjectMappings mappings)
        {
            ObjectMappings = mappings;
        }

        internal void OnNewAdditionalMergeFolders(uint pid, AdditionalMergeFolders folders)
        {
            lock (_lock)
                AdditionalMergeFolders.AddRange(folders.FoldersW.Select(f => f.ToStringUtf8()));
        }

        internal void NotifyPageArrived()
        {
            Interlocked.Increment(ref _cPagesArrived);
        }

        public void PauseAll()
        {
            _ForEachProcess(Win32.NtSuspendProcess, Win32.SIGSTOP);
            State = VmState.Paused;
        }

        public void ResumeAll()
        {
            _ForEachProcess(Win32.NtResumeProcess, Win32.SIGCONT);
            if (State == VmState.Paused)
                State = VmState.Running;
        }

        void _ForEachProcess(Func<IntPtr, int> action, int unixSignal)
        {
            foreach (var pid in GetCurrentProcessIds())
            {
                if (!Braretro.Common.Utility.Util.IsWindows)
                {
                    Win32.kill((int)pid, unixSignal);
                    continue;
                }
                var hProcess = Win32.OpenProcess(Win32.ProcessSuspendResume, false, pid);
                if (hProcess == IntPtr.Zero)
                    continue;
                action(hProcess);
                Win32.CloseHandle(hProcess);
            }
        }

        /// <summary>
        /// Ends the runtime and every process of the session; no launch is taken afterwards.
        /// </summary>
        public void Shutdown()
        {
            Process[] launches;
            uint[] pids;
            lock (_lock)
            {
                if (State == VmState.Stopping || State == VmState.Disposed)
                    return;
                State = VmState.Stopping;
                launches = _launches.ToArray();
                pids = _processes.Keys.ToArray();
            }
            foreach (var process in launches)
            {
                try { process.Kill(); }
                catch (InvalidOperationException) { } // already exited
            }
            foreach (var pid in pids)
            {
                try
                {
                    using (var process = Process.GetProcessById((int)pid))
                        process.Kill();
                }
                catch (ArgumentException) { } // already exited
            }
            _CheckIdle();
        }

        public void Dispose()
        {
            if (State == VmState.Disposed)
                return;
            Shutdown();
            lock (_lock)
            {
                State = VmState.Disposed;
                if (_launchServer != null)
                    _launchServer.Dispose();
                if (_stmSessionFile != null)
                {
                    var path = _stmSessionFile.Name;
                    _stmSessionFile.Dispose();
                    _stmSessionFile = null;
                    File.Delete(path);
                }
            }
            _manager.OnSessionDisposed(this);
        }

        static readonly Dictionary<uint, VmSettings> _settingsByFlag = new Dictionary<uint, VmSettings>
        {
            { 0x00000001, VmSettings.SpawnVm }, { 0x00000002, VmSettings.ReadOnly }, { 0x00000004, VmSettings.SuppressLogging },
            { 0x00000080, VmSettings.SpawnComServers }, { 0x00000400, VmSettings.IsolateWindowsClasses },
            { 0x00001000, VmSettings.DeleteSandbox }, { 0x00002000, VmSettings.AccurateFolders }, { 0x00008000, VmSettings.ReadShare },
            { 0x00100000, VmSettings.ShutdownProcTree }, { 0x00200000, VmSettings.DEPCompat },
            { 0x08000000, VmSettings.IndicateElevated }, { 0x80000000, VmSettings.FaultExecutables },
        };

        // bit of the extended flags for each setting
        static readonly Dictionary<int, VmSettings> _settingsByFlagExBit = new Dictionary<int, VmSettings>
        {
            { 0, VmSettings.HonorWow6464Access }, { 2, VmSettings.SuppressPopups }, { 3, VmSettings.HideShellWindow },
            { 4, VmSettings.PeriodicRegFlush }, { 5, VmSettings.EnableActiveDrm }, { 6, VmSettings.DisableAllDrm },
            { 7, VmSettings.EnableDiagnostics }, { 8, VmSettings.ForceWriteCopyIsolation }, { 10, VmSettings.EnableCrashLogging },
            { 12, VmSettings.AttachConsole }, { 13, VmSettings.MergePathEnvVars }, { 14, VmSettings.MergeVmSettings },
            { 15, VmSettings.DumpStdStreams }, { 16, VmSettings.IsDriverSVM }, { 18, VmSettings.RuntimePatching },
            { 19, VmSettings.ForceEntryLayerIsolation }, { 20, VmSettings.WaitForChildOnly },
            { 21, VmSettings.ForceEnvironmentVariablesWriteCopyIsolation }, { 22, VmSettings.IsContainer },
            { 23, VmSettings.HttpUrlPassthrough }, { 24, VmSettings.MergeStartupDir }, { 25, VmSettings.AllowGlobalWindowHooks },
            { 26, VmSettings.BreakIdenticalSendMessageRecursion }, { 27, VmSettings.ExtendedWinXPCompatibility },
            { 28, VmSettings.IsolateProcessNames }, { 29, VmSettings.IsolateNonSystemDrives }, { 30, VmSettings.IsolateNetworkShares },
            { 33, VmSettings.DisableProxySupportForRouteMaps }, { 34, VmSettings.IsolateDDE },
            { 35, VmSettings.ExtendedAppLockerCompatibility }, { 37, VmSettings.AggressiveRegistrySandboxCachePolicy },
            { 38, VmSettings.ChromiumSupport }, { 39, VmSettings.HandleExplorerShellEx }, { 40, VmSettings.BootstrapWait },
            { 41, VmSettings.DisableFontPreload }, { 42, VmSettings.UseDllInjection }, { 43, VmSettings.HideElevated },
            { 44, VmSettings.IsolateComActiveObjects }, { 45, VmSettings.IsolateProcessEnumeration },
            { 46, VmSettings.IsolateDragDrop }, { 47, VmSettings.CacheFileInfo }, { 48, VmSettings.IsolatePrinters },
            { 49, VmSettings.FastPathResolution }, { 50, VmSettings.IsolateScreenCapture }, { 51, VmSettings.UseNativeConsoleHost },
            { 52, VmSettings.CompiledArm64 }, { 56, VmSettings.IsolateOfficeSppLicensing },
        };

        /// <summary>
        /// The settings an image's flags (as its configuration gives them) turn on.
        /// </summary>
        public static List<VmSettings> MakeSettingsListFromFlags(uint flags)
        {
            return _settingsByFlag.Where(e => (flags & e.Key) != 0).Select(e => e.Value).ToList();
        }

        public static List<VmSettings> MakeSettingsListFromFlagsEx(ulong flagsEx)
        {
            return _settingsByFlagExBit.Where(e => (flagsEx & (1UL << e.Key)) != 0).Select(e => e.Value).ToList();
        }
    }
}
