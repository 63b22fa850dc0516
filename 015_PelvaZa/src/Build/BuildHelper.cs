using System;
using System.Collections.Generic;
using System.IO;
using Braretro.Common.Utility;
using PelvaZa.Config;

namespace PelvaZa.Build
{
    /// <summary>
    /// Builds the image a configuration describes into its output file (OutputLocation\OutputFile):
    /// the configuration and its payload, as ConfigStreamerBinary writes them. An executable image
    /// starts with the VM runtime (the PE and its VM dlls) taken from the VM runtime file.
    /// </summary>
    public static class BuildHelper
    {
        public static void Build(Progress status, Configuration config, Stream configStream, string workingDir = null,
            bool drmFree = false, bool phoneHome = false, List<IPlugin> plugins = null,
            Action prebuild = null, string prebuildPhaseCaption = null, Action postbuildProcess = null,
            Action postbuild = null, string postbuildPhaseCaption = null)
        {
            Progress.EnsureNonNull(ref status);
            VirtualMachineLink.PrebuildConfigChanges(config, drmFree);
            _RunPhase(status, prebuild, prebuildPhaseCaption);
            if (plugins != null)
                foreach (var plugin in plugins)
                    plugin.PermuteConfigInBuild(config);

            string outputPath = config.CalculatedOutputFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite))
            {
                if (config.IsExecutableProjectType)
                    _WriteRuntime(output);
                new ConfigStreamerBinary(config, status).Save(output);
            }
            status.CheckAbort();
            postbuildProcess?.Invoke();
            _RunPhase(status, postbuild, postbuildPhaseCaption);
        }

        private static void _RunPhase(Progress status, Action phase, string caption)
        {
            if (phase == null) return;
            if (caption != null)
                status.StartMarqueePhase(caption);
            phase();
        }

        /// <summary>
        /// Copies the runtime portion (everything before the configuration) of the VM runtime file
        /// named by the "VmRuntimePath" application setting.
        /// </summary>
        private static void _WriteRuntime(Stream output)
        {
            string runtimePath = System.Configuration.ConfigurationManager.AppSettings["VmRuntimePath"];
            if (string.IsNullOrEmpty(runtimePath) || !File.Exists(runtimePath))
                throw new InvalidOperationException("An executable image needs the VM runtime file (the VmRuntimePath setting).");
            using (var runtime = File.OpenRead(runtimePath))
            {
                long length = ConfigStreamerBinary.OffsetToXLayerPortionOfFile(runtime);
                runtime.Position = 0;
                Util.CopyStream(runtime, output, length);
            }
        }
    }
}
