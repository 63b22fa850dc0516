/*
 * Downloads the images named by a using command, local copies first, and returns them in the
 * command result. In interactive mode it also records which of them are newly temporary and prints
 * the temporary image list.
 */
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class UsingHandler
    {
        private readonly ImageDownloader _imageResolver;
        private readonly LineOutput _lineOutput;
        private readonly ScriptFeedBack _feedback;

        public UsingHandler(ImageDownloader imageResolver, LineOutput lineOutput, ScriptFeedBack feedback)
        {
            _imageResolver = imageResolver;
            _lineOutput = lineOutput;
            _feedback = feedback;
        }

        public Return<CommandResult> Handle(BraretroScriptEngine context, UsingCommand cmd)
        {
            // An empty image list fails before anything is downloaded; otherwise the images are
            // downloaded fully against an empty base set, with the false argument passed as is.
            if (cmd.Images.Count < 1)
            {
                // return argument error
                return Return.Failed(Properties.Resources.Build_Command_Error_No_Using_Images);
            }

            // Download images
            var prevImages = _imageResolver.DownloadImagesFully(Enumerable.Empty<Image>(), cmd.Images, ImageFetchRule.LocalFirst, false).ToArray();
            if (_feedback == ScriptFeedBack.InteractiveFeedback)
            {
                // Output download images
                var prev = context.TemporaryImages.ToList();
                // Images already temporary are dropped; the listed images are then the earlier
                // temporary ones plus the remaining new ones that are not layer images.
                var usings = prevImages.Except(prev).ToList();
                var curs = prev.Concat(usings.Except(context.LayerImages));

                // Reached only in interactive mode, so the ever-used temporary images are updated
                // only then.
                context.AddEverUsedTemporaryImages(usings);
                OutputResult(prev, curs);
            }

            // Relies on an implicit conversion from CommandResult to the Return type.
            return new CommandResult { UsingImages = prevImages.ToArray() };
        }

        private void OutputResult(System.Collections.Generic.IEnumerable<DownloadedImages> previous, System.Collections.Generic.IEnumerable<DownloadedImages> current)
        {
            // Output downloaded images
            var items = current.Select(i => { return previous.Contains(i) ? i.Source.PrintNameTag(TagDisplay.Trimmed) : "<h>" + i.Source.PrintNameTag(TagDisplay.Trimmed) + "</h>"; }).ToList();
            // When the list is empty, a message saying the image is not temporary is printed
            // instead of an empty list.
            if (items.Any())
            {
                _lineOutput.OutputLine(Properties.Resources.BraretroShell_CommandUsing_ImagesList, string.Join(", ", items));
            }
            else
            {
                _lineOutput.OutputLine(Properties.Resources.BraretroShell_CommandUsing_ImageIsNotTemporary);
            }
        }
    }
}
