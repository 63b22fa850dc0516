#region Using Directives

using System.Linq;

#endregion

namespace PelvaZa
{
    /// <summary>
    /// Defines additional options that can be used when initializing the sandbox engine.
    /// </summary>
    public enum VmSettings
    {
        /// <summary>
        /// Spawn virtualization session.
        /// </summary>
        SpawnVm = 0,

        /// <summary>
        /// Enable the read-only disk optimization.
        /// </summary>
        ReadOnly = 1,

        /// <summary>
        /// Suppress storing diagnostics information in the event log.
        /// </summary>
        SuppressLogging = 2,

        /// <summary>
        /// Support accurate folder example (i.e.: folder overrides).
        /// </summary>
        AccurateFolders = 3,

        /// <summary>
        /// Spawn COM surrogate servers in isolation.
        /// </summary>
        SpawnComServers = 4,

        /// <summary>
        /// Isolate standard system dialog boxes.
        /// </summary>
        IsolateWindowsClasses = 5,

        /// <summary>
        /// Indicate virtualization to the virtualized process.
        /// </summary>
        IndicateVirtualization = 6,

        /// <summary>
        /// Enable read-share optimization.
        /// </summary>
        ReadShare = 7,

        /// <summary>
        /// DRM application compatibility.
        /// </summary>
        DRMCompat = 8,

        /// <summary>
        /// Track and shutdown proctree when process exits.
        /// We do NOT need to attach to jobs if this is desired.
        /// </summary>
        ShutdownProcTree = 9,

        /// <summary>
        /// Data execution provention compatibility.
        /// </summary>
        DEPCompat = 10,

        /// <summary>
        /// Indicate elevation to the virtualized process.
        /// </summary>
        IndicateElevated = 11,

        /// <summary>
        /// Suppress injection into non spawned processes.
        /// </summary>
        SuppressInjection = 12,

        /// <summary>
        /// Launch PE in a suspended state and fault it back into memory more controlled.
        /// </summary>
        FaultExecutables = 13,

        /// <summary>
        /// Respect Win64 Access.
        /// </summary>
        HonorWow6464Access = 14,

        /// <summary>
        /// Suppress creating any popups (i.e.: MessageBox, UserCreds, UserNotificationCenter).
        /// </summary>
        SuppressPopups = 15,

        /// <summary>
        /// Hide shell and system tray apps (i.e. shell_traywnd and NotifyIconWindow).
        /// </summary>
        HideShellWindow = 16,

        /// <summary>
        /// Periodically flush registry changes (i.e. regflush()) in the SCB.
        /// </summary>
        PeriodicRegFlush = 17,

        /// <summary>
        /// Override the DRM sandbox hosted with an active DRM system isolation mode.
        /// </summary>
        EnableActiveDrm = 18,

        /// <summary>
        /// Force disable DRM regardless.
        /// </summary>
        DisableAllDrm = 19,

        /// <summary>
        /// Enable debugging and diagnostics.
        /// </summary>
        EnableDiagnostics = 20,

        /// <summary>
        /// Force write copy isolation on the entry layer
        /// </summary>
        ForceWriteCopyIsolation = 21,

        /// <summary>
        /// Enable crash logging.
        /// </summary>
        EnableCrashLogging = 22,

        /// <summary>
        /// Attach to an existing console (implies shutdown proctree and close the console when the proctree terminates).
        /// </summary>
        AttachConsole = 23,

        /// <summary>
        /// Merge path while applying environment
        /// </summary>
        MergePathEnvVars = 24,

        /// <summary>
        /// Merge other settings.
        /// </summary>
        MergeVmSettings = 25,

        /// <summary>
        /// Dump stardard stream information by process.
        /// </summary>
        DumpStdStreams = 26,

        /// <summary>
        /// Indicates single virtualized process launched by shell execute or createprocess
        /// </summary>
        IsDriverSVM = 27,

        /// <summary>
        /// Enables runtime patching.
        /// </summary>
        RuntimePatching = 28,

        /// <summary>
        /// Forces the entry layer to preserve isolation.
        /// </summary>
        ForceEntryLayerIsolation = 29,

        /// <summary>
        /// Instructs the host to force deletion of the environment and dispose of all of its contents.
        /// </summary>
        DeleteSandbox = 30,

        /// <summary>
        /// Host will kill child process if it outlives the target parent.
        /// </summary>
        WaitForChildOnly = 31,

