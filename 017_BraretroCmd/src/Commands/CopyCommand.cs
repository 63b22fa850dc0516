/*
 * Copies a path between a container and the local file system, or between containers. The pre-run
 * hook parses one or two positional arguments into container paths; the destination defaults to
 * '.' and takes the containerId named argument as its default container. Parse failures are stored
 * rather than returned, and they are reported at run time. The run step resolves each container id
 * to the full id of the matching stored container. It then passes both paths to CopyAction, whose
 * resolvers use the containerCurrentDir and localCurrentDir arguments and fall back to the
 * process's current directory.
 */
namespace Braretro.Cmd.Commands
{
    using Containers;
    using FileSystem;
    using ManyConsole;
    using Output;
    using PathContext;

    internal class CopyCommand : OutputCommand
    {
        /// <summary>
        /// Parsed source and destination. They may hold failures, which RunWithOutput checks before
        /// casting them to ContainerPath.
        /// </summary>
        private Return<ContainerPath> _from;
        private Return<ContainerPath> _to;

        public CopyCommand()
            : base(hasContainer: true)
        {
            IsCommand(new[] { "copy", "cp" }, Properties.Resources.Copy_Command_ShortDescription, Properties.Resources.Copy_Command_LongDescription);
            AllowsAnyAdditionalArguments();
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            switch (remainingArguments.Length)
            {
                // Only the destination takes the containerId named argument as its default; the
                // source is parsed with no default container.
                case 2:
                    _from = ContainerPath.Parse(remainingArguments[0]);
                    _to = ContainerPath.Parse(remainingArguments[1], defaultContainerId: GetNamedArg("containerId"));
                    break;
                case 1:
                    _from = ContainerPath.Parse(remainingArguments[0]);
                    // With a single argument the destination is the current directory '.'.
                    _to = ContainerPath.Parse(".", defaultContainerId: GetNamedArg("containerId"));
                    break;
                case 0:
                    return new ConsoleHelpError("No arguments specified");
                default:
                    return new ConsoleHelpError("Too many arguments specified");
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            if (_from.IsFailure)
            {
                return _from.ToResult();
            }
            if (_to.IsFailure)
            {
                return _to.ToResult();
            }

            var currentDirectory = Common.Utility.LongFile.GetCurrentDirectory();
            var copier = new CopyAction(
                new ContainerPathResolver(
                    new PathContextStatic(GetNamedArg("containerCurrentDir", currentDirectory)),
                    new PathContextStatic(GetNamedArg("localCurrentDir", currentDirectory))),
                lineOutput,
                factory.GetImageDownloader(Verbosity.Verbose));

            // A path with no container id passes through with a null full id, and each lookup uses
            // a fresh ContainerStorage.
            var finalFrom = _WithFullContainerId((ContainerPath)_from, new ContainerStorage());
            if (finalFrom.IsFailure)
            {
                return finalFrom.ToResult();
            }

            var finalTo = _WithFullContainerId((ContainerPath)_to, new ContainerStorage());
            if (finalTo.IsFailure)
            {
                return finalTo.ToResult();
            }

            return copier.Copy((ContainerPath)finalFrom, (ContainerPath)finalTo).ToResult();
        }

        /// <summary>
        /// Returns a copy of the path whose container id is replaced by the id of the matching
        /// stored container, keeping the original id and the path. An empty id gives a null full
        /// id, and a failed match is returned as a failure.
        /// </summary>
        private Return<ContainerPath> _WithFullContainerId(ContainerPath containerPath, ContainerStorage containerStorage)
        {
            string fullContainerId = null;
            if (!string.IsNullOrEmpty(containerPath.ContainerId))
            {
                var containerInfo = containerStorage.GetMatchingContainer(containerPath.ContainerId);
                if (containerInfo.IsFailure)
                {
                    return (Return<ContainerPath>)containerInfo.AsFailed();
                }
                fullContainerId = containerInfo.Value.Id;
            }

            return new ContainerPath(
                fullContainerId,
                containerPath.OriginalContainerId,
                containerPath.Path);
        }
    }
}
