/*
 * Implements a command that reports the first local tag of the xvm repository in the empty
 * namespace and, when a credential exists, the latest version tag from the hub. Each found version
 * is added to the result list, local first.
 */
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class VmCommand : OutputCommand
    {
        public VmCommand()
            : base(true)
        {
            IsCommand("vm", Resources.Vm_Command_ShortDescription);
        }

        // Entry point
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var versions = new List<TagResult>();

            var latestLocal = factory.GetLocalRepositories().GetRepoTags("", "xvm").FirstOrDefault();
            string localFormat;
            if (latestLocal != null)
            {
                versions.Add(new TagResult { IsLocal = true, Version = latestLocal.ToString() });
                // The chosen format receives latestLocal even when it is null, so both formats
                // take the same two arguments.
                localFormat = Resources.Vm_Command_LocalPresentFormat2;
            }
            else
            {
                localFormat = Resources.Vm_Command_NoLocalFormat2;
            }

            var cred = factory.GetCredential(false);
            string latestRemoteText;
            if (cred != null)
            {
                // Only reached with a credential; without one the remote text says so and no
                // remote entry is added.
                string latestTag = factory.GetHubApi().Get(cred, "", "xvm").GetLatestVersionTag();
                latestRemoteText = string.Format(Resources.Vm_Command_RemotePresentFormat1, latestTag);
                versions.Add(new TagResult { IsLocal = false, Version = latestTag });
            }
            else
            {
                latestRemoteText = Resources.Vm_Command_NoRemote;
            }

            lineOutput.OutputLine(localFormat, latestLocal, latestRemoteText);

            return new Result { Vms = versions };
        }
    }
}
