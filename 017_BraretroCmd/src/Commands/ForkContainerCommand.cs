/*
 * Implements the "fork" console command, which copies an existing container into a new container,
 * optionally giving it a name and a new input image set. A running source container is suspended
 * through CmdClient while its sandbox is copied. On success the new metadata is saved and returned
 * in the Result. If the copy fails, the partially created sandbox directory is deleted.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Rpc;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    public class ForkContainerCommand : OutputCommand
    {
        /// <summary>
        /// _name stays null when only the container id is given.
        /// </summary>
        private string _containerId, _name;
        private string _images = "";
        /// <summary>
        /// This is the HRESULT for access denied, compared against the HRESULT of an exception
        /// thrown during the sandbox copy.
        /// </summary>
        private const int E_ACCESSDENIED = unchecked((int)0x80070005);

        public ForkContainerCommand() : base(true)
        {
            IsCommand("fork", Resources.Fork_Command_ShortDescription);
            HasOption("images=", Resources.Fork_Command_Images, v => _images = v);
            AllowsAnyAdditionalArguments(Resources.Fork_Command_AdditionalArguments);
        }

        /// <summary>
        /// The first positional is the container id, and all remaining ones are joined with single
        /// spaces into the name; for example, "fork abc my app" gives the name "my app".
        /// </summary>
        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (remainingArguments.Count() == 0)
                return new ManyConsole.ConsoleHelpError(Resources.Command_NoParams);

            _containerId = remainingArguments[0];
            remainingArguments = remainingArguments.Skip(1).ToArray();

            if (remainingArguments.Count() > 0)
                _name = string.Join(" ", remainingArguments);

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var containerStorage = new ContainerStorage();
            var existingContainerResult = containerStorage.GetMatchingContainer(_containerId);
            if (existingContainerResult.IsFailure)
                return existingContainerResult.ToResult();

            // This check runs before anything is suspended or created, so a name clash leaves the
            // source untouched.
            if (containerStorage.NamedContainerExist(_name))
                return Result.Failed(Resources.Run_Command_NameExists);

            var existingContainer = existingContainerResult.Value;
            var inputImagesResult = ImageList.ParseImages(_images, true);
            if (inputImagesResult.IsFailure)
                return inputImagesResult.ToResult();

            var inputImages = inputImagesResult.Value;

            var client = new CmdClient(existingContainer.Id);
            var isRunning = client.IsRunning();

            // A running container is suspended so its sandbox is not changed while it is copied;
            // it is resumed on every path.
            if (isRunning)
                client.SendSuspendCommand();

            var forkedMeta = existingContainer.ForkNewContainer(_name);
            // Images are downloaded, checking locally first, only when --images was given. The XVM
            // tag is passed only when the forked metadata names an XVM.
            if (inputImages.Any())
            {
                var initialImages = factory.GetImageDownloader(Verbosity.Verbose)
                    .DownloadRunnableImageSet(inputImages, Enumerable.Empty<Image>(), 
                        ImageFetchRule.LocalFirst, forkedMeta.Isolation, forkedMeta.XvmName == null ? null : forkedMeta.Xvm.Tag);
                if (initialImages.IsFailure)
                {
                    // The resume must happen here because this early return lies outside the
                    // try/finally below.
                    if (isRunning)
                        client.SendResumeCommand();
                    return initialImages.ToResult();
                }

                forkedMeta.SetInputImages(inputImages);
                forkedMeta.SetImages(initialImages.Value.LayerImages, lineOutput);
            }

            try
            {
                // The metadata is saved only after the sandbox copy succeeds, so a failed copy
                // never leaves a saved container record.
                ContainerStorage.CopySandbox(existingContainer.Id, forkedMeta.Id);

                containerStorage.Save(forkedMeta);

                lineOutput.OutputLine(Resources.Build_Command_CreatedContainerFormat1, forkedMeta.PrintId(true));

                return new Result {Container = ContainerResult.FromMeta(forkedMeta)};
            }
            catch (Exception ex)
            {
                // The partly copied sandbox of the new container is removed on any exception. An
                // access-denied error while the source was running is reported as a locked
                // container, and every other exception is rethrown.
                LongFile.DeleteDirectory(Paths.Current.GetContainerSandboxPath(forkedMeta.Id), true, true);
                if (isRunning && Marshal.GetHRForException(ex) == E_ACCESSDENIED)
                    return Result.Failed(Resources.Clone_Command_ErrorLocked);
                    
                throw;     
            }
            finally
            {
                if (isRunning)
                    client.SendResumeCommand();
            }
        }
    }
}
