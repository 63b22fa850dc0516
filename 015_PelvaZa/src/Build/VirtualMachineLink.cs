using PelvaZa.Config;

namespace PelvaZa.Build
{
    /// <summary>
    /// Links a configuration to the virtual machine image built from it.
    /// </summary>
    public static class VirtualMachineLink
    {
        /// <summary>
        /// The changes a build makes to the configuration before it writes the image. A build
        /// keeps DRM unless it is DRM-free. The MSI builder makes them too, so the package
        /// describes the configuration as the image holds it.
        /// </summary>
        public static void PrebuildConfigChanges(Configuration config, bool drmFree = false)
        {
            if (!drmFree)
                config.VirtualMachine.DisableAllDrm = false;
        }
    }
}