        /// <summary>
        /// Force set environment variables to be write copy isolated.
        /// </summary>
        ForceEnvironmentVariablesWriteCopyIsolation = 32,

        /// <summary>
        /// Indicates that the sandbox is a container sandbox.
        /// </summary>
        IsContainer = 33,

        /// <summary>
        /// HTTP and URL request passthrough.
        /// </summary>
        HttpUrlPassthrough = 34,

        /// <summary>
        /// Merge startup dir settings.
        /// </summary>
        MergeStartupDir = 35,

        /// <summary>
        /// Allow global windows hooks
        /// </summary>
        AllowGlobalWindowHooks = 36,

        /// <summary>
        /// Break identical SendMessage recursion
        /// </summary>
        BreakIdenticalSendMessageRecursion = 37,

        /// <summary>
        /// Extended winxp compatibility (legacy)
        /// </summary>
        ExtendedWinXPCompatibility = 38,

        /// <summary>
        /// Isolate process names
        /// </summary>
        IsolateProcessNames = 39,

        /// <summary>
        /// Isolate non-system drive operations.
        /// </summary>
        IsolateNonSystemDrives = 40,

        /// <summary>
        /// Isolate network shares operations.
        /// </summary>
        IsolateNetworkShares = 41,

        /// <summary>
        /// Disable internet proxy and support.
        /// </summary>
        DisableProxySupportForRouteMaps = 42,

        /// <summary>
        /// Isolate DDE.
        /// </summary>
        IsolateDDE = 43,

        /// <summary>
        /// Support AppLocker.
        /// </summary>
        ExtendedAppLockerCompatibility = 44,

        /// <summary>
        /// Use an aggresive sandbox cache policy for the registry.
        /// </summary>
        AggressiveRegistrySandboxCachePolicy = 45,

        /// <summary>
        /// Adopt ActivateOnProcessCreation feature for chromium threads.
        /// </summary>
        ChromiumSupport = 46,

        /// <summary>
        /// Inherit Explorer shell extensions and contextmenushandlers.
        /// </summary>
        HandleExplorerShellEx = 47,

        /// <summary>
        /// Add a slight delay before process initialization occurs.
        /// </summary>
        BootstrapWait = 48,

        /// <summary>
        /// Disable font preloader support.
        /// </summary>
        DisableFontPreload = 49,

        /// <summary>
        /// Use DLL injection.
        /// </summary>
        UseDllInjection = 50,

        /// <summary>
        /// Hide elevation.
        /// </summary>
        HideElevated = 51,

        /// <summary>
        /// Isolate COM Active Objects. Separates Read and Write views between application cache and system context.
        /// </summary>
        IsolateComActiveObjects = 52,

        /// <summary>
        /// Isolate process enumeration.
        /// </summary>
        IsolateProcessEnumeration = 53,

        /// <summary>
        /// Isolate drag and drop operations.
        /// </summary>
        IsolateDragDrop = 54,

        /// <summary>
        /// Cacheing file info for overlay
        /// </summary>
        CacheFileInfo = 55,

        /// <summary>
        /// Isolate printer operations.
        /// </summary>
        IsolatePrinters = 56,

        /// <summary>
        /// Fast path resolution.
        /// </summary>
        FastPathResolution = 57,

        /// <summary>
        /// Isolate screen capture operations (e.g. BitBlt, etc.).
        /// </summary>
        IsolateScreenCapture = 58,

        /// <summary>
        /// Use native command host implementation for console operations (e.g. cmd.exe vs conhost.exe).
        /// </summary>
        UseNativeConsoleHost = 59,

        /// <summary>
        /// Run native_arm64 components from the compiled ACEBase_arm64.
        /// </summary>
        CompiledArm64 = 60,

        /// <summary>
        /// Isolate Office/SPP licensing activation calls (e.g. SLIsGenuineLocal) against a per-launch isolated licensing state.
        /// </summary>
        IsolateOfficeSppLicensing = 61,

        /// <summary>
        /// Turn copy-on-write off for the sandbox.
        /// </summary>
        NoCow = 62,

        /// <summary>
        /// Override the root of the virtual file system.
        /// </summary>
        RootOverride = 63,

        /// <summary>
        /// Override the redirector of the virtual file system root.
        /// </summary>
        RootRedirectorOverride = 64,

        /// <summary>
        /// Do not force hooks into processes (e.g. a plain command prompt).
        /// </summary>
        NoForceHooks = 65,
    }
}
