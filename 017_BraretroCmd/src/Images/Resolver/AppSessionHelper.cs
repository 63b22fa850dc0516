/*
 * Builds the start information for a virtual app session from a container's metadata, its resolved
 * layer set, the startup command, credentials and mounts. The sandbox overload works out the
 * sandbox path from the container id. SelectStartupFile and SelectWorkingDir work out the command
 * and directory the caller then uses to start. Each call to PrepareSessionInfo deletes and
 * recreates the sandbox's log folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Mount;
using Braretro.Cmd.VFS;
using PelvaZa;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Images.Resolver
{
    internal static class AppSessionHelper
    {
        /// <summary>
        /// Applies metadata sections only where they are non-null, so missing sections simply leave
        /// the lists in the start info empty.
        /// </summary>
        public static VirtualAppStartInfo PrepareSessionInfo(
            string sandbox, Paths paths,
            ContainerMeta meta,
            RunnableSvmSet svmSet,
            Startup startup,
            Credential cred,
            Mounter mounter,
            bool enableDiagnostics,
            bool sendStats,
            bool disableDrm,
            IEnumerable<VmSettings> disableVmSettings,
            uint exclusiveXLayerIdToSendExecutionStatsFor = 0)
        {
            var info = new VirtualAppStartInfo(svmSet.XvmPath, sandbox);

            info.MessageBoxTitle = Properties.Resources.VmTitle;

            // Process notifications are always requested; execution stats are added only when
            // sendStats is true.
            info.NotificationFlags = NotificationFlags.SendProcessNotifications | (sendStats ? NotificationFlags.SendExecutionStats : NotificationFlags.None);
            info.ExclusiveXLayerIdToSendExecutionStatsFor = exclusiveXLayerIdToSendExecutionStatsFor;
            info.ProcessFlags = ProcessFlags.ProtectProcess;
            info.ForceEnableSettings.AddRange(VmSettingsProvider.GetForceEnableSettings(meta, enableDiagnostics, disableDrm));
            info.ForceDisableSettings.AddRange(VmSettingsProvider.GetForceDisableSettings(meta));

            // Disable all filters not enabled above
            var enabledVmSettings = meta.GetEnabledSettings();
            // A setting in disableVmSettings is force-disabled only if the container metadata does
            // not enable it.
            foreach (var d in disableVmSettings)
            {
                if (!enabledVmSettings.Contains(d))
                    info.ForceDisableSettings.Add(d);
            }

            // Diagnostics
            info.LogPath = Path.Combine(sandbox, "logs");
            // The log folder is wiped on every call, so the logs of a previous session in the same
            // sandbox are lost.
            LongFile.DeleteDirectory(info.LogPath, true, true);
            LongFile.CreateDirectory(info.LogPath);
            // Authentication
            info.SessionTicket = (cred != null)? cred.Ticket : "";

            // Start Layer
            info.EntrySvm = svmSet.EntrySvm;
            info.StartFilesSvm = svmSet.StartupSvm;
            info.ContainerColor = meta.SkinColor;

            // Dependency Layers
            foreach (var img in Enumerable.Reverse(svmSet.DependencySvms))
            {
                info.DependencySvmPaths.Add(img);
            }

            // Env Variables
            if (meta.EnvVariables != null)
            {
                var envVariables = meta.EnvVariables.ToList();
                // The environment variables are likewise passed in reverse order.
                envVariables.Reverse();
                info.OverriddenEnvVariables.AddRange(envVariables.ToArray());
            }

            // Network
            if (meta.PortMaps != null)
            {
                info.OverriddenPortMaps.AddRange(meta.PortMaps);
            }
            if (meta.ObjectMaps != null)
            {
                info.OverriddenObjectMaps.AddRange(meta.ObjectMaps);
            }
            if (meta.Hosts != null)
            {
                info.OverriddenDnsEntries.AddRange(meta.Hosts);
            }

            if (meta.Links != null)
            {
                foreach (var l in ContainerLinks.WithSandboxPaths(meta.Links, paths))
                {
                    info.ContainerLinks.Add(l.Key, l.Value);
                }
            }

            if (mounter != null && meta.MountConfig != null && meta.MountConfig.Mounts.Count > 0)
            {
                // Host and container paths are built from the same mount list in the same order,
                // so index i in both lists describes one mount.
                info.MountPathsOnHost.AddRange(
                    meta.MountConfig.Mounts.Select(m => mounter.MountSourcePath(m)).ToArray());
                info.MountPathsInContainer.AddRange(
                    meta.MountConfig.Mounts.Select(m => PathReplacer.RevertPath(m.TargetPath)).ToArray());
            }

            // Path and registry isolation
            if (meta.IsolationOverrides != null)
            {
                info.OverridenIsolationSettings.AddRange(meta.IsolationOverrides);
            }

            if (meta.AdditionalMergeFiles != null)
            {
                info.AdditionalMergeFiles.AddRange(meta.AdditionalMergeFiles);
            }

            // Special networking
            if (!string.IsNullOrEmpty(meta.NetworkName) && meta.NetworkName != "host")
            {
                info.NetworkName = meta.NetworkName;
                info.ContainerName = meta.Name;
                info.ContainerHash = meta.Id;

                info.OverriddenPortMaps.AddRange(new[] { "0:0/tcp", "0:0/udp" });
            }

            if (meta.IsolationOption == IsolationOption.MergeUser)
            {
                info.SpecialFolderMaps.AddRange(SpecialFoldersProvider.GetSpecialFolderMaps());
            }

            // Proxy
            if (meta.ProxySettings != null)
            {
                info.OverriddenProxyServer = meta.ProxySettings.ToVmOverrideApi();
            }

            info.BraretroPlayAppPath = Paths.GetBraretroPlayAppPath();

            // Assembly Cache
            if (meta.EnableAssemblyCache)
            {
                info.LocalAssemblyCachePath = Paths.Current.AssemblyCacheDir;
            }

            info.VirtualUserName = meta.VirtualUserName;
            info.HiddenDrivesBitmap = meta.HiddenDrivesBitmap;

            // For a command such as "C:\Windows\cmd.exe" the file name without extension is "cmd",
            // which turns on NoForceHooks and names the sandbox after the container.
            if (startup.Command != null && Path.GetFileNameWithoutExtension(startup.Command).ToLower() == "cmd")
            {
                info.ForceEnableSettings.Add(VmSettings.NoForceHooks);
                info.SandboxName = meta.PrintId(true);
            }
            return info;
        }

        public static VirtualAppStartInfo PrepareSessionInfo(
            Paths paths,
            ContainerMeta meta,
            RunnableSvmSet svmSet,
            Startup startup,
            Credential cred,
            Mounter mounter,
            bool enableDiagnostics,
            bool sendStats,
            bool disableDrm,
            IEnumerable<VmSettings> disableVmSettings,
            uint exclusiveXLayerIdToSendExecutionStatsFor = 0)
        {
            // The sandbox is the container's own sandbox path, derived from meta.Id.
            return PrepareSessionInfo(
                paths.GetContainerSandboxPath(meta.Id), paths, meta,
                svmSet, startup, cred,
                mounter, enableDiagnostics, sendStats, disableDrm, disableVmSettings,
                exclusiveXLayerIdToSendExecutionStatsFor);
        }

        /// <summary>
        /// Settings in the metadata win; when the metadata sets neither command nor verb, the
        /// startup layer file is read instead, and its command, verb and parameters replace the
        /// caller's args.
        /// </summary>
        public static Startup SelectStartupFile(ContainerMeta meta, RunnableSvmSet images, string args)
        {
            string startupCommand = meta.StartupFile;
            string startupVerb = meta.StartupVerb;
            if (string.IsNullOrEmpty(startupCommand) && string.IsNullOrEmpty(startupVerb))
            {
                try
                {
                    Startup startupCmd = null;
                    // The startup layer may be missing or absent on disk, and then no command is
                    // read from it.
                    if (images.StartupSvm != null && LongFile.FileExists(images.StartupSvm.Path))
                    {
                        startupCmd = StartupUtil.GetStartupCommandForRun(
                            images.StartupSvm.Path,
                            meta.StartupTrigger,
                            args);
                    }
                    if (startupCmd != null)
                    {
                        startupCommand = startupCmd.Command;
                        startupVerb = startupCmd.Verb;
                        args = startupCmd.Parameters;
                    }
                    else if (string.IsNullOrEmpty(args))
                        startupCommand = null;
                }
                catch (System.Exception e)
                {
                    // A read failure is only logged, and the startup falls back to whatever was
                    // set before it.
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Invalid/Streamed image: {0}", e);
                }
            }

            // The prefix is matched in any letter case, so "@system@\notepad.exe" becomes
            // "@SYSNATIVE@\notepad.exe".
            if (!string.IsNullOrEmpty(startupCommand) && startupCommand.StartsWith("@SYSTEM@", System.StringComparison.InvariantCultureIgnoreCase))
            {
                startupCommand = "@SYSNATIVE@" + startupCommand.Substring("@SYSTEM@".Length);
            }
            return new Startup(startupCommand, startupVerb, args, null, null);
        }

        public static string SelectWorkingDir(ContainerMeta meta)
        {
            string workingDir = meta.WorkingDir;
            // Values starting with "@" are kept as they are; other paths are made absolute
            // relative to the current directory.
            if (workingDir != null && !workingDir.StartsWith("@"))
            {
                workingDir = new DirectoryInfo(meta.WorkingDir).FullName;
            }
            return workingDir;
        }
    }
}
