/*
 * Implements a hidden "pushr" command that uploads a recipe directory under a remote image name.
 * Argument handling must first fill the image name and recipe directory. RunWithOutput then parses
 * the image and resolves its remote form through the nested utils class. It pushes the recipe to a
 * RemoteRepository while a marquee shows progress, prints completion and recipe-specific
 * visibility text, and returns a PushImageResult.
 */
using Braretro.Cmd.Images;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using PelvaZa;
using Braretro.Common.Logging;
using Braretro.Sync;
using Braretro.Sync.Status;

using System;
using System.Linq;


namespace Braretro.Cmd.Commands
{
    public class PushRecipeCommand : OutputCommand
    {
        private string _imageName;
        private string _recipeDir;
        /// <summary>
        /// Set only when the option is present; it is passed on as noDefaultNamespace when the
        /// remote image is resolved.
        /// </summary>
        private bool   _noDefault     = false;

        public PushRecipeCommand() : base(supressOutput: true)
        {
            IsCommand("pushr", Resources.PushRecipe_Command_Help);
            HasOption("no-default-namespace", Resources.Push_Command_NoDefault, v => { _noDefault = true; });
            AllowsAnyAdditionalArguments(Resources.PushRecipe_Command_AdditionalArguments);
            Hidden = true;
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Named values are appended after the positional ones, and missing ones are dropped.
            // For example, positional "app" plus a named recipeDirectory "dir" gives
            // ["app","dir"].
            var onlyOptionValues = new string[] { "image", "recipeDirectory" }
            .Select(name => GetNamedArg(name))
            .Where(value => value != null)
            ;
            var allArgs = remainingArguments.Concat(onlyOptionValues).ToArray();
            // Exactly two values are required. Zero values, one value, or two positionals plus a
            // named value all end in the help error.
            if (allArgs.Length != 2)
            {
                return new ManyConsole.ConsoleHelpError(Resources.Command_NoParams);
            }
            _imageName = allArgs[0];
            _recipeDir = allArgs[1];

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory applicationFactory, LineOutput lineOutput)
        {
            // A parse failure returns before any repository or progress output is created.
            var imageParseResult = Images.Image.Parse(_imageName, null);
            if (imageParseResult.IsFailure)
            {
                return imageParseResult.ToResult();
            }

            PushRecipeCommandUtils utils = new PushRecipeCommandUtils(applicationFactory);

            // The remote target comes from the parsed image with no explicit remote name.
            Images.Image remoteImage = utils.GetRemoteImage(imageParseResult, remoteName: null, noDefaultNamespace: _noDefault);
            RemoteRepository.PushResult pushResult;
            // The marquee is disposed when the using block exits, including on the early failure
            // return. The completion lines are therefore printed after the progress display
            // closes.
            using (IMarquee progressPrinter = lineOutput.OutputMarquee(Resources.PushRecipe_Command_UploadingFormat2,
                imageParseResult.Value.PrintIdentifier(TagDisplay.Full), remoteImage.PrintIdentifier(TagDisplay.Full)))
            {
                var progressWrapper = SyncProgressWrapper.Transfer(progressPrinter);
                var remoteRepo      = new RemoteRepository(applicationFactory.GetHubApi(), applicationFactory.GetCredential(false), Paths.Current);
                var pushRecipeResult = remoteRepo.PushRecipe(remoteImage, _recipeDir, progressWrapper.Progress);
                if (pushRecipeResult.IsFailure)
                {
                    return pushRecipeResult.ToResult();
                }
                pushResult = pushRecipeResult.Value;
            }
            lineOutput.OutputLine(Resources.Push_Command_Completed);
            lineOutput.OutputLine(utils.GetVisibilityStatus(pushResult));

            var result = new Result();
            // The result pairs the local image hash with the resolved remote image and the push
            // outcome.
            result.Image = new PushImageResult(imageParseResult.Value.Hash, remoteImage, pushResult);
            return result;
        }

        private class PushRecipeCommandUtils : PushCommandUtils
        {
            public PushRecipeCommandUtils(ApplicationFactory factory) : base(factory)
            {
            }

            /// <summary>
            /// Only the wording changes here: the public-or-private decision comes from the
            /// inherited IsPublic check.
            /// </summary>
            public override string GetVisibilityStatus(RemoteRepository.PushResult pushResult)
            {
                if (IsPublic(pushResult))
                {
                    return Resources.PushRecipe_Command_RecipePublic;
                }
                return Resources.PushRecipe_Command_RecipePrivate;
            }
        }
    }
}
