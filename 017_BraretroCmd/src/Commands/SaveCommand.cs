/*
 * Implements the "save" command for a single container id. It finds the matching container in
 * local ContainerStorage and pushes it to the hub through StartBase.PushContainerToHub. It returns
 * a Result describing the container together with the state produced by the push.
 */
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

using System.Linq;

namespace Braretro.Cmd.Commands
{
    public class SaveCommand : OutputCommand
    {
        private string _containerId;

        public SaveCommand() : base(supressOutput: true)
        {
            IsCommand("save", Resources.Save_Command_ShortDescription);
            HasAdditionalArguments(1, Resources.Save_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // The container id is captured from the first remaining argument. The base result,
            // which may report an argument error, is still returned unchanged.
            var result = base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            _containerId = remainingArguments.First();
            return result;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var storage = new ContainerStorage();
            var getMatchingContainerResult = storage.GetMatchingContainer(_containerId);
            if (getMatchingContainerResult.IsFailure)
            {
                return getMatchingContainerResult.ToResult();
            }

            var container = getMatchingContainerResult.Value;
            var containerState = StartBase.PushContainerToHub(container, lineOutput, factory.GetHubApi(), storage, factory.GetCredential(false));
            // A null state means the push produced nothing usable, and it becomes a failed Result.
            if (containerState == null)
            {
                return Result.Failed(Resources.Utils_PushingContainerStateError);
            }

            // The result starts from the stored container metadata, and its State is replaced with
            // the state returned by the push.
            var containerResult        = ContainerResult.FromMeta(container);
            containerResult.State      = containerState;
            var imageResult            = new Result();
            imageResult.Container      = containerResult;
            return imageResult;
        }
    }
}
