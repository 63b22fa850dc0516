/*
 * Uninstalls one container chosen by the single identifier argument: the identifier is matched
 * against stored containers, exactly one match must result, and the factory's installer then
 * unregisters it.
 */
using ManyConsole;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class UninstallContainerCommand : OutputCommand
    {
        private string _containerId;

        public UninstallContainerCommand()
            : base(true)
        {
            IsCommand("uninstall", Resources.UninstallContainer_Command_ShortDescription);
            HasOption("offline", Resources.Uninstalli_Command_Offline, v => _offline = true);
            HasAdditionalArguments(1, Resources.UninstallContainer_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            _containerId = remainingArguments[0];
            return null;
        }

        /// <summary>
        /// Zero matches fail with not found, and several fail with the printed ids of every
        /// candidate; only a single match goes on to be unregistered.
        /// </summary>
        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var storage = new ContainerStorage();
            var containers = storage.GetMatchingContainers(_containerId);
            if (!containers.Any())
            {
                return Result.Failed(Properties.Resources.Utils_ContainerNotFound);
            }
            else if (containers.Count() > 1)
            {
                var matchingIds = containers.Select(o => o.PrintId(true));
                return Result.Failed(Properties.Resources.Utils_MultipleContainers, string.Join(", ", matchingIds));
            }

            // Unregister
            var installer = factory.GetInstaller();
            return installer.Unregister(containers.First(), false)
                .ToResult();
        }
    }
}
