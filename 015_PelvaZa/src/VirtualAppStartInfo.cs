using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

namespace PelvaZa
{
    /// <summary>
    /// What a session starts with: the VM runtime, the sandbox, the layers and the overrides the
    /// runtime applies to every process it launches.
    /// </summary>
    public class VirtualAppStartInfo
    {
        /// <summary>
        /// The runtime is the one named by the "VmRuntimePath" application setting, else the VM
        /// runtime file itself. Logs go to the sandbox's "logs" folder.
        /// </summary>
        public VirtualAppStartInfo(string sXvmPath, string sSandboxPath)
        {
            XvmPath = sXvmPath;
            SandboxPath = sSandboxPath;
            RuntimePath = ConfigurationManager.AppSettings["VmRuntimePath"] ?? sXvmPath;
            LogPath = Path.Combine(sSandboxPath, "logs");
        }

        public VirtualAppStartInfo(string sXvmPath, string sSandboxPath, SvmRef entrySvm, string sSessionTicket, string sLogPath)
            : this(sXvmPath, sSandboxPath)
        {
            EntrySvm = entrySvm;
            StartFilesSvm = entrySvm;
            SessionTicket = sSessionTicket;
            if (sLogPath != null)
                LogPath = sLogPath;
        }

        public string XvmPath { get; set; }
        public string SandboxPath { get; set; }
        /// <summary>The program the session hands each launch to.</summary>
        public string RuntimePath { get; set; }
        public string LogPath { get; set; }
        public string SessionTicket { get; set; }
        public string MessageBoxTitle { get; set; }
        public string SandboxName { get; set; }

        public NotificationFlags NotificationFlags { get; set; }
        public ProcessFlags ProcessFlags { get; set; }
        public uint ExclusiveXLayerIdToSendExecutionStatsFor { get; set; }

        public SvmRef EntrySvm { get; set; }
        public SvmRef StartFilesSvm { get; set; }
        public List<SvmRef> DependencySvmPaths { get; } = new List<SvmRef>();

        public List<VmSettings> ForceEnableSettings { get; } = new List<VmSettings>();
        public List<VmSettings> ForceDisableSettings { get; } = new List<VmSettings>();

        /// <summary>"NAME=VALUE" entries.</summary>
        public List<string> OverriddenEnvVariables { get; } = new List<string>();
        public List<string> OverriddenPortMaps { get; } = new List<string>();
        public List<string> OverriddenObjectMaps { get; } = new List<string>();
        public List<string> OverriddenDnsEntries { get; } = new List<string>();
        public List<string> OverridenIsolationSettings { get; } = new List<string>();
        public List<string> AdditionalMergeFiles { get; } = new List<string>();
        public List<string> SpecialFolderMaps { get; } = new List<string>();
        public List<string> MountPathsOnHost { get; } = new List<string>();
        public List<string> MountPathsInContainer { get; } = new List<string>();
        public Dictionary<string, string> ContainerLinks { get; } = new Dictionary<string, string>();
        public StringCollection OverriddenProxyServer { get; set; }

        public string NetworkName { get; set; }
        public string ContainerName { get; set; }
        public string ContainerHash { get; set; }
        public uint ContainerColor { get; set; }
        public string BraretroPlayAppPath { get; set; }
        public string LocalAssemblyCachePath { get; set; }
        public string VirtualUserName { get; set; }
        public uint HiddenDrivesBitmap { get; set; }
    }
}
