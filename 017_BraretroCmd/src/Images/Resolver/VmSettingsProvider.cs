using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Containers;
using PelvaZa;
using PelvaZa.Config;

namespace Braretro.Cmd.Images.Resolver
{
    /// <summary>The VM settings a container's session is started with on top of its images' own.</summary>
    internal static class VmSettingsProvider
    {
        /// <summary>
        /// The container's enabled settings, diagnostics when asked for, and the container marker.
        /// disableDrm is handed on by the launch paths; the VM's DRM settings are left to the images.
        /// </summary>
        public static IEnumerable<VmSettings> GetForceEnableSettings(ContainerMeta meta, bool enableDiagnostics, bool disableDrm)
        {
            var settings = meta.GetEnabledSettings();
            settings.Add(VmSettings.IsContainer);
            if (enableDiagnostics)
                settings.Add(VmSettings.EnableDiagnostics);
            return settings.Distinct();
        }

        public static IEnumerable<VmSettings> GetForceDisableSettings(ContainerMeta meta)
        {
            return meta.GetDisabledSettings().Concat(meta.GetForceDisabledSettings()).Distinct();
        }
    }

    /// <summary>
    /// For merge-user isolation: the user's own folders that the container sees as they are on the
    /// host, each as "virtual-path=host-path".
    /// </summary>
    internal static class SpecialFoldersProvider
    {
        private static readonly Environment.SpecialFolder[] MergedFolders =
        {
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.Favorites,
        };

        public static IEnumerable<string> GetSpecialFolderMaps()
        {
            return MergedFolders.Select(Environment.GetFolderPath)
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => PathReplacer.ReplacePath(p) + "=" + p);
        }
    }
}
