/*
 * Implements the resume command: it finds the stored container matching the given id, sends it a
 * resume request through its command client, and reports the container on success; a failed send
 * is reported as the container not running.
 */
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Rpc;

namespace Braretro.Cmd.Commands {
    internal class ResumeCommand : OutputCommand
    {
        string _containerId;

        public ResumeCommand()
            : base(true)
        {
            IsCommand("resume", Resources.Resume_Command_ShortDescription, "");
            HasAdditionalArguments(1, Resources.Resume_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // The constructor declares one additional argument, so index 0 holds the container id
            // given on the command line.
            _containerId = remainingArguments[0];
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var containerStorage = new ContainerStorage();
            // A failed match is returned without contacting any container.
            var metaResult = containerStorage.GetMatchingContainer(_containerId);
            if (metaResult.IsFailure)
            {
                return metaResult.ToResult();
            }
            var meta = metaResult.Value;
            var client = new CmdClient(meta.Id);
            if (!client.SendResumeCommand())
            {
                return Result.Failed(Resources.Generic_ContainerNotRunning);
            }
            lineOutput.OutputLine(Resources.Resume_Command_Success, meta.PrintId(false));
            return new Result { Container = ContainerResult.FromMeta(meta) };
        }
    }
}
