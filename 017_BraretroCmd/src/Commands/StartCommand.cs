/*
 * Implements a command that starts an existing container, optionally syncing it with the hub
 * first. Argument checking takes the container id from a named argument or the first positional
 * argument and keeps the rest as arguments for the container. The run looks the container up
 * locally; when sync is on and a credential exists it fetches the remote record, lets
 * ResolveMatchingContainer decide whether to pull, and re-reads the local copy after a pull. The
 * container is then started from local storage.
 */
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Commands
{
    public class StartCommand : StartBase
    {
        private string _containerId;
        /// <summary>
        /// Starts empty so a run without extra arguments passes an empty sequence rather than null.
        /// </summary>
        private IEnumerable<string> Arguments = Enumerable.Empty<string>();

        public StartCommand()
            : base(
                "start",
                Resources.Start_Command_ShortDescription,
                null,
                ImageFetchRule.LocalFirst,
                Resources.Start_Command_AdditionalArguments)
        {
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Base validation runs first and its error, if any, wins.
            ManyConsole.ResultMessage result = base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            if (result != null)
            {
                return result;
            }

            // Sometimes can preset this in this.HasRequiredOption, due to quirks in ManyConsole code
            if (_containerId == null)
            {
                _containerId = this.GetNamedArg("containerId", null);
            }

            // Example: "start abc x y" gives id "abc" and arguments x, y; with the id passed as a
            // named argument, "x y" all go to the container.
            if (_containerId == null)
            {
                if (remainingArguments.Length == 0)
                {
                    return new ManyConsole.ConsoleHelpError(Resources.Start_Command_AdditionalArguments);
                }

                _containerId = remainingArguments[0];
                Arguments = remainingArguments.Skip(1);
            }
            else
            {
                Arguments = remainingArguments;
            }

            // Rejects an id that is empty or whitespace, whichever way it was supplied.
            if (string.IsNullOrWhiteSpace(_containerId))
            {
                return new ManyConsole.ConsoleHelpError(Resources.Start_Command_AdditionalArguments);
            }

            return null;
        }

        // Main method
        protected override Result RunAction(ApplicationFactory factory, LineOutput lineOutput)
        {
            Location location = Location.Parse(_containerId);

            Braretro.Cmd.Containers.ContainerMeta containerMeta = null;
            ContainerStorage containerStorage = new ContainerStorage();

            // Looked up before any sync so that, if the remote step fails or is skipped, this
            // local result is what gets started.
            Return<ContainerMeta> localContainer = containerStorage.GetMatchingContainer(location.Id);
            var cred = factory.GetCredential(false);

            if (_appConfig.Sync && cred != null)
            {
                lineOutput.Output(new RpcOutput { Event = "LongStartExpected" });

                HubApi api = factory.GetHubApi();

                if (location.Ns.IsUnspecified)
                {
                    // Infer from the credential, although we don't actually know its a hub image
                    Namespace ns = Namespace.Parse(cred.Username, "image name").Value;
                    location = new Location(location.Domain, ns, location.Id);
                }

                try
                {
                    ContainerMeta remoteContainer = api.GetContainer(location.Ns, location.Id, cred);

                    ContainerMeta localContainerMaybe = null;
                    if (localContainer.IsSuccess)
                    {
                        localContainerMaybe = localContainer.Value;
                    }

                    if (ResolveMatchingContainer(remoteContainer, localContainerMaybe, _appConfig, lineOutput))
                    {
                        // Pull remote container
                        Return pulled = PullContainer(location, lineOutput, api, cred);
                        // A failed pull ends the command with that failure, while an exception
                        // anywhere in the remote step is only logged and the start continues with
                        // local data.
                        if (pulled.IsFailure)
                        {
                            return pulled.ToResult();
                        }

                        // Re-read because the pull may have created or replaced the local
                        // container.
                        localContainer = containerStorage.GetMatchingContainer(location.Id);
                    }
                }
                catch (System.Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.MandatoryError, "Error resolving remote container, start without sync: {0}", e.Message);
                }
            }

            if (localContainer.IsFailure)
            {
                return localContainer.ToResult();
            }

            containerMeta = localContainer.Value;

            // Start container
            return StartContainer(containerMeta, containerStorage, factory, lineOutput, Arguments, containerMeta.Images(true));
        }
    }
}
