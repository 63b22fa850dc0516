/*
 * Detects a configuration whose startup files include saplogon.exe at the fixed 32-bit Program
 * Files path. Processing then makes that file the default startup entry, enables child-process VM
 * and COM-server spawning with a splwow64.exe exception, and turns off named-object isolation
 * while adding two regex exceptions. No wizard page is produced.
 */
using System;
using System.IO;
using PelvaZa.Config;
using NamedObjectIsolation = PelvaZa.Config.NamedObjectIsolation;

namespace TelvoVex.UI.Wizard.Snapshot {
    public static class SAP {
        public static bool CheckFor(Configuration config) {
            foreach (var file in config.StartupFiles) {
                if (file.FullPath.Equals(@"@PROGRAMFILESX86@\SAP\FrontEnd\SapGui\saplogon.exe",
                                         StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matching here uses only the source file name, so a saplogon.exe from any folder becomes
        /// default and every other default file is cleared. If several files match, each one is set
        /// as default.
        /// </summary>
        public static WizardPageControl DoProcessing(PostSnapConfigWizard wizard) {
            var config = wizard.App.Config;
            foreach (var file in config.StartupFiles) {
                if (Path.GetFileName(file.SourcePath)
                        .Equals("saplogon.exe", StringComparison.OrdinalIgnoreCase)) {
                    file.Default = true;
                }
                else if (file.Default) {
                    file.Default = false;
                }
            }

            config.VirtualMachine.LaunchChildProcsAsUser = true;
            config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
            config.VirtualMachine.ChildProcessVirtualization.SpawnComServers = true;
            config.VirtualMachine.ChildProcessVirtualization.AddException("splwow64.exe");
            config.NamedObjectIsolation.Enabled = false;
            config.NamedObjectIsolation.AddException(new NamedObjectIsolation.RegexException("SAP"));
            config.NamedObjectIsolation.AddException(new NamedObjectIsolation.RegexException("JMJP"));
            return null;
        }
    }
}
