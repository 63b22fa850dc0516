/*
 * Hidden precache command. It takes image names, downloads the runnable image set for them,
 * preferring local copies, and then precaches assemblies for every image that is neither clean nor
 * base. Argument handling stores the names in _images and RunWithOutput reads them, so the two
 * must run in that order.
 */
using ManyConsole;
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;

namespace Braretro.Cmd.Commands
{
    public class Precache : OutputCommand
    {
        public Precache()
            : base(quiet: true)
        {
            IsCommand("precache", Resources.Precache_Command_Description, "");
            AllowsAnyAdditionalArguments(Resources.Precache_Command_AdditionalArguments);
            Hidden = true;
        }


        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // With no arguments, a help error is returned and nothing runs.
            if (remainingArguments.Length == 0)
            {
                return new ConsoleHelpError(Resources.DeleteContainer_Command_Parameters);
            }

            // Each argument may hold several comma-separated names, and empty entries are dropped,
            // so the arguments a,b and c,,d become a, b, c and d.
            _images = remainingArguments.SelectMany(
                    arg => arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .ToList();

            return null;
        }

        public override Result RunWithOutput(
            string[] remainingArguments,
            ApplicationFactory factory,
            LineOutput lineOutput)
        {
            // A parse failure stops the command before anything is downloaded.
            var images = Return.Collect(_images.Select(i => Image.Parse(i)));
            if (images.IsFailure)
            {
                return images.ToResult();
            }

            ImageDownloader downloader = factory.GetImageDownloader(verbosity: Verbosity.Verbose);
            var downloadedImages = downloader.DownloadRunnableImageSet(
                images.Value,
                Enumerable.Empty<Image>(),
                ImageFetchRule.LocalFirst,
                IsolationLevel.Full);
            if (downloadedImages.IsFailure)
            {
                return downloadedImages.ToResult();
            }

            // Clean and base images are skipped. The first precache failure is returned at once,
            // so later images are not processed.
            foreach (var img in downloadedImages.Value.ImagesFlattened.Where(
                i => !BaseImage.IsCleanOrBase(i.Source.Namespace, i.Source.Name)))
            {
                var result = AssemblyCache.Precache(img, output: lineOutput);
                if (result.IsFailure)
                {
                    return result;
                }
            }

            return Result.Success();
        }


        private List<string> _images;
    }
}
