/*
 * Implements a command that gives an existing local image a new release tag. Argument checking
 * stores exactly two values, an image name and a tag; the run finds the best local match, parses
 * the tag, and rewrites the image record with the same hash, streams and creation time under the
 * new release, then prints the new identifier.
 */
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;

namespace Braretro.Cmd.Commands
{
    public class ReleaseCommand : OutputCommand
    {
        private string _oldImageName;
        private string _newTagName;

        public ReleaseCommand()
            : base(true)
        {
            IsCommand("release", Resources.Release_Command_ShortDescription, Resources.Release_Command_LongDescription);
            AllowsAnyAdditionalArguments(Resources.Release_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Any count other than two, such as a missing tag, is rejected with the parameters
            // help message.
            if (remainingArguments.Count() != 2)
            {
                return new ManyConsole.ConsoleHelpError(Resources.Command_Error_Parameters);
            }

            _oldImageName = remainingArguments[0];
            _newTagName = remainingArguments[1];

            return null;
        }

        // Entry point
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            LocalImage foundImage;
            {
                // The braces scope each r, so the match and parse results can reuse the name;
                // either failure is returned as the command result before anything is changed.
                Return<LocalImage> r = factory.GetLocalRepositories().GetOneBestMatch(_oldImageName);
                if (r.IsFailure)
                {
                    return r.ToResult();
                }

                foundImage = r.Value;
            }

            Release release;
            {
                Return<Release> r = Release.Parse(_newTagName, false);
                if (r.IsFailure)
                {
                    return r.ToResult();
                }

                release = r.Value;
            }

            // Only the release differs from the found image; namespace and name are kept.
            Image changedImage = Image.Create(foundImage.Source.Namespace, foundImage.Source.Name, release);

            Image oldImage = foundImage.Source;
            LocalRepository repo = factory.GetLocalRepositories().GetRepo(oldImage.Namespace, oldImage.Name);

            // Change the release
            factory.GetLocalRepositories().UpdateImage(
                changedImage,
                foundImage.Hash,
                foundImage.Streams,
                foundImage.Created,
                repo.Meta);

            lineOutput.OutputLine(Resources.OutputImageFormat1, changedImage.PrintIdentifierFull);
            return new Result { Image = ImageResult.FromImage(changedImage) };
        }
    }
}
