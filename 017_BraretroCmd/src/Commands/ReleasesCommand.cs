/*
 * Implements a command that lists the release tags of one image, both as text and as structured
 * results. The image name from argument checking is parsed, stripped of its release and resolved
 * locally first; local tags are always read, and remote tags from the hub are added only when a
 * credential is available. Hub failures fall back to the local list rather than failing the
 * command.
 */
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class ReleasesCommand : OutputCommand
    {
        private string _imageName;

        public ReleasesCommand()
            : base(true)
        {
            IsCommand("releases", Resources.Releases_Command_ShortDescription, Resources.Releases_Command_LongDescription);
            AllowsAnyAdditionalArguments(Resources.Releases_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (remainingArguments.Count() != 1)
            {
                return new ManyConsole.ConsoleHelpError(Resources.Command_Error_Parameters);
            }

            _imageName = remainingArguments[0];

            return null;
        }

        // Entry point
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            List<TagResult> tags;

            Return<Image> image = Image.Parse(_imageName);
            if (image.IsFailure)
            {
                return image.ToResult();
            }

            // Any release given in the argument is replaced by Release.Unspecified before
            // resolving, since the tags are then listed per namespace and name.
            Image target = image.Value.Update(null, null, Release.Unspecified, null);

            target = factory.GetImageResolver().ResolveOrThrows(target, ImageFetchRule.LocalFirst).Source;

            if (factory.GetCredential(false) != null)
            {
                // We can access hub
                IEnumerable<Release> local = factory.GetLocalRepositories().GetRepoTags(target.Namespace, target.Name);
                // Local tags are read before the try block so the fallback below can still show
                // them.
                string message = null;

                // Using the hub
                try
                {
                    // This call sits inside the try, so any exception from it or from the
                    // formatter switches to the local-only path.
                    IEnumerable<Release> remote = factory.GetHubApi().RemoteTagsOrEmpty(target.Namespace, target.Name, factory.GetCredential(false));
                    tags = _ToResult(local, remote);
                    message = ReleasesFormatter.FormatAllTags(local, remote);
                }
                catch (System.Exception)
                {
                    // The API has most probably thrown an exception
                    // In this instance fallback to known local tags
                    tags = _ToResult(local, new List<Release>());
                    message = ReleasesFormatter.FormatLocalTags(local);
                }

                // An empty formatted message selects the no-releases line.
                if (!string.IsNullOrEmpty(message))
                {
                    lineOutput.OutputLine(Resources.Releases_Command_AllFormat2, _imageName, message);
                }
                else
                {
                    lineOutput.OutputLine(Resources.Releases_Command_NoReleases1, _imageName);
                }
            }
            else
            {
                IEnumerable<Release> local = factory.GetLocalRepositories().GetRepoTags(target.Namespace, target.Name);
                tags = _ToResult(local, new List<Release>());
                string message = ReleasesFormatter.FormatLocalTags(local);

                if (!string.IsNullOrEmpty(message))
                {
                    lineOutput.OutputLine(Resources.Releases_Command_AllLocalFormat2, _imageName, message);
                }
                else
                {
                    lineOutput.OutputLine(Resources.Command_NoRemote1, _imageName);
                }
            }

            return new Result { Tags = tags };
        }

        /// <summary>
        /// Builds the structured result with local tags first, flagged IsLocal, then tags from the
        /// second list; a tag present in both appears twice, e.g. local [1.0] and remote [1.0, 2.0]
        /// give three entries.
        /// </summary>
        private List<TagResult> _ToResult(IEnumerable<Release> local, IEnumerable<Release> remove)
        {
            var list = new List<TagResult>();

            foreach (Release l in local)
            {
                list.Add(new TagResult { IsLocal = true, Version = l.ToString() });
            }

            foreach (Release r in remove)
            {
                list.Add(new TagResult { IsLocal = false, Version = r.ToString() });
            }

            return list;
        }
    }
}
