/*
 * Implements the precache command, which downloads a set of images with their dependencies and
 * runs AssemblyCache.Precache on each image that is not clean or base. Image names come from every
 * positional argument, split on commas, and are parsed and downloaded at run time. The first
 * failure from parsing, downloading or precaching ends the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Common;

namespace Braretro.Cmd.Commands
{
    public class PrecacheCommand : OutputCommand
    {
        private List<string> _images;

        public PrecacheCommand() : base(true)
        {
            IsCommand("precache", Properties.Resources.Precache_Command_Description);

            AllowsAnyAdditionalArguments(Properties.Resources.Precache_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (remainingArguments.Length == 0)
            {
                return new ManyConsole.ConsoleHelpError(Properties.Resources.DeleteContainer_Command_Parameters);
            }

            // Empty entries are dropped, so "a,,b" as one argument gives the same two names as "a"
            // and "b" passed separately.
            _images = remainingArguments.SelectMany(arg => arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            return null;
        }


        public override Result RunWithOutput(string [] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // The command fails if any name fails to parse, and that happens before anything is
            // downloaded.
            var images = Return.Collect(_images.Select(i => Image.Parse(i)));
            if (images.IsFailure) return images.ToResult();

            // Pull and unpack all dependent images.
            var download = factory.GetImageDownloader(Verbosity.Verbose)
                .DownloadRunnableImageSet(images.Value,
                    Enumerable.Empty<Image>(),
                    ImageFetchRule.LocalFirst,
                    isolation: Isolation.IsolationLevel.Full,
                    xvm: null);
            if (download.IsFailure) return download.ToResult();

            // ImagesFlattened includes dependencies, so dependent images are precached too, except
            // clean and base images.
            foreach (var image in download.Value.ImagesFlattened.Where(i => !Images.Base.BaseImage.IsCleanOrBase(i.Source.Namespace, i.Source.Name)))
            {
                var result = AssemblyCache.Precache(image, lineOutput);
                if (result.IsFailure) return result;
            }

            return Result.Success();
        }
    }
}
