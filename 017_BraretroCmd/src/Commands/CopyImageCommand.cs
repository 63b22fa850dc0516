/*
 * Copies local images under new names by reading the arguments as old/new name pairs and recording
 * each old image's hash under the new name. The old name is resolved to an existing local image,
 * or failing that to content already stored under its hash. RunWithOutput runs CopyImage on each
 * pair in command-line order and stops the whole command at the first failure; entries already
 * written for earlier pairs stay in place. Source content missing from storage is downloaded
 * first, and an existing target name is replaced only with the overwrite option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManyConsole;
using Newtonsoft.Json;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.Cmd.XenoStream;

namespace Braretro.Cmd.Commands
{
    internal class CopyImageCommand : OutputCommand
    {
        /// <summary>
        /// Filled by OverrideAfterHandlingArgumentsBeforeRun, which must run before RunWithOutput
        /// reads it.
        /// </summary>
        private CopyTarget[] _toCopy;

        private bool _overwrite = false;

        public CopyImageCommand() : base(true)
        {
            IsCommand(new[] { "copyi", "cpi" }, Resources.CopyImage_Command_ShortDescription, Resources.CopyImage_Command_LongDescription);

            HasOption("overwrite", Resources.Command_Overwrite_Help, v => { _overwrite = true; });
            AllowsAnyAdditionalArguments(Resources.CopyImage_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Arguments must come in old/new pairs, so zero, one or three arguments are rejected,
            // while four give two copies.
            if (remainingArguments.Length < 2 || remainingArguments.Length % 2 != 0)
            {
                return new ConsoleHelpError(Resources.Command_NoParams);
            }

            _toCopy = new CopyTarget[remainingArguments.Length / 2];
            for (int i = 0; i < remainingArguments.Length; i += 2)
            {
                string oldName = remainingArguments[i];
                string newName = remainingArguments[i + 1];
                // Index i steps by two, so i / 2 maps arguments 0-1 to slot 0, 2-3 to slot 1, and
                // so on.
                _toCopy[i / 2] = new CopyTarget(oldName, newName);
            }

            return null;
        }

        public override Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var local = factory.GetLocalRepositories();
            var resolver = factory.GetImageDownloader(Verbosity.Verbose);

            var result = new List<Images.Image>(_toCopy.Length);
            foreach (var pair in _toCopy)
            {
                var oneResult = CopyImage(local, resolver, lineOutput, pair);
                if (oneResult.IsFailure)
                {
                    return oneResult.ToResult();
                }
                result.Add(oneResult);
            }

            //unambiguously determine a "main" image name for commands like ost create <ourName>.
            if (result.Count == 1)
            {
                return new Output.Result { Image = ImageResult.FromImage(result.Single()), Images = result.Select(ImageResult.FromImage).ToList() };
            }
            return new Output.Result {Images = result.Select(ImageResult.FromImage).ToList() };
        }

        private Return<Images.Image> CopyImage(LocalRepositories local, ImageDownloader resolver, LineOutput output, CopyTarget img)
        {
            var newImgRet = Images.Image.Parse(img.NewImageName);
            if (newImgRet.IsFailure)
            {
                return newImgRet.AsFailed();
            }

            // When the old name matches no local image, the name is parsed directly. If its hash
            // is already in SvmStorage, the new name is pointed at it with no streams, the current
            // UTC time and empty metadata, and that path writes no output line.
            var oldImg = local.GetOneBestMatch(img.OldImageName);
            LocalImage oldLocal;
            if (oldImg.IsFailure)
            {
                var oldParse = Images.Image.Parse(img.OldImageName, null, false);
                if (oldParse.IsSuccess)
                {
                    var old = oldParse.Value;
                    if (SvmStorage.Exists(old.Hash))
                    {
                        if (!_overwrite && local.Exists(newImgRet))
                        {
                            return Return<Images.Image>.Failed(Resources.Error_Image_Exists);
                        }
                        //we have the hash, no need to download anything.
                        local.UpdateImage(newImgRet, old.Hash, Enumerable.Empty<string>(), DateTime.UtcNow, new LocalRepositoryMeta());
                        return newImgRet;
                    }
                }
                // When there is neither a local match nor stored hash content, the original lookup
                // error is reported.
                return oldImg.AsFailed();
            }
            else
            {
                oldLocal = oldImg;
            }

            if (!SvmStorage.Exists(oldLocal.Hash)) //not already hashed, so download the source image as with pull.
            {
                // After the pull, the entry is looked up again by the download's source so that
                // oldLocal carries the state as it exists now; the cache directory is deleted
                // afterwards.
                var oldSrc = resolver.DownloadImageFully(oldLocal.Source, ImageFetchRule.LocalFirst);
                if (oldSrc.IsFailure)
                {
                    return oldSrc.AsFailed();
                }
                var images = oldSrc.Value;
                oldLocal = local.GetExactMatch(images.Source);
                Streams.DeleteCacheDir(images);
            }

            // This check comes after any download, so a copy that is refused here may still have
            // pulled the source image.
            if (!_overwrite && local.Exists(newImgRet))
            {
                return Return<Images.Image>.Failed(Resources.Error_Image_Exists);
            }

            //go ahead and copy the JSON file.
            local.UpdateImage(newImgRet, oldLocal.Hash, oldLocal.Streams, oldLocal.Created, oldLocal.RepoMeta);
            output.OutputLine(Resources.OutputImageFormat1, newImgRet.Value.PrintIdentifier(TagDisplay.Full, false));
            return newImgRet;
        }

        private class CopyTarget
        {
            public readonly string OldImageName;
            public readonly string NewImageName;
            public CopyTarget(string oldImageName, string newImageName)
            {
                OldImageName = oldImageName;
                NewImageName = newImageName;
            }
        }
    }
}
