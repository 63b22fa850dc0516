/*
 * Adapts the base Streamer to layers fetched from a repository. Downloads go through a
 * RepoStreamDownloader that gets the credential and the same StreamRepoCache that was handed to
 * the base constructor. DRM is requested in every case. The runtime monitor's config depends on
 * the current service topology settings.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.DRM;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Shared.Control;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Client.Util;

namespace Braretro.Cmd.Images.Streamer
{
    public class HubStreamer : Streamer
    {
        /// <summary>
        /// Same cache instance as the one given to the base, so every downloader made by
        /// CreateStreamer shares it.
        /// </summary>
        private readonly StreamRepoCache _cache;

        public HubStreamer(RunnableSvmSet svmSet, ContainerMeta containerMeta, string model, Credential cred, bool enableDiagnostics, Paths paths,
            StreamRepoCache cache,
            IDictionary<string, string> envVariablesOverrides, IEnumerable<VmSettings> disableVmSettings, string args,
            LineOutput lineOutput, int stopAfterRemoteDisconnect, ContainerStateNotifier notifier, ContainerSession containerSession)
            : base(svmSet, containerMeta, model, cred, enableDiagnostics, paths, cache, envVariablesOverrides, disableVmSettings, args,
                lineOutput, stopAfterRemoteDisconnect, notifier, containerSession)
        {
            this._cache = cache;
        }

        protected override bool ShouldUseDrm()
        {
            // Unlike ConfigStreamer, the DRM decision here depends on no configuration.
            return true;
        }

        protected override StreamDownloadHelper CreateStreamer(StreamedSvmRef svmRef)
        {
            return new RepoStreamDownloader(this._cred, svmRef, this.Model, this._cache);
        }

        protected override RuntimeMonitor CreateRuntimeMonitor(VirtualAppSession session)
        {
            // Without a StartWebServiceRoot, the monitor is still created, but with a null config.
            RuntimeMonitorConfig config = null;
            if (Settings.Current.ServiceTopology.StartWebServiceRoot != null)
            {
                       // Built from the container metadata, the topology's domain, its start web
                       // service root and this container's id.
                       config = new RuntimeMonitorConfig(this._containerMeta,
                            Settings.Current.ServiceTopology.Domain,
                            Settings.Current.ServiceTopology.StartWebServiceRoot,
                            this.ContainerId);
            }

            return new RuntimeMonitor(config, session, this.Creds);
        }
    }
}
