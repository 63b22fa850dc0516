/*
 * Implements the rm command, which deletes containers through ContainerDeleter: either all of them
 * (-a, or a lone "*" argument) or the listed ids. Argument handling decides which mode
 * RunWithOutput takes, and -f is passed on to the deleter.
 */
using System;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class RemoveContainerCommand : OutputCommand
    {
        private bool _all;
        private bool _force;
        private string[] _containerIds = new string[0];

        public RemoveContainerCommand()
            : base(true)
        {
            IsCommand("rm", Resources.DeleteContainer_Command_ShortDescription, "");
            HasOption("a|all", Resources.Delete_Container_Command_All,
             p => { _all = true; }
            );
            HasOption("f|force", Resources.Delete_Container_Command_Force,
               p => { _force = true; }
            );

            AllowsAnyAdditionalArguments(Resources.DeleteContainer_Command_AdditionalArguments);
        }

        /// <summary>
        /// Without --all at least one id is required. A single "*" switches to delete-all;
        /// otherwise the arguments become the ids, even when --all is also set.
        /// </summary>
        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (!_all && remainingArguments.Length == 0)
            {
                return new ConsoleHelpError(Resources.DeleteContainer_Command_Parameters);
            }

            if (remainingArguments.Length == 1 && remainingArguments[0].Trim() == "*")
            {
                _all = true;
            }
            else
            {
                _containerIds = remainingArguments;
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var deleter = new ContainerDeleter(factory.GetInstaller(), lineOutput, _force);
            // Delete-all runs only when no ids were given; with -a plus ids, the ids are deleted
            // and the all flag is passed to the deleter.
            if (_all && _containerIds.Length == 0)
            {
                return new Result {Containers = deleter.DeleteAll()};
            }

            var failedIds = new System.Collections.Generic.HashSet<string>();

            var contIdResults = _containerIds.Select(ContainerSpec.Parse);

            // Collect fails if any id fails to parse, so nothing is deleted when one argument is
            // malformed.
            var contIds = Return.Collect(contIdResults);
            if (contIds.IsFailure)
            {
                return contIds.ToResult();
            }

            var deleted = deleter.DeleteByContainerIds(contIds.Value,_all, out failedIds);
            var result = new Result{Containers = deleted};
            if (failedIds.Count > 0)
            {
                // Exit code -1 marks a partial failure while still reporting the containers that
                // were deleted.
                result.ExitCode = -1;
            }
            return result;
        }
    }
}
