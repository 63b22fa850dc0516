/*
 * Adapts the base Streamer to a run driven by a StandaloneLayerConfiguration. The base gets no
 * StreamRepoCache and an empty set of disabled VM settings. Layers download over HTTP, and DRM is
 * on only when the configuration names a usage web service. The runtime monitor is built from that
 * same configuration.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.DRM;
using Braretro.Common.Authentication;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Shared.Configuration;
using Braretro.Common.Shared.Control;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.XStream.Client.Util;

namespace Braretro.Cmd.Images.Streamer
{
    public class ConfigStreamer : Streamer
    {
        /// <summary>
        /// Kept from the constructor and read by ShouldUseDrm and CreateRuntimeMonitor.
        /// </summary>
        private StandaloneLayerConfiguration _config;

        public ConfigStreamer(RunnableSvmSet svmSet, ContainerMeta containerMeta, string model,
            StandaloneLayerConfiguration config, Credential cred, bool enableDiagnostics, Paths paths,
            IDictionary<string, string> envVariablesOverrides, string args,
            LineOutput lineOutput, int stopAfterRemoteDisconnect, ContainerStateNotifier notifier, ContainerSession containerSession)
            : base(svmSet, containerMeta, model, cred, enableDiagnostics, paths, null, envVariablesOverrides, Enumerable.Empty<VmSettings>(), args,
                lineOutput, stopAfterRemoteDisconnect, notifier, containerSession)
        {
            _config = config;
        }

        protected override StreamDownloadHelper CreateStreamer(StreamedSvmRef xlayerRef)
        {
            // Each call builds a new HTTP downloader for the given layer reference and Model, with
            // no repository cache or credential.
            return new HttpStreamDownloader(xlayerRef, Model);
        }

        protected override bool ShouldUseDrm()
        {
            // A null UsageWebService turns DRM off, and any non-null value turns it on.
            return _config.Runtime.UsageWebService != null;
        }

        protected override RuntimeMonitor CreateRuntimeMonitor(VirtualAppSession session)
        {
            // The monitor config comes wholly from the standalone configuration, with no service
            // topology settings.
            var config = new RuntimeMonitorConfig(_config);
            return new RuntimeMonitor(config, session, this.Creds);
        }
    }
}
