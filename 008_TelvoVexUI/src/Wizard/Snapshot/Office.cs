/*
 * Recognizes configurations that have a startup file under a "\Microsoft Office\OFFICE<digits>\"
 * folder and applies fixed virtual machine settings to them. DoProcessing sets the process and
 * COM-server spawning flags, exempts splwow64.exe from child VM spawning and downgrades
 * auto-loading services. It returns null.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot
{
    public static class Office
    {
        public static bool CheckFor(Configuration config)
        {
            // The match ignores case, and OFFICE must directly follow Microsoft Office:
            // "...\Microsoft Office\Office15\a.exe" matches, but "...\Microsoft
            // Office\root\Office16\a.exe" does not.
            Regex regex = new Regex(@"\\Microsoft Office\\OFFICE\d+\\", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            foreach (var entry in config.StartupFiles)
            {
                if (regex.IsMatch(entry.FullPath))
                {
                    return true;
                }
            }

            return false;
        }

        public static WizardPageControl DoProcessing(PostSnapConfigWizard wizard)
        {
            var config = wizard.App.Config;

            config.VirtualMachine.LaunchChildProcsAsUser = true;
            config.VirtualMachine.FaultExecutablesIntoSandbox = true;
            config.VirtualMachine.NullifyLpcSID = false;
            config.VirtualMachine.ChildProcessVirtualization.SpawnComServers = true;
            config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
            config.VirtualMachine.ChildProcessVirtualization.AddException("splwow64.exe");

            // Every service in every layer that is set to AutoLoad becomes LoadOnDemand, and other
            // start types are left unchanged.
            foreach (var layer in config.Layers)
            {
                foreach (var service in layer.Services)
                {
                    if (service.Start == VirtualServiceStartType.AutoLoad)
                    {
                        service.Start = VirtualServiceStartType.LoadOnDemand;
                    }
                }
            }

            return null;
        }
    }
}
