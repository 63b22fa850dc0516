/*
 * Suspends one running container. The single argument is resolved through ContainerStorage, a
 * suspend request goes through CmdClient for the container's id, and on success the result carries
 * the container's details.
 */
using Braretro.Cmd.Output;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Containers;
using ManyConsole;

namespace Braretro.Cmd.Commands
{
    class SuspendCommand : OutputCommand
    {
        private string _containerId;
        public SuspendCommand() 
            : base(true)
        {
            IsCommand("suspend", Resources.Suspend_Command_ShortDescription, "");
            HasAdditionalArguments(1, Resources.Suspend_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // For purposes of this command, it should be exactly 1 argument left/right.
            _containerId = remainingArguments[0];
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var containerStorage = new ContainerStorage();
            var containerMetaReturn = containerStorage.GetMatchingContainer(_containerId);

            if (containerMetaReturn.IsFailure)
            {
                return containerMetaReturn.ToResult();
            }
            var containerMeta = containerMetaReturn.Value;

            CmdClient client = new CmdClient(containerMeta.Id);
            // A false return is treated as the container not running: the text is printed and also
            // returned as the failure.
            if (!client.SendSuspendCommand())
            {
                lineOutput.OutputLine(Resources.Generic_ContainerNotRunning);
                return Result.Failed(Resources.Generic_ContainerNotRunning);
            }
            // The success line shows the full container id, not the shortened form.
            lineOutput.OutputLine(Resources.Suspend_Command_Success, containerMeta.PrintId(false));

            return new Result()
            {
                Container = ContainerResult.FromMeta(containerMeta)
            };
        }
    }
}
