/*
 * Triggers on one fixed saplogon.exe startup path. It then makes that executable the default
 * startup file and sets child-process and named-object options, with no page shown.
 */
using System;
using System.IO;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;

namespace TelvoVex.CaptureSuccess.Transforms
{
    public class SAPTransform : ITransform
    {
        public bool IsNeededForConfig(Configuration config)
        {
            foreach (var startupFile in config.StartupFiles)
            {
                if(startupFile.FullPath.Equals(@"@PROGRAMFILESX86@\SAP\FrontEnd\SapGui\saplogon.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void DoTransform(Configuration config, out Page page)
        {
            page = null;

            foreach (var startupFile in config.StartupFiles)
            {
                // Matching uses the file name of SourcePath, not the full path checked in
                // IsNeededForConfig. Every startup file whose source is named saplogon.exe becomes
                // a default, and the default flag is cleared on all others.
                if (Path.GetFileName(startupFile.SourcePath).Equals("saplogon.exe", StringComparison.OrdinalIgnoreCase))
                {
                    startupFile.Default = true;
                }
                else if (startupFile.Default)
                {
                    startupFile.Default = false;
                }
            }

            config.VirtualMachine.LaunchChildProcsAsUser = true;
            config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
            config.VirtualMachine.ChildProcessVirtualization.SpawnComServers = true;
            config.VirtualMachine.ChildProcessVirtualization.AddException("splwow64.exe");
            // Named-object isolation is switched off, and two regex exceptions are still added to
            // it.
            config.NamedObjectIsolation.Enabled = false;
            config.NamedObjectIsolation.AddException(new NamedObjectIsolation.RegexException("SAP"));
            config.NamedObjectIsolation.AddException(new NamedObjectIsolation.RegexException("JMJP"));
        }
    }
}
