namespace PelvaZa.Config
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Xml;

    using Xenocode.Client.Attributes;

    using Braretro.Common.Utility;
    using PelvaZa.Config.Extensions;

    [RenameSymbol(false, Inherit = true)]
    public class VirtualizationSettings : IConfigHandler
    {
        /// <summary>
        /// Used as the value of MinimumSandboxSpaceAvail and is also the default set in the
        /// constructor.
        /// </summary>
        public const int DisableMinimumSandboxSizeCheck = -1;
        /// <summary>
        /// Expanded once, when the type initializes, using the publisher name at that moment. The
        /// @...@ tokens are left for later substitution.
        /// </summary>
        public static string DefaultSandboxLocation = string.Format(@"@APPDATALOCAL@\{0}\Sandbox\@TITLE@\@VERSION@", AppSettings.Publisher);

        private Configuration _config;

        private bool _fTrimUACManifest;
        private bool _fForceFIPSCompliance;
        private bool _fNotifyProcessStarts;
        private bool _fEnableLegacySecurityPassthrough;
        private bool _fForceReadShareFiles;
        private bool _fEnableArmadilloShim;
        private bool _fAVStubExeShim;
        private bool _fLaunchChildProcsAsUser;
        private bool _fForceIndicateRunningElevated;
        private bool _fDeleteSandbox;
        private bool _fShutdownProcessTree;
        private bool _fWaitForChildOnly;
        private bool _fEnhancedDEPCompatibility;
        private bool _fAccurateFolders;
        private bool _fHideElevated;
        private bool _fUseDllInjection;
        private bool _fFastPathResolution;
        private bool _fIsolateScreenCapture;
        private bool _fUseNativeConsoleHost;
        private bool _fIsolateOfficeSppLicensing;
        private bool _fCacheFileInfo;
        private bool _fIsolateComActiveObjects;
        private bool _fIsolateProcessEnumeration;
        private bool _fIsolateWindowsClasses;
        private bool _fIsolateDragDrop;
        private bool _fIsolatePrinters;
        private bool _fSuppressBranding;
        private bool _fSuppressLogging;
        private bool _fReadOnlyVirtualization;
        private bool _fDisableXenocodeCommandLine;
        private bool _fSuppressSandboxCollisionCheck;
        private bool _fHookMsi;
        private bool _fNullifyLpcSID;
        private bool _fDisableDllInjection;
        private bool _fHonorWow6464AccessFlag;
        private bool _fSuppressPopups;
        private bool _fHideShellWindow;
        private bool _fEnableActiveDrm;
        private bool _fDisableAllDrm;
        private bool _fIsDriverSVM;
        private bool _fForceEntryLayerIsolation;
        private bool _fHttpUrlPassthrough;
        private bool _fMergeStartupDir;
        private bool _fAllowGlobalWindowHooks;
        private bool _fBreakIdenticalSendMessageRecursion;
        private bool _fExtendedWinXPCompatibility;
        private bool _fIsolateProcessNames;
        private bool _fIsolateNonSystemDrives;
        private bool _fIsolateNetworkShares;
        private bool _fDisableProxySupportForRouteMaps;
        private bool _fIsolateDDE;
        private bool _fAggressiveRegistrySandboxCachePolicy;
        private bool _fChromiumSupport;
        private bool _fHandleExplorerShellEx;
        private ChildProcessVirtualization _childProcVirtualization;
        private bool _fExeOptimization;
        private bool _fCompressPayload;
        private string _sSandbox;
        private string _sStubExeCachePath;
        private string _sSpoonCachePath;
        private Subsystem _subsystem;
        private TargetArchitecture _targetArchitecture;
        private TargetPlatformEnum _targetPlatform;
        private bool _fRequireSessionTicket;
        private bool _fFaultExecutablesIntoSandbox;
        private int _cMinStackSize;
        private string _sSqlInstanceName;
        private string _sAntiVirusExceptionList;
        private int _cMinSandboxSpaceAvail;

        private bool _fChanged;

        public Configuration ParentConfig { get { return _config; } }

        /// <summary>
        /// If this is true then we'll strip the requestedExecutionLevel="requireAdministrator"
        /// part of the manifest that normally comes with every executable created by Visual Studio
        /// </summary>
        public bool TrimUACManifest
        {
            get { return _fTrimUACManifest; }
            set
            {
                // Every setter follows this pattern: it calls MarkChanged only when the value
                // actually differs, so assigning the same value leaves Changed untouched.
                if (value != _fTrimUACManifest)
                {
                    _fTrimUACManifest = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Forces use of FIPS-compliant crypto providers in the rare instances where an exception
        /// is thrown when trying to init a .NET CAPI provider
        /// WARNING: Any code that calls down into an unmanaged CAPI provider that was NOT instantiated
        /// with an explicit CryptoConfig.CreateFromName call will fail!
        /// </summary>
        public bool ForceFIPSCompliance
        {
            get { return _fForceFIPSCompliance; }
            set
            {
                if (value != _fForceFIPSCompliance)
                {
                    _fForceFIPSCompliance = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Normally file name consistency is enforced (GetModuleFileName returns the same path passed into CreateProcess).
        /// This is undesirable when starting a managed app, because the framework expects the shortname version calls to get started.
        /// This implements the polymorphic "spoon" shell.
        /// </summary>
        public bool NotifyProcessStarts
        {
            get { return _fNotifyProcessStarts; }
            set
            {
                if (value != _fNotifyProcessStarts)
                {
                    _fNotifyProcessStarts = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// By default all process calls go through the legacy security hooks.  This is undesirable in cases such as Internet Explorer
        /// where kernel handle secured objects, such as events, are created by the parent process and then passed on to the spawned
        /// process.  This allows this to work without the deadlocks that occur if the the child inherits the parent's compatibility flags
        /// </summary>
        public bool EnableLegacySecurityPassthrough
        {
            get { return _fEnableLegacySecurityPassthrough; }
            set
            {
                if (value != _fEnableLegacySecurityPassthrough)
                {
                    _fEnableLegacySecurityPassthrough = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Propagate a different interpretation of the FILE_SHARE_READ flag from CreateFile and OpenFile
        /// </summary>
        public bool ForceReadShareFiles
        {
            get { return _fForceReadShareFiles; }
            set
            {
                if (value != _fForceReadShareFiles)
                {
                    _fForceReadShareFiles = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Inserts shim code into Armadillo-packaged apps that supports network-access, customized-silent UI, and closed-network DRM license access
        /// </summary>
        public bool EnableArmadilloShim
        {
            get { return _fEnableArmadilloShim; }
            set
            {
                if (value != _fEnableArmadilloShim)
                {
                    _fEnableArmadilloShim = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Normally when one EXE launches another using the spoon, the new process is spooned using the same executable name.  If this
        /// setting is enabled the child process will be spooned with a different executable name.  By default AV programs treat such
        /// EXEs with their own name as 'spoons', which may be a desirable behavior
        /// </summary>
        public bool EnableAVStubExeShim
        {
            get { return _fAVStubExeShim; }
            set
            {
                if (value != _fAVStubExeShim)
                {
                    _fAVStubExeShim = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// When true, will replace CreateProcessAsUser on XP/2k3 with CreateProcessWithTokenW, thereby allowing existing processes to launch outside the sandbox.
        /// When false, allow for scenario in which user account does not have SeImpersonatePrivilege.
        /// </summary>
        public bool LaunchChildProcsAsUser
        {
            get { return _fLaunchChildProcsAsUser; }
            set
            {
                if (value != _fLaunchChildProcsAsUser)
                {
                    _fLaunchChildProcsAsUser = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// When true, the process will always indicate that it is running elevated
        /// </summary>
        public bool ForceIndicateRunningElevated
        {
            get { return _fForceIndicateRunningElevated; }
            set
            {
                if (value != _fForceIndicateRunningElevated)
                {
                    _fForceIndicateRunningElevated = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Whent he last process based on a particular sandbox exits, this flag can be used to govern whether the application data
        /// for that exe is removed.  
        /// </summary>
        public bool DeleteSandbox
        {
            get { return _fDeleteSandbox; }
            set
            {
                if (value != _fDeleteSandbox)
                {
                    _fDeleteSandbox = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Always shut down all processes in the process tree if any process in the tree has exited.
        /// </summary>
        public bool ShutdownProcessTree
        {
            get { return _fShutdownProcessTree; }
            set
            {
                if (value != _fShutdownProcessTree)
                {
                    _fShutdownProcessTree = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// If true, use the existence and signal state of the tree's shutdown event to determine if the entry layer should wait for
        /// the child process instead of waiting on the child and its descendents.
        /// </summary>
        public bool WaitForChildOnly
        {
            get { return _fWaitForChildOnly; }
            set
            {
                if (value != _fWaitForChildOnly)
                {
                    _fWaitForChildOnly = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// If true, the process always allocates its VM segment at the system's page size for compatibility with programs that depend 
        /// on such behavior on Win64.
        /// </summary>
        public bool EnhancedDEPCompatibility
        {
            get { return _fEnhancedDEPCompatibility; }
            set
            {
                if (value != _fEnhancedDEPCompatibility)
                {
                    _fEnhancedDEPCompatibility = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// If true, then the Shell folder paths will be appended to the virtual path, otherwise they'll
        /// be presented using the (pseudo) fixed shortcuts
        /// </summary>
        public bool AccurateFolders
        {
            get { return _fAccurateFolders; }
            set
            {
                if (value != _fAccurateFolders)
                {
                    _fAccurateFolders = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// If enabled request is always denied on UAC dialog
        /// </summary>
        public bool HideElevated
        {
            get { return _fHideElevated; }
            set
            {
                if (value != _fHideElevated)
                {
                    _fHideElevated = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Determines whether we mark the app as eligible for DLL injection
        /// Typically enable this for most apps, defaults to false
        /// WARNING: you cannot debug an application if you have this turned on - it will result in errors
        /// </summary>
        public bool UseDllInjection
        {
            get { return _fUseDllInjection; }
            set
            {
                if (value != _fUseDllInjection)
                {
                    _fUseDllInjection = value;
                    MarkChanged();
                }
            }

        }
        /// <summary>
        /// If the system recognizes a canonical path (aka LFN or 8.3 path) then it will resolve the path using 
        /// direct path subtraction.
        /// </summary>
        public bool FastPathResolution
        {
            get { return _fFastPathResolution; }
            set
            {
                if (value != _fFastPathResolution)
                {
                    _fFastPathResolution = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// This setting controls whether the screenshot used for Windows 7 Guided Searching is taken in true vm or in elevated child
        /// </summary>
        public bool IsolateScreenCapture
        {
            get { return _fIsolateScreenCapture; }
            set
            {
                if (value != _fIsolateScreenCapture)
                {
                    _fIsolateScreenCapture = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// This setting controls whether to use the legacy console host implementation or the native api for VM command line applications.
        /// true - console is hosted with the native interface
        /// false - console is hosted with the legacy interface
        /// 
        /// This is currently targeted directly at our PowerShell client
        /// </summary>
        public bool UseNativeConsoleHost {
            get { return _fUseNativeConsoleHost; }
            set {
                if (value != _fUseNativeConsoleHost)
                {
                    _fUseNativeConsoleHost = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Controls whether to propagate sppsvc activation to local server
        /// false - (default) Force sppsvc activation to local server non-virtualized (inheritcompatibility) use ExeIsolationPolicy whitelist and volatile to override
        /// true - Allow sppsvc service to activate (virtually) if it's not already in the service list
        /// 
        /// Note: sppsvc (KMS) activation determines whether to deactive office entitlement across devices using the same MAK/Activation key
        /// This should only be targeted at Office exe entry layers as a way to prevent unnecessarily polluting 3rd party app VMs with ActiveMAK
        /// activation state.
        /// 
        /// Known Issue: If service is not activated, driven from process compatibility state, if local sppsvc server does not get spun up first
        /// the true VM server will be activated instead, and the activated Active KMS services will run in the true VM polluting this as well
        /// </summary>
        public bool IsolateOfficeSppLicensing
        {
            get { return _fIsolateOfficeSppLicensing; }
            set
            {
                if (value != _fIsolateOfficeSppLicensing)
                {
                    _fIsolateOfficeSppLicensing = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// This setting controls whether file information (FILEINFO) is cached at runtime
        /// </summary>
        public bool CacheFileInfo
        {
            get { return _fCacheFileInfo; }
            set
            {
                if (value != _fCacheFileInfo)
                {
                    _fCacheFileInfo = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// This setting isolates all COM running objects to the VM.  Only true runtime COM activation happens in the true system.
        /// This overrides bloodline compatibility state to prevent bad apps from polluting all apps in the VM globally with bad state
        /// </summary>
        public bool IsolateComActiveObjects
        {
            get { return _fIsolateComActiveObjects; }
            set
            {
                if (value != _fIsolateComActiveObjects)
                {
                    _fIsolateComActiveObjects = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Toolhelp32Snapshot appends non-ENTRY LAYER proccesses to the process tree in order to handle some anti-virus <->
        /// anti-virus interations properly
        /// </summary>
        public bool IsolateProcessEnumeration
        {
            get { return _fIsolateProcessEnumeration; }
            set
            {
                if (value != _fIsolateProcessEnumeration)
                {
                    _fIsolateProcessEnumeration = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Windows classes in a virtual app can optionally be isolated (for global state) or allowed to interact with
        /// the true virtual service (less compatible, but fewer issues with spawning additional preview managed apps
        /// under the control of Visual Studio).  The default is to isolate window classes on a per-application
        /// basis to maximize app compatiblity.
        /// </summary>
        public bool IsolateWindowClasses
        {
            get { return _fIsolateWindowsClasses; }
            set
            {
                if (value != _fIsolateWindowsClasses)
                {
                    _fIsolateWindowsClasses = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Enables drag and drop support into an executable. This is currently supported for Office only.
        /// WARNING: This can open up potential security holes for example for Adobe reader so it is disabled by default
        /// </summary>
        public bool IsolateDragDrop
        {
            get { return _fIsolateDragDrop; }
            set
            {
                if (value != _fIsolateDragDrop)
                {
                    _fIsolateDragDrop = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Printers can optionally be isolated from the real printers - usually this is necessary
        /// if you have existing virtual printers or enable things like NotifyProcessSpawns
        /// </summary>
        public bool IsolatePrinters
        {
            get { return _fIsolatePrinters; }
            set
            {
                if (value != _fIsolatePrinters)
                {
                    _fIsolatePrinters = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// If true then we don't show the splash screen when a virtual app is launched
        /// </summary>
        public bool SuppressBranding
        {
            get { return _fSuppressBranding; }
            set
            {
                if (value != _fSuppressBranding)
                {
                    _fSuppressBranding = value;
                    MarkChanged();
                }
            }
        }
        public bool SuppressLogging
        {
            get { return _fSuppressLogging; }
            set
            {
                if (value != _fSuppressLogging)
                {
                    _fSuppressLogging = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Simulates the Black Tower read-only security rights for a spoon executable
        /// </summary>
        public bool ReadOnlyVirtualization
        {
            get { return _fReadOnlyVirtualization; }
            set
            {
                if (value != _fReadOnlyVirtualization)
                {
                    _fReadOnlyVirtualization = value;
                    MarkChanged();
                }
            }
        }
        /// <summary>
        /// Disable the "xebuild" command line
        /// </summary>
        public bool DisableXenocodeCommandLine
        {
            get { return _fDisableXenocodeCommandLine; }
            set
            {
                if (value != _fDisableXenocodeCommandLine)
                {
                    _fDisableXenocodeCommandLine = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Suppress the error that occurs when a app creation has conflicting assembly or sandbox
        /// settings
        /// 
        /// For the white-label scenario.
        /// </summary>
        public bool SuppressSandboxCollisionCheck
        {
            get { return _fSuppressSandboxCollisionCheck; }
            set
            {
                if (value != _fSuppressSandboxCollisionCheck)
                {
                    _fSuppressSandboxCollisionCheck = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Hook Microsoft Installer in order to allow it to be virtualized
        /// </summary>
        public bool HookMsi
        {
            get { return _fHookMsi; }
            set
            {
                if (value != _fHookMsi)
                {
                    _fHookMsi = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Nullify the SID in Lpc Messages
        /// </summary>
        public bool NullifyLpcSID
        {
            get { return _fNullifyLpcSID; }
            set
            {
                if (value != _fNullifyLpcSID)
                {
                    _fNullifyLpcSID = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Disable Dll Injection Attempts from VirtualAppEntry.
        /// </summary>
        public bool DisableDllInjection
        {
            get { return _fDisableDllInjection; }
            set
            {
                if (value != _fDisableDllInjection)
                {
                    _fDisableDllInjection = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Honor the Win64_64 access flag when opening keys.  If failed, retry with new flag.  Still open key 
        /// on with native view if failed
        /// </summary>
        public bool HonorWow6464AccessFlag
        {
            get { return _fHonorWow6464AccessFlag; }
            set
            {
                if (value != _fHonorWow6464AccessFlag)
                {
                    _fHonorWow6464AccessFlag = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// This feature should NOT be used, it is added to browser tools that spawn new IE tabs that seem to show dialogs for network connection failures
        /// and prevents any child process from showing dialogs.  use this to version this internal feature so we don't break it exe to exe
        /// </summary>
        public bool SuppressPopups
        {
            get { return _fSuppressPopups; }
            set
            {
                if (value != _fSuppressPopups)
                {
                    _fSuppressPopups = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Hide the shell window.  Just used internally to hide the VM shell window based on the flags from an existing 
        /// process (ie hiding the VM window)
        /// </summary>
        public bool HideShellWindow
        {
            get { return _fHideShellWindow; }
            set
            {
                if (value != _fHideShellWindow)
                {
                    _fHideShellWindow = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Enable active VM DRM...used for versioning only
        /// </summary>
        public bool EnableActiveDrm
        {
            get { return _fEnableActiveDrm; }
            set
            {
                if (value != _fEnableActiveDrm)
                {
                    _fEnableActiveDrm = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Disable ALL DRM 
        /// </summary>
        public bool DisableAllDrm
        {
            get { return _fDisableAllDrm; }
            set
            {
                if (value != _fDisableAllDrm)
                {
                    _fDisableAllDrm = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Indicates that this is VM driver manager
        /// </summary>
        public bool IsDriverSVM
        {
            get { return _fIsDriverSVM; }
            set
            {
                if (value != _fIsDriverSVM)
                {
                    _fIsDriverSVM = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Forces Entry Layer Isolation (only in hardened vm architecture)
        /// </summary>
        public bool ForceEntryLayerIsolation
        {
            get { return _fForceEntryLayerIsolation; }
            set
            {
                if (value != _fForceEntryLayerIsolation)
                {
                    _fForceEntryLayerIsolation = value;
                    MarkChanged();
                }
            }
        }


        /// <summary>
        /// When enabled, FILE|JSONP:// URLs that refer to contents outside of the sandbox are always launched in the true vm
        /// </summary>
        public bool HttpUrlPassthrough
        {
            get { return _fHttpUrlPassthrough; }
            set
            {
                if (value != _fHttpUrlPassthrough)
                {
                    _fHttpUrlPassthrough = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Whenever launching a process cause the parent to exit, merge the parents startupinfo directory with it
        /// </summary>
        public bool MergeStartupDir
        {
            get { return _fMergeStartupDir; }
            set
            {
                if (value != _fMergeStartupDir)
                {
                    _fMergeStartupDir = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Allow a VM process to doorstop another process
        /// WARNING: This can affect other non-virtual processes
        /// </summary>
        public bool AllowGlobalWindowHooks
        {
            get { return _fAllowGlobalWindowHooks; }
            set
            {
                if (value != _fAllowGlobalWindowHooks)
                {
                    _fAllowGlobalWindowHooks = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Enable breaking recursion in SendMessage.
        /// 
        /// If the process being merged by the compat shim has an HWND as the middle DWORD address
        /// OR that HWND is found in the global table (made by this shim), then DLL redirection is a no-go
        /// </summary>
        public bool BreakIdenticalSendMessageRecursion
        {
            get { return _fBreakIdenticalSendMessageRecursion; }
            set
            {
                if (value != _fBreakIdenticalSendMessageRecursion)
                {
                    _fBreakIdenticalSendMessageRecursion = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Allow an old virtual app to use additional procs that are not normally supported
        /// </summary>
        public bool ExtendedWinXPCompatibility
        {
            get { return _fExtendedWinXPCompatibility; }
            set
            {
                if (value != _fExtendedWinXPCompatibility)
                {
                    _fExtendedWinXPCompatibility = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Allow process scans to see true process names outside the virtual layer AND allow a virtual
        /// process to see processes in the true vm
        /// </summary>
        public bool IsolateProcessNames
        {
            get { return _fIsolateProcessNames; }
            set
            {
                if (value != _fIsolateProcessNames)
                {
                    _fIsolateProcessNames = value;
                    MarkChanged();
                }
            }
        }


        public bool IsolateNonSystemDrives
        {
            get { return _fIsolateNonSystemDrives; }
            set
            {
                if (value != _fIsolateNonSystemDrives)
                {
                    _fIsolateNonSystemDrives = value;
                    MarkChanged();
                }
            }
        }


        public bool IsolateNetworkShares
        {
            get { return _fIsolateNetworkShares; }
            set
            {
                if (value != _fIsolateNetworkShares)
                {
                    _fIsolateNetworkShares = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Whether to ignore the Route Maps when passing paths through the MergedProxy to the OS
        /// </summary>
        public bool DisableProxySupportForRouteMaps
        {
            get { return _fDisableProxySupportForRouteMaps; }
            set
            {
                if (value != _fDisableProxySupportForRouteMaps)
                {
                    _fDisableProxySupportForRouteMaps = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Isolate DDE messages from go to the inbound once they're terminated
        /// </summary>
        public bool IsolateDDE
        {
            get { return _fIsolateDDE; }
            set
            {
                if (value != _fIsolateDDE)
                {
                    _fIsolateDDE = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Enable a more aggressive registry sandbox cache policy
        /// </summary>
        public bool AggressiveRegistrySandboxCachePolicy
        {
            get { return _fAggressiveRegistrySandboxCachePolicy; }
            set
            {
                if (value != _fAggressiveRegistrySandboxCachePolicy)
                {
                    _fAggressiveRegistrySandboxCachePolicy = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Acknowledge that this virtual app contains a Chromium browser
        /// </summary>
        public bool ChromiumSupport
        {
            get { return _fChromiumSupport; }
            set
            {
                if (value != _fChromiumSupport)
                {
                    _fChromiumSupport = value;
                    MarkChanged();
                }
            }
        }

        public bool HandleExplorerShellEx
        {
            get { return _fHandleExplorerShellEx; }
            set
            {
                if (value != _fHandleExplorerShellEx)
                {
                    _fHandleExplorerShellEx = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Contains flags for how/when a child will be virtualized
        /// </summary>
        public ChildProcessVirtualization ChildProcessVirtualization { get { return _childProcVirtualization; } }


        /// <summary>
        /// True if an existing exe file should be optimized during the add process
        /// </summary>
        public bool ExeOptimization
        {
            get { return _fExeOptimization; }
            set
            {
                if (value != _fExeOptimization)
                {
                    _fExeOptimization = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// True if the spoon stub should be compressed independently from the rest of the payload
        /// </summary>
        public bool CompressPayload
        {
            get { return _fCompressPayload; }
            set
            {
                if (value != _fCompressPayload)
                {
                    _fCompressPayload = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Full path to the Virtual App file system staging location
        /// </summary>
        public string SandboxLocation
        {
            get { return _sSandbox; }
            set
            {
                if (value != _sSandbox)
                {
                    _sSandbox = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// If set, use this path for cache up our internal Stub.exe file on the launching machine.
        /// This is the location that slim Update Packages are merged upon.  
        /// </summary>
        public string StubExeCachePath
        {
            // A null backing value reads as an empty string. The setter still compares against the
            // raw field, so setting an empty string over a null field counts as a change.
            get { return _sStubExeCachePath == null ? string.Empty : _sStubExeCachePath; }
            set
            {
                if (value != _sStubExeCachePath)
                {
                    _sStubExeCachePath = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// If set, use this path for cache up our internal Stub.exe file on the launching machine.
        /// This is the location that slim Update Packages are merged upon.  
        /// </summary>
        public string SpoonCachePath
        {
            get { return _sSpoonCachePath == null ? string.Empty : _sSpoonCachePath; }
            set
            {
                if (value != _sSpoonCachePath)
                {
                    _sSpoonCachePath = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Default subsystem used for a VM process that doesn't already have one
        /// </summary>
        public Subsystem SubSystem
        {
            get { return _subsystem; }
            set
            {
                if (_subsystem != value)
                {
                    // The change is marked before the value is stored, which is the reverse of the
                    // other setters. MarkChanged does not read this field, so the order has no
                    // effect.
                    MarkChanged();
                    _subsystem = value;
                }
            }
        }

        /// <summary>
        /// The current .NET target architecture EXE FORMAT used to process apps that were not already assigned one
        /// </summary>
        public TargetArchitecture TargetArchitecture
        {
            get { return _targetArchitecture; }
            set
            {
                if (_targetArchitecture != value)
                {
                    MarkChanged();
                    _targetArchitecture = value;
                }
            }
        }

        /// <summary>
        /// The current processor target platform used to process apps that were not already assigned one
        /// </summary>
        public TargetPlatformEnum TargetPlatform
        {
            get { return _targetPlatform; }
            set
            {
                if (_targetPlatform != value)
                {
                    MarkChanged();
                    _targetPlatform = value;
                }
            }
        }

        /// <summary>
        /// If set to true, runtime egress policy checks for virtual apps that connect to external virtual services will 
        /// require a service generated ticked to be included with the message
        /// </summary>
        public bool RequireSessionTicket
        {
            get { return _fRequireSessionTicket; }
            set
            {
                if (_fRequireSessionTicket != value)
                {
                    _fRequireSessionTicket = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Moves all executables into the sandbox
        /// </summary>
        public bool FaultExecutablesIntoSandbox
        {
            get { return _fFaultExecutablesIntoSandbox; }
            set
            {
                if (value != _fFaultExecutablesIntoSandbox)
                {
                    _fFaultExecutablesIntoSandbox = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// 0 disables the management of stack size in virtualized process
        /// </summary>
        public int MinimumStackSize
        {
            get { return _cMinStackSize; }
            set
            {
                if (value != _cMinStackSize)
                {
                    _cMinStackSize = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Specify the SQL named instance to use
        /// </summary>
        public string SqlInstanceName
        {
            get { return _sSqlInstanceName; }
            set
            {
                if (value != _sSqlInstanceName)
                {
                    _sSqlInstanceName = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Specify the overrides to the firewall access group to allow ipc access to 65xxx TCP port required for VM RPC mesh between HVM processes
        /// </summary>
        public string AntiVirusExceptionList
        {
            get { return _sAntiVirusExceptionList; }
            set
            {
                if (value != _sAntiVirusExceptionList)
                {
                    _sAntiVirusExceptionList = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Specify the minimum disk space needed in the sandbox to run
        /// </summary>
        public int MinimumSandboxSpaceAvail
        {
            get { return _cMinSandboxSpaceAvail; }
            set
            {
                if (value != _cMinSandboxSpaceAvail)
                {
                    _cMinSandboxSpaceAvail = value;
                    MarkChanged();
                }
            }
        }


        #region IConfigHandler Members

        public string Name { get { return @"VirtualizationSettings"; } }

        public bool Changed { get { return _fChanged; } }

        /// <summary>
        /// Reads attributes from the reader's current element, then its child elements. Any
        /// attribute that is absent or empty keeps the value set in the constructor, so a partial
        /// file keeps the defaults. A malformed boolean, integer or enum name throws a
        /// FormatException or ArgumentException partway through, leaving the fields read before it
        /// already assigned. Load writes the fields directly and never calls MarkChanged, so
        /// loading does not set Changed.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            string subsystem = reader.GetAttribute("subsystem");

            if (!string.IsNullOrEmpty(subsystem))
            {
                _subsystem = (Subsystem)Enum.Parse(typeof(Subsystem), subsystem, true);
            }

            string targetArchitecture = reader.GetAttribute("targetArchitecture");

            if (!string.IsNullOrEmpty(targetArchitecture))
            {
                _targetArchitecture = (TargetArchitecture)Enum.Parse(typeof(TargetArchitecture), targetArchitecture, true);
            }

            string targetPlatform = reader.GetAttribute("targetPlatform");

            if (!string.IsNullOrEmpty(targetPlatform))
            {
                _targetPlatform = (TargetPlatformEnum)Enum.Parse(typeof(TargetPlatformEnum), targetPlatform, true);
            }

            string sandboxAttrib = reader.GetAttribute("sandboxPath");

            if (!string.IsNullOrEmpty(sandboxAttrib))
            {
                _sSandbox = sandboxAttrib;
            }

            // Unlike the other attributes, this one is assigned without an emptiness check. A
            // missing attribute leaves the field null, and the StubExeCachePath getter turns that
            // null into an empty string.
            _sStubExeCachePath = reader.GetAttribute("stubExeCachePath");

            // Same as the stub cache path: a missing attribute sets the field to null, which
            // SpoonCachePath reads back as an empty string.
            _sSpoonCachePath = reader.GetAttribute("spoonCachePath");

            string disableCommandLine = reader.GetAttribute("disableXenocodeCommandLine");

            if (!string.IsNullOrEmpty(disableCommandLine))
            {
                _fDisableXenocodeCommandLine = Convert.ToBoolean(disableCommandLine);
            }

            string suppressSandboxCollisionCheck = reader.GetAttribute("suppressSandboxCollisionCheck");

            if (!string.IsNullOrEmpty(suppressSandboxCollisionCheck))
            {
                _fSuppressSandboxCollisionCheck = Convert.ToBoolean(suppressSandboxCollisionCheck);
            }

            string exeOptimization = reader.GetAttribute("exeOptimization");

            if (!string.IsNullOrEmpty(exeOptimization))
            {
                _fExeOptimization = Convert.ToBoolean(exeOptimization);
            }

            string compressPayload = reader.GetAttribute("compressPayload");

            if (!string.IsNullOrEmpty(compressPayload))
            {
                _fCompressPayload = Convert.ToBoolean(compressPayload);
            }
            string suppressBranding = reader.GetAttribute("suppressBranding");

            if (!string.IsNullOrEmpty(suppressBranding))
            {
                _fSuppressBranding = Convert.ToBoolean(suppressBranding);
            }

            string suppressLogging = reader.GetAttribute("suppressLogging");

            if (!string.IsNullOrEmpty(suppressLogging))
            {
                _fSuppressLogging = Convert.ToBoolean(suppressLogging);
            }

            string readOnlyVirt = reader.GetAttribute("readOnlyVirtualization");

            if (!string.IsNullOrEmpty(readOnlyVirt))
            {
                _fReadOnlyVirtualization = Convert.ToBoolean(readOnlyVirt);
            }

            string isolateWindowClassesAttrib = reader.GetAttribute("isolateWindowClasses");

            if (!string.IsNullOrEmpty(isolateWindowClassesAttrib))
            {
                _fIsolateWindowsClasses = Convert.ToBoolean(isolateWindowClassesAttrib);
            }

            string deleteSandboxAttrib = reader.GetAttribute("deleteSandbox");

            if (!string.IsNullOrEmpty(deleteSandboxAttrib))
            {
                _fDeleteSandbox = Convert.ToBoolean(deleteSandboxAttrib);
            }

            string shutdownTreeAttrib = reader.GetAttribute("shutdownProcessTree");

            if (!string.IsNullOrEmpty(shutdownTreeAttrib))
            {
                _fShutdownProcessTree = Convert.ToBoolean(shutdownTreeAttrib);
            }

            string waitForChildAttrib = reader.GetAttribute("waitForChildOnly");

            if (!string.IsNullOrEmpty(waitForChildAttrib))
            {
                _fWaitForChildOnly = Convert.ToBoolean(waitForChildAttrib);
            }

            string enhancedDEPAttrib = reader.GetAttribute("enhancedDEPCompatibility");

            if (!string.IsNullOrEmpty(enhancedDEPAttrib))
            {
                _fEnhancedDEPCompatibility = Convert.ToBoolean(enhancedDEPAttrib);
            }

            string notifyProcessStartsAttrib = reader.GetAttribute("notifyProcessStarts");

            if (!string.IsNullOrEmpty(notifyProcessStartsAttrib))
            {
                _fNotifyProcessStarts = Convert.ToBoolean(notifyProcessStartsAttrib);
            }
            string legacySecurityPassThroughAttrib = reader.GetAttribute("enableLegacySecurityPassthrough");

            if (!string.IsNullOrEmpty(legacySecurityPassThroughAttrib))
            {
                _fEnableLegacySecurityPassthrough = Convert.ToBoolean(legacySecurityPassThroughAttrib);
            }

            string trimUACManifest = reader.GetAttribute("trimUACManifest");

            if (!string.IsNullOrEmpty(trimUACManifest))
            {
                _fTrimUACManifest = Convert.ToBoolean(trimUACManifest);
            }

            string forceFIPS = reader.GetAttribute("forceFIPSCompliance");

            if (!string.IsNullOrEmpty(forceFIPS))
            {
                _fForceFIPSCompliance = Convert.ToBoolean(forceFIPS);
            }

            string forceReadShareFiles = reader.GetAttribute("forceReadShareFiles");

            if (!string.IsNullOrEmpty(forceReadShareFiles))
            {
                _fForceReadShareFiles = Convert.ToBoolean(forceReadShareFiles);
            }


            // The attribute name does not match the property name. The enableDRMCompatibility
            // attribute drives EnableArmadilloShim, and GetConfigList writes it back under the
            // same name, so the two must be renamed together.
            string enableArmadilloShim = reader.GetAttribute("enableDRMCompatibility");

            if (!string.IsNullOrEmpty(enableArmadilloShim))
            {
                _fEnableArmadilloShim = Convert.ToBoolean(enableArmadilloShim);
            }

            // enableAltStubexeNaming maps to EnableAVStubExeShim. GetConfigList writes it only
            // when it is true and only into the hidden list.
            string enableAVStubExeShim = reader.GetAttribute("enableAltStubexeNaming");

            if (!string.IsNullOrEmpty(enableAVStubExeShim))
            {
                _fAVStubExeShim = Convert.ToBoolean(enableAVStubExeShim);
            }

            string launchChildrenAsUser = reader.GetAttribute("launchChildProcsAsUser");

            if (!string.IsNullOrEmpty(launchChildrenAsUser))
            {
                _fLaunchChildProcsAsUser = Convert.ToBoolean(launchChildrenAsUser);
            }

            string forceRunningElevated = reader.GetAttribute("forceIndicateRunningElevated");

            if (!string.IsNullOrEmpty(forceRunningElevated))
            {
                _fForceIndicateRunningElevated = Convert.ToBoolean(forceRunningElevated);
            }

            string accurateFolders = reader.GetAttribute("accurateFolders");

            if (!string.IsNullOrEmpty(accurateFolders))
            {
                _fAccurateFolders = Convert.ToBoolean(accurateFolders);
            }

            string hookMsi = reader.GetAttribute("hookMsi");

            if (!string.IsNullOrEmpty(hookMsi))
            {
                _fHookMsi = Convert.ToBoolean(hookMsi);
            }

            string nullifyLpcSID = reader.GetAttribute("nullifyLpcSID");

            if (!string.IsNullOrEmpty(nullifyLpcSID))
            {
                _fNullifyLpcSID = Convert.ToBoolean(nullifyLpcSID);
            }

            string honorWow6464 = reader.GetAttribute("honorWow6464AccessFlag");

            if (!string.IsNullOrEmpty(honorWow6464))
            {
                _fHonorWow6464AccessFlag = Convert.ToBoolean(honorWow6464);
            }

            string suppressPopups = reader.GetAttribute("suppressPopups");

            if (!string.IsNullOrEmpty(suppressPopups))
            {
                _fSuppressPopups = Convert.ToBoolean(suppressPopups);
            }

            string hideShellWindow = reader.GetAttribute("hideShellWindow");

            if (!string.IsNullOrEmpty(hideShellWindow))
            {
                _fHideShellWindow = Convert.ToBoolean(hideShellWindow);
            }

            string disableDllInjection = reader.GetAttribute("disableDllInjection");

            if (!string.IsNullOrEmpty(disableDllInjection))
            {
                _fDisableDllInjection = Convert.ToBoolean(disableDllInjection);
            }

            string requireSessionTicket = reader.GetAttribute("requireSessionTicket");

            if (!string.IsNullOrEmpty(requireSessionTicket))
            {
                _fRequireSessionTicket = Convert.ToBoolean(requireSessionTicket);
            }

            string antiAVExceptionsList = reader.GetAttribute("antiVirusExceptionList");

            if (!String.IsNullOrEmpty(antiAVExceptionsList))
            {
                _sAntiVirusExceptionList = antiAVExceptionsList;
            }

            string faultExecutablesIntoSandbox = reader.GetAttribute("faultExecutablesIntoSandbox");

            if (!string.IsNullOrEmpty(faultExecutablesIntoSandbox))
            {
                _fFaultExecutablesIntoSandbox = Convert.ToBoolean(faultExecutablesIntoSandbox);
            }

            string minStackSize = reader.GetAttribute("minStackSize");

            if (!string.IsNullOrEmpty(minStackSize))
            {
                // Parsed with the invariant culture to match the invariant-culture ToString in
                // GetConfigList. A saved value then reads back the same whatever the machine's
                // locale.
                _cMinStackSize = Int32.Parse(minStackSize, CultureInfo.InvariantCulture);
            }

            string isDriverSVM = reader.GetAttribute("isDriverSVM");

            if (!string.IsNullOrEmpty(isDriverSVM))
            {
                _fIsDriverSVM = Convert.ToBoolean(isDriverSVM);
            }

            string forceEntryLayerIsolation = reader.GetAttribute("forceEntryLayerIsolation");

            if (!string.IsNullOrEmpty(forceEntryLayerIsolation))
            {
                _fForceEntryLayerIsolation = Convert.ToBoolean(forceEntryLayerIsolation);
            }


            string httpUrlPassthrough = reader.GetAttribute("httpUrlPassthrough");

            if (!string.IsNullOrEmpty(httpUrlPassthrough))
            {
                _fHttpUrlPassthrough = Convert.ToBoolean(httpUrlPassthrough);
            }

            string mergeStartupDir = reader.GetAttribute("mergeStartupDir");

            if (!string.IsNullOrEmpty(mergeStartupDir))
            {
                _fMergeStartupDir = Convert.ToBoolean(mergeStartupDir);
            }

            string allowGlobalWindowHooks = reader.GetAttribute("allowGlobalWindowHooks");

            if (!string.IsNullOrEmpty(allowGlobalWindowHooks))
            {
                _fAllowGlobalWindowHooks = Convert.ToBoolean(allowGlobalWindowHooks);
            }

            string breakIdenticalSendMessageRecursion = reader.GetAttribute("breakIdenticalSendMessageRecursion");

            if (!string.IsNullOrEmpty(breakIdenticalSendMessageRecursion))
            {
                _fBreakIdenticalSendMessageRecursion = Convert.ToBoolean(breakIdenticalSendMessageRecursion);
            }

            string extendedWinXPCompatibility = reader.GetAttribute("extendedWinXPCompatibility");

            if (!string.IsNullOrEmpty(extendedWinXPCompatibility))
            {
                _fExtendedWinXPCompatibility = Convert.ToBoolean(extendedWinXPCompatibility);
            }
            string isolateProcessNames = reader.GetAttribute("isolateProcessNames");

            if (!string.IsNullOrEmpty(isolateProcessNames))
            {
                _fIsolateProcessNames = Convert.ToBoolean(isolateProcessNames);
            }

            string isolateNonSystemDrivesAttrib = reader.GetAttribute("isolateNonSystemDrives");

            if (!string.IsNullOrEmpty(isolateNonSystemDrivesAttrib))
            {
                _fIsolateNonSystemDrives = Convert.ToBoolean(isolateNonSystemDrivesAttrib);
            }

            string isolateNetworkShares = reader.GetAttribute("isolateNetworkShares");

            if (!string.IsNullOrEmpty(isolateNetworkShares))
            {
                _fIsolateNetworkShares = Convert.ToBoolean(isolateNetworkShares);
            }

            string disableProxySupportForRouteMaps = reader.GetAttribute("disableProxySupportForRouteMaps");

            if (!string.IsNullOrEmpty(disableProxySupportForRouteMaps))
            {
                _fDisableProxySupportForRouteMaps = Convert.ToBoolean(disableProxySupportForRouteMaps);
            }

            string isolateDDE = reader.GetAttribute("isolateDDE");

            if (!string.IsNullOrEmpty(isolateDDE))
            {
                _fIsolateDDE = Convert.ToBoolean(isolateDDE);
            }

            string aggressiveRegistryPolicy = reader.GetAttribute("aggressiveRegistrySandboxCachePolicy");

            if (!String.IsNullOrEmpty(aggressiveRegistryPolicy))
            {
                _fAggressiveRegistrySandboxCachePolicy = Convert.ToBoolean(aggressiveRegistryPolicy);
            }

            string hasChromium = reader.GetAttribute("chromiumSupport");
            if (!String.IsNullOrEmpty(hasChromium))
            {
                _fChromiumSupport = Convert.ToBoolean(hasChromium);
            }

            string handleExplorerShellEx = reader.GetAttribute("handleExplorerShellEx");
            if (!String.IsNullOrEmpty(handleExplorerShellEx))
            {
                _fHandleExplorerShellEx = Convert.ToBoolean(handleExplorerShellEx);
            }

            string minSandboxSpaceAvail = reader.GetAttribute("minSandboxSpaceAvail");

            if (!string.IsNullOrEmpty(minSandboxSpaceAvail))
            {
                // A value of -1 (DisableMinimumSandboxSizeCheck) round-trips as the text "-1". A
                // value outside the Int32 range throws an OverflowException.
                _cMinSandboxSpaceAvail = Int32.Parse(minSandboxSpaceAvail, CultureInfo.InvariantCulture);
            }

            string useDllInjection = reader.GetAttribute("useDllInjection");

            if (!string.IsNullOrEmpty(useDllInjection))
            {
                _fUseDllInjection = Convert.ToBoolean(useDllInjection);
            }

            string isolateComActiveObjects = reader.GetAttribute("isolateComActiveObjects");

            if (!string.IsNullOrEmpty(isolateComActiveObjects))
            {
                _fIsolateComActiveObjects = Convert.ToBoolean(isolateComActiveObjects);
            }
            string isolateProcessEnumeration = reader.GetAttribute("isolateProcessEnumeration");

            if (!string.IsNullOrEmpty(isolateProcessEnumeration))
            {
                _fIsolateProcessEnumeration = Convert.ToBoolean(isolateProcessEnumeration);
            }

            string isolateDragDrop = reader.GetAttribute("isolateDragDrop");

            if (!String.IsNullOrEmpty(isolateDragDrop))
            {
                _fIsolateDragDrop = Convert.ToBoolean(isolateDragDrop);
            }

            string isolatePrinters = reader.GetAttribute("isolatePrinters");

            if (!string.IsNullOrEmpty(isolatePrinters))
            {
                _fIsolatePrinters = Convert.ToBoolean(isolatePrinters);
            }

            string fastPathResolution = reader.GetAttribute("fastPathResolution");

            if (!string.IsNullOrEmpty(fastPathResolution))
            {
                _fFastPathResolution = Convert.ToBoolean(fastPathResolution);
            }

            string isolateScreenCapture = reader.GetAttribute("isolateScreenCapture");

            if (!string.IsNullOrEmpty(isolateScreenCapture))
            {
                _fIsolateScreenCapture = Convert.ToBoolean(isolateScreenCapture);
            }

            string useNativeConsoleHost = reader.GetAttribute("useNativeConsoleHost");

            if (!string.IsNullOrEmpty(useNativeConsoleHost))
            {
                _fUseNativeConsoleHost = Convert.ToBoolean(useNativeConsoleHost);
            }

            string isolateOfficeSppLicensing = reader.GetAttribute("isolateOfficeSppLicensing");

            if (!string.IsNullOrEmpty(isolateOfficeSppLicensing))
            {
                _fIsolateOfficeSppLicensing = Convert.ToBoolean(isolateOfficeSppLicensing);
            }

            string cacheFileInfo = reader.GetAttribute("cacheFileInfo");

            if (!string.IsNullOrEmpty(cacheFileInfo))
            {
                _fCacheFileInfo = Convert.ToBoolean(cacheFileInfo);
            }

            //
            // Read inner tags
            //
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "ChildProcessVirtualization")
                        {
                            _childProcVirtualization.Load(reader);
                        }
                        else
                        {
                            // Any unrecognised child element is skipped instead of rejected, so
                            // files that carry extra child elements still load.
                            reader.SkipUnknownElement("ChildProcess");
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Attributes must be written before the child element. Once WriteStartElement has been
        /// called, the writer can no longer add attributes to the enclosing element. The hidden
        /// list is used here so that every setting Load understands is persisted.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            IDictionary<string, string> entryDict = GetConfigList(true);

            foreach (KeyValuePair<string, string> entry in entryDict)
            {
                // Writing a null value produces an empty attribute, and Load treats an empty
                // attribute the same as a missing one. A null sandbox path therefore reads back as
                // the default location.
                writer.WriteAttributeString(entry.Key, entry.Value);
            }

            writer.WriteStartElement("ChildProcessVirtualization");
            _childProcVirtualization.Save(writer);
            writer.WriteEndElement();

            return;
        }

        /// <summary>
        /// Builds attribute-name to text pairs in the exact form Load parses. Booleans come out as
        /// "True" or "False", which Convert.ToBoolean accepts case-insensitively. With hidden set
        /// to false, the result stops after the visible options and the settings below the early
        /// return are left out. Dictionary.Add throws on a duplicate key, so every key must appear
        /// only once.
        /// </summary>
        public IDictionary<string, string> GetConfigList(bool hidden = false)
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            // publish default visible options
            config.Add("suppressBranding", _fSuppressBranding.ToString());
            config.Add("deleteSandbox", _fDeleteSandbox.ToString());
            config.Add("shutdownProcessTree", _fShutdownProcessTree.ToString());
            config.Add("enhancedDEPCompatibility", _fEnhancedDEPCompatibility.ToString());
            config.Add("notifyProcessStarts", _fNotifyProcessStarts.ToString());
            config.Add("enableLegacySecurityPassthrough", _fEnableLegacySecurityPassthrough.ToString());
            config.Add("trimUACManifest", _fTrimUACManifest.ToString());
            config.Add("forceFIPSCompliance", _fForceFIPSCompliance.ToString());
            config.Add("forceReadShareFiles", _fForceReadShareFiles.ToString());

            config.Add("isolateWindowClasses", _fIsolateWindowsClasses.ToString());
            config.Add("readOnlyVirtualization", _fReadOnlyVirtualization.ToString());
            config.Add("disableXenocodeCommandLine", _fDisableXenocodeCommandLine.ToString());
            config.Add("suppressSandboxCollisionCheck", _fSuppressSandboxCollisionCheck.ToString());
            config.Add("subsystem", _subsystem.ToString());
            config.Add("targetArchitecture", _targetArchitecture.ToString());
            // Windows is not written. On load the platform then stays at the value the constructor
            // gives it.
            if (_targetPlatform != TargetPlatformEnum.Windows)
                config.Add("targetPlatform", _targetPlatform.ToString());
            // This value can be null if SandboxLocation was set to null. The dictionary accepts
            // null values.
            config.Add("sandboxPath", _sSandbox);
            config.Add("exeOptimization", _fExeOptimization.ToString());
            config.Add("compressPayload", _fCompressPayload.ToString());
            config.Add("forceIndicateRunningElevated", _fForceIndicateRunningElevated.ToString());
            config.Add("launchChildProcsAsUser", _fLaunchChildProcsAsUser.ToString());
            config.Add("enableDRMCompatibility", _fEnableArmadilloShim.ToString());
            config.Add("faultExecutablesIntoSandbox", _fFaultExecutablesIntoSandbox.ToString());
            config.Add("minStackSize", _cMinStackSize.ToString(CultureInfo.InvariantCulture));
            config.Add("minSandboxSpaceAvail", _cMinSandboxSpaceAvail.ToString(CultureInfo.InvariantCulture));
            config.Add("honorWow6464AccessFlag", _fHonorWow6464AccessFlag.ToString());
            config.Add("suppressPopups", _fSuppressPopups.ToString());
            config.Add("hideShellWindow", _fHideShellWindow.ToString());

            config.Add("isDriverSVM", _fIsDriverSVM.ToString());
            config.Add("forceEntryLayerIsolation", _fForceEntryLayerIsolation.ToString());

            // The raw field is used here, not the property, so a null path is stored as null
            // instead of an empty string.
            config.Add("stubExeCachePath", _sStubExeCachePath);

            config.Add("spoonCachePath", _sSpoonCachePath);

            config.Add("waitForChildOnly", _fWaitForChildOnly.ToString());

            // Publish WIP settings
            config.Add("httpUrlPassthrough", _fHttpUrlPassthrough.ToString());
            config.Add("mergeStartupDir", _fMergeStartupDir.ToString());
            config.Add("allowGlobalWindowHooks", _fAllowGlobalWindowHooks.ToString());
            config.Add("breakIdenticalSendMessageRecursion", _fBreakIdenticalSendMessageRecursion.ToString());
            config.Add("extendedWinXPCompatibility", _fExtendedWinXPCompatibility.ToString());
            config.Add("isolateProcessNames", _fIsolateProcessNames.ToString());

            config.Add("isolateNonSystemDrives", _fIsolateNonSystemDrives.ToString());
            config.Add("isolateNetworkShares", _fIsolateNetworkShares.ToString());
            config.Add("disableProxySupportForRouteMaps", _fDisableProxySupportForRouteMaps.ToString());
            config.Add("isolateDDE", _fIsolateDDE.ToString());

            config.Add("aggressiveRegistrySandboxCachePolicy", _fAggressiveRegistrySandboxCachePolicy.ToString());
            config.Add("chromiumSupport", _fChromiumSupport.ToString());
            config.Add("handleExplorerShellEx", _fHandleExplorerShellEx.ToString());
            config.Add("useDllInjection", _fUseDllInjection.ToString());
            config.Add("isolateComActiveObjects", _fIsolateComActiveObjects.ToString());

            config.Add("isolateProcessEnumeration", _fIsolateProcessEnumeration.ToString());

            config.Add("isolateDragDrop", _fIsolateDragDrop.ToString());
            config.Add("cacheFileInfo", _fCacheFileInfo.ToString());

            config.Add("isolatePrinters", _fIsolatePrinters.ToString());

            config.Add("fastPathResolution", _fFastPathResolution.ToString());

            config.Add("isolateScreenCapture", _fIsolateScreenCapture.ToString());
            config.Add("useNativeConsoleHost", _fUseNativeConsoleHost.ToString());
            config.Add("isolateOfficeSppLicensing", _fIsolateOfficeSppLicensing.ToString());


            // Everything after this line goes only into saved files, not into display lists.
            if (!hidden) return config;

            // These settings are written only when set. A false value leaves the attribute out,
            // and on load the field then keeps its constructor default, which is false for each of
            // them.
            if (_fHookMsi) config.Add("hookMsi", _fHookMsi.ToString());

            // only publish accurateFolders if true to preserve existing packages
            if (_fAccurateFolders) config.Add("accurateFolders", _fAccurateFolders.ToString());

            if (_fNullifyLpcSID) config.Add("nullifyLpcSID", _fNullifyLpcSID.ToString());

            if (_fDisableDllInjection) config.Add("disableDllInjection", _fDisableDllInjection.ToString());

            if (_fAVStubExeShim) config.Add("enableAltStubexeNaming", _fAVStubExeShim.ToString());

            // Specify the additional SVC exceptions
            if (!String.IsNullOrEmpty(_sAntiVirusExceptionList)) config.Add("antiVirusExceptionList", _sAntiVirusExceptionList);

            if (_fRequireSessionTicket) config.Add("requireSessionTicket", _fRequireSessionTicket.ToString());

            if (_fSuppressLogging) config.Add("suppressLogging", _fSuppressLogging.ToString());

            return config;
        }
        public void ResetChanged()
        {
          // This only clears the flag. ChildProcessVirtualization is a separate object and is not
          // touched here.
          _fChanged = false;
        }

        #endregion IConfigHandler Members

        /// <summary>
        /// Default c'tor, initializes all settings to default
        /// </summary>
        public VirtualizationSettings(Configuration config)
        {
            // The check exists only in debug builds. In a release build a null config is stored,
            // and MarkChanged then fails when it reads SuspendChanged.
            Debug.Assert(config != null, "null config");

            _config = config;

            _fCompressPayload = false;

            _subsystem = Subsystem.Inherit;
            // Defaults that differ from the type default are the ones that matter on load. Missing
            // attributes keep these values: x64, wait for the child only, launch children as the
            // user, fault executables into the sandbox, honour the Wow6464 flag, suppress
            // branding, and -1 for the sandbox space check.
            _targetArchitecture = TargetArchitecture.x64;

            // DefaultSandboxLocation is a mutable static field. Changing it affects only instances
            // built after the change.
            _sSandbox = DefaultSandboxLocation;

            _fIsolateWindowsClasses = false;
            _fDeleteSandbox = false;
            _fShutdownProcessTree = false;
            _fWaitForChildOnly = true;
            _fEnhancedDEPCompatibility = false;
            _fNotifyProcessStarts = false;
            _fEnableLegacySecurityPassthrough = false;
            _fTrimUACManifest = false;
            _fForceFIPSCompliance = false;
            _fForceReadShareFiles = false;

            _fEnableArmadilloShim = false;
            _fAVStubExeShim = false;
            _fLaunchChildProcsAsUser = true;
            _fForceIndicateRunningElevated = false;

            _fReadOnlyVirtualization = false;

            _fAccurateFolders = false;

            _fDisableXenocodeCommandLine = false;
            _fSuppressSandboxCollisionCheck = false;

            _fExeOptimization = false;

            _fFaultExecutablesIntoSandbox = true;

            _cMinStackSize = 0;

            _sSqlInstanceName = string.Empty;

            _sAntiVirusExceptionList = string.Empty;

            _fRequireSessionTicket = false;

            _fSuppressPopups = false;
            _fHideShellWindow = false;
            _fEnableActiveDrm = false;
            _fDisableAllDrm = false;
            _fIsDriverSVM = false;
            _fForceEntryLayerIsolation = false;

            // Wip - default off
            _fHttpUrlPassthrough = false;
            _fMergeStartupDir = false;
            _fAllowGlobalWindowHooks = false;

            _fBreakIdenticalSendMessageRecursion = false;

            _fExtendedWinXPCompatibility = false;

            _fIsolateProcessNames = false;

            _fIsolateNonSystemDrives = false;
            _fIsolateNetworkShares = false;
            _fDisableProxySupportForRouteMaps = false;
            _fIsolateDDE = false;

            _fAggressiveRegistrySandboxCachePolicy = false;
            _fChromiumSupport = false;
            _fHandleExplorerShellEx = false;

            _cMinSandboxSpaceAvail = DisableMinimumSandboxSizeCheck;

            _sStubExeCachePath = String.Empty;

            _sSpoonCachePath = String.Empty;

            _fHonorWow6464AccessFlag = true;

            _fSuppressBranding = true;

            // Created after every field is set and given this instance. ChildProcessVirtualization
            // may read these settings or call back into them.
            _childProcVirtualization = new ChildProcessVirtualization(this);

            // Cleared last, so a fresh instance reports no change even if an earlier step marked
            // one.
            _fChanged = false;
        }

        /// <summary>
        /// Has no effect while the parent configuration suspends change tracking. Changes made
        /// during that time are not recorded afterwards.
        /// </summary>
        public void MarkChanged()
        {
            if (! this._config.SuspendChanged) { 
                _fChanged = true;
            }
        }


    }
}
