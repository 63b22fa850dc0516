/*
 * Uploads a compiled model directory for an image that is already downloaded locally to the hub.
 * Positional and named arguments are merged into two or three values: local image, optional remote
 * image name, model directory. RunWithOutput first checks that the model directory holds every
 * required asset file, then resolves the local image. _PushModel confirms the remote image exists
 * with the same hash before uploading under a progress marquee. It prints completion and
 * visibility, then returns a PushImageResult.
 */
using Braretro.Cmd.Images;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Cmd.Progress;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Sync.Status;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;

using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// A command for uploading a built model for an image
    /// </summary>
    public class PushModelCommand : OutputCommand
    {
        /// <summary>
        /// Overrides only the visibility wording, so the shared push helpers report the model as
        /// public or private instead of the image.
        /// </summary>
        private class PushModelCommandUtils : PushCommandUtils
        {
            public PushModelCommandUtils(ApplicationFactory factory) : base(factory)
            {
            }

            public override string GetVisibilityStatus(RemoteRepository.PushResult pushResult)
            {
                return IsPublic(pushResult)
                    ? Resources.PushModel_Command_ModelPublic
                    : Resources.PushModel_Command_ModelPrivate;
            }
        }

        /// <summary>
        /// _remoteImageName stays null when only two values are given; _PushModel treats that as
        /// "derive the target from the local image".
        /// </summary>
        private string _imageName;
        private string _remoteImageName;
        private string _modelDir;

        public PushModelCommand()
            : base(requiresRuntime: true)
        {
            IsCommand("pushm", Resources.PushModel_Command_Help);
            AllowsAnyAdditionalArguments(Resources.PushModel_Command_AdditionalArguments);

            Hidden = true;
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Named values are taken in the fixed order image, remoteImage, modelDirectory,
            // skipping absent ones, and are appended after any positional ones. Counting then
            // decides their meaning: "app ./model" is image plus directory, while "app org/app
            // ./model" adds a remote name.
            var namedOptions = new[] { "image", "remoteImage", "modelDirectory" }
                .Select(name => GetNamedArg(name))
                .Where(value => value != null);
            var allArgs = remainingArguments.Concat(namedOptions).ToArray();

            switch (allArgs.Length)
            {
                case 2:
                    _imageName = allArgs[0];
                    _modelDir = allArgs[1];
                    break;
                case 3:
                    _imageName = allArgs[0];
                    _remoteImageName = allArgs[1];
                    _modelDir = allArgs[2];
                    break;
                default:
                    // Any other total, such as zero, one or four or more values, shows the help
                    // error instead of running.
                    return new ManyConsole.ConsoleHelpError(Resources.Command_NoParams);
            }

            return null;
        }

        /// <inheritdoc />
        public override Braretro.Cmd.Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // The model directory is checked before the image is resolved, so incomplete model
            // files are reported even when the image name is also wrong.
            var modelDirectory = _GetModelDir(_modelDir);
            if (modelDirectory.IsFailure)
            {
                return modelDirectory.ToResult();
            }

            var utilsFactory = new PushModelCommandUtils(factory);

            var resolveResult = _ResolveLocalImage(factory);
            if (resolveResult.IsFailure)
            {
                return resolveResult.ToResult();
            }

            var image = resolveResult.Value;

            return this._PushModel(factory, image, utilsFactory, modelDirectory, lineOutput);
        }

        private Output.Result _PushModel(
            ApplicationFactory factory,
            DownloadedImage localImage,
            PushCommandUtils commandUtils,
            string resolvedModelDir,
            LineOutput lineOutput)
        {
            // A null remote name yields a successful null value rather than a parse failure.
            var remote = _remoteImageName == null
                ? Return<Images.Image>.Success(null)
                : Images.Image.Parse(_remoteImageName);
            if (remote.IsFailure)
            {
                return remote.ToResult();
            }

            // The hub is checked for the remote identity combined with the local hash, since the
            // model belongs to that exact image build.
            var remoteImage = _GetRemoteImage(commandUtils, localImage, remote.Value);

            if (!factory.GetHubApi().ExistsImage(remoteImage.Source, remoteImage.Hash, factory.GetCredential()))
            {
                return Cmd.Output.Result.Failed(Resources.PushModel_Command_ImageNotFoundRemotelyFormat1, remoteImage.Source.PrintIdentifier(TagDisplay.Trimmed, true));
            }

            var marqueeMessage = string.Format(
                Resources.PushModel_Command_UploadingFormat2,
                localImage.Name,
                remoteImage.Source.PrintIdentifier(TagDisplay.Trimmed, true));
            RemoteRepository.PushResult pushResult;
            // The progress reporter is tied to the marquee, and any return inside this block
            // disposes the marquee first.
            using (var m = lineOutput.OutputMarquee(marqueeMessage))
            {
                var progress = SyncProgressWrapper.Transfer(m);

                var repo = new RemoteRepository(factory.GetHubApi(), factory.GetCredential(), Paths.Current);
                try
                {
                    var remotePushResult = repo.PushModel(remoteImage, resolvedModelDir, progress.Progress);
                    if (remotePushResult.IsFailure)
                    {
                        return remotePushResult.ToResult();
                    }
                    pushResult = remotePushResult.Value;
                }
                catch (WebException e)
                {
                    LogManager.Current.Trace(
                        LogManager.TraceLevel.Error,
                        "Push was interrupted by exception: {0}\n{1}",
                        e.Message,
                        e.StackTrace);
                    return Cmd.Output.Result.Failed(Resources.Push_Failed);
                }
            }

            lineOutput.OutputLine(Resources.Push_Command_Completed);
            lineOutput.OutputLine(commandUtils.GetVisibilityStatus(pushResult));

            // The remote image in the result is computed again with the same arguments used by
            // _GetRemoteImage.
            return new Output.Result
            {
                Image = new PushImageResult(localImage.Hash, commandUtils.GetRemoteImage(localImage.Source, remote.Value, false), pushResult)
            };
        }

        /// <summary>
        /// Keeps the local SvmPath and hash but swaps in the remote image identity, with null for
        /// the last constructor argument.
        /// </summary>
        private DownloadedImage _GetRemoteImage(
            PushCommandUtils commandUtils,
            DownloadedImage localImage,
            Images.Image optionalRemote)
        {
            var image = commandUtils.GetRemoteImage(localImage.Source, optionalRemote, false);
            return new DownloadedImage(localImage.SvmPath, localImage.Hash, image, null);
        }

        /// <summary>
        /// First picks the best local match for the name, then requires a downloaded copy for that
        /// hash and source. A null copy becomes Generic_ImageNotFound1.
        /// </summary>
        private Return<DownloadedImage> _ResolveLocalImage(ApplicationFactory factory)
        {
            var chooseLocalImageResult = factory.GetLocalRepositories().GetOneBestMatch(_imageName);
            if (chooseLocalImageResult.IsFailure)
            {
                return chooseLocalImageResult.AsFailed();
            }

            LocalImage localImage = chooseLocalImageResult.Value;

            DownloadedImage downloadedImages = factory.GetImageDownloader(Verbosity.Verbose)
                .GetDownloadedImage(localImage.Hash, localImage.Source);
            if (downloadedImages != null)
            {
                return Return.Success(downloadedImages);
            }

            return Return<DownloadedImage>.Failed(Resources.Generic_ImageNotFound1, _imageName);
        }

        private static Return<string> _GetModelDir(string localPath)
        {
            var result = Util.GetFullPathToExistingDirectory(localPath);
            if (result.IsFailure)
            {
                return result;
            }

            return FailIfModelIsIncomplete(result.Value);
        }

        /// <summary>
        /// All four asset streams at index 0 must exist: app config, prefetch, model and object
        /// index. The first missing one is logged with its full path and fails the check.
        /// </summary>
        private static Return<string> FailIfModelIsIncomplete(string modelDirectory)
        {
            var requiredAssetTypes = new[]
            {
                    AssetTypes.AppConfig,
                    AssetTypes.Prefetch,
                    AssetTypes.Model,
                    AssetTypes.ObjectIndex
                };
            foreach (var type in requiredAssetTypes)
            {
                var fileName = ModelCompiler.GetStreamFilename(type, 0);
                var fullPath = Path.Combine(modelDirectory, fileName);
                if (!LongFile.FileExists(fullPath))
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to find required model file ({0})", fullPath);
                    return Return<string>.Failed(Resources.PushModel_Command_ModelDirectoryMissingFiles);
                }
            }

            return Return.Success(modelDirectory);
        }
    }
}
