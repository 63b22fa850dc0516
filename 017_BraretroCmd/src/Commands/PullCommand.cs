using System.Collections.Generic;
using System.Linq;

using ManyConsole;

using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Downloads images from the Hub into the local repository, with the images they depend on,
    /// without running them. The images are fetched in order and the first failure stops the run.
    /// </summary>
    public class PullCommand : OutputCommand
    {
        private List<string> _images;

        public PullCommand() : base(true)
        {
            IsCommand("pull", "Downloads images from the hub into the local repository");
            AllowsAnyAdditionalArguments("<image> [<image> ...]");
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (remainingArguments.Length == 0)
            {
                return new ConsoleHelpError(Resources.Command_NoParams);
            }
            _images = remainingArguments.ToList();
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var downloader = factory.GetImageDownloader(Verbosity.Verbose);
            var pulled = new List<Image>();
            foreach (var name in _images)
            {
                var image = Image.Parse(name);
                if (image.IsFailure)
                {
                    return image.ToResult();
                }

                // OnlineOnly: the Hub's release is fetched even when a local copy has the name.
                var downloaded = downloader.DownloadImageFully(image.Value, ImageFetchRule.OnlineOnly);
                if (downloaded.IsFailure)
                {
                    return downloaded.ToResult();
                }
                pulled.Add(downloaded.Value.Source);
                lineOutput.OutputLine(Resources.OutputImageFormat1, downloaded.Value.Source.PrintIdentifierFull);
            }

            lineOutput.OutputLine(Resources.Pull_Command_PullComplete);
            return new Result
            {
                Image = ImageResult.FromImage(pulled.Last()),
                Images = pulled.Select(ImageResult.FromImage).ToList()
            };
        }
    }
}
