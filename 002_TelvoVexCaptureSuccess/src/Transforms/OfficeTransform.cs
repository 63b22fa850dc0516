/*
 * Applies to captures with a startup file under an older versioned Office folder. It then changes
 * only virtual machine settings and service start types, with no page shown.
 */
using System.Text.RegularExpressions;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;

namespace TelvoVex.CaptureSuccess.Transforms
{
    public class OfficeTransform : ITransform
    {
        public bool IsNeededForConfig(Configuration config)
        {
            // Only "\Microsoft Office\OFFICEnn\" counts, with nn not starting with 16. Unlike the
            // shared-path pattern used for isolation, "\Microsoft Shared\" paths do not count.
            var regexOfficePath = new Regex(@"\\Microsoft Office\\OFFICE(?!16)\d+\\", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            foreach (var startupFile in config.StartupFiles)
            {
                if (regexOfficePath.IsMatch(startupFile.FullPath))
                {
                    return true;
                }
            }
            return false;
        }

        public void DoTransform(Configuration config, out Page page)
        {
            page = null;
            config.VirtualMachine.LaunchChildProcsAsUser = true;
            config.VirtualMachine.FaultExecutablesIntoSandbox = true;
            config.VirtualMachine.NullifyLpcSID = false;
            config.VirtualMachine.ChildProcessVirtualization.SpawnComServers = true;
            config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
            config.VirtualMachine.ChildProcessVirtualization.AddException("splwow64.exe"); // 64-bit print proc

            foreach (var layer in config.Layers)
            {
                foreach (var service in layer.Services)
                {
                    // Across all layers, only AutoLoad services switch to LoadOnDemand; every
                    // other start type is left as it is.
                    if (service.Start == VirtualServiceStartType.AutoLoad)
                    {
                        service.Start = VirtualServiceStartType.LoadOnDemand;
                    }
                }
            }
        }
    }
}
