/*
 * Implements a command that lists all known versions of the xvm repository in the empty namespace,
 * both as text and as structured results. Local tags are always listed; with a credential, remote
 * tags from the hub are added after them.
 */
using System.Collections.Generic;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class VmsCommand : OutputCommand
    {
        public VmsCommand()
            : base(true)
        {
            IsCommand("vms", Resources.Vms_Command_ShortDescription);
        }

        // Entry point
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var versions = new List<TagResult>();

            // We shouldn't need to have an Image at all - the xvm decides to use repo xvm regardless
            if (factory.GetCredential(false) != null)
            {
                IEnumerable<Release> local = factory.GetLocalRepositories().GetRepoTags("", "xvm");
                foreach (var v in local)
                {
                    versions.Add(new TagResult { IsLocal = true, Version = v.ToString() });
                }

                // Unlike the releases command, this hub call has no fallback, so an exception here
                // is not caught in this method.
                IEnumerable<Release> remote = factory.GetHubApi().RemoteTagsOrEmpty("", "xvm", factory.GetCredential(false));
                foreach (var v in remote)
                {
                    versions.Add(new TagResult { IsLocal = false, Version = v.ToString() });
                }

                string message = ReleasesFormatter.FormatAllTags(local, remote);
                // With a credential the combined line is printed even when both lists are empty.
                lineOutput.OutputLine(Resources.Command_AllVersFormat2, "the PelvaZa", message);
            }
            else
            {
                IEnumerable<Release> local = factory.GetLocalRepositories().GetRepoTags("", "xvm");
                string message = ReleasesFormatter.FormatLocalTags(local);
                foreach (var v in local)
                {
                    versions.Add(new TagResult { IsLocal = true, Version = v.ToString() });
                }

                // Without a credential an empty local list selects the no-remote line instead.
                if (!string.IsNullOrEmpty(message))
                {
                    lineOutput.OutputLine(Resources.Command_AllLocalVersFormat2, "the PelvaZa", message);
                }
                else
                {
                    lineOutput.OutputLine(Resources.Command_NoRemote1, "the PelvaZa");
                }
            }

            return new Result { Vms = versions };
        }
    }
}
