/*
 * Removes container sandboxes that are older than a day count given on the command line, along
 * with sandbox directories that have no valid container metadata. It parses the options, then
 * builds one list from the orphan directories and the old containers. In trial mode it only prints
 * that list; otherwise it passes the sandbox paths to ContainerDeleter. Without the all option,
 * the newest container in each group formed by ContainerMetaComparer.SameNameInputImagesKey is
 * kept whatever its age.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using PelvaZa;

namespace Braretro.Cmd.Commands
{
    public class GcCommand : OutputCommand
    {
        private bool _allContainers;
        private bool _isTrial;
        /// <summary>
        /// Held as text and parsed in RunWithOutput, so a bad value becomes a failed Result there;
        /// by default seven days are kept.
        /// </summary>
        private string _days = "7";

        public GcCommand()
            : base(explicitOutputs: true)
        {
            IsCommand("gc", Resources.Gc_Containers_Command_ShortDescription);

            HasOption("trial", Resources.Gc_Command_Trial, v => _isTrial = true);
            HasOption("days=", Resources.Gc_Containers_Command_DaysArgument, v => _days = v);
            HasOption("all", Resources.Gc_Containers_Command_IgnoreForks, v => _allContainers = true);
        }
        
        public override Result RunWithOutput(
            string[] remainingArguments,
            ApplicationFactory factory,
            LineOutput lineOutput)
        {
            int containerDaysToKeep;
            // Non-integers and negative numbers are rejected, but zero is accepted and puts the
            // cutoff at the current moment, so any container last modified before now qualifies.
            if (!int.TryParse(_days, out containerDaysToKeep) || containerDaysToKeep < 0)
            {
                return Result.Failed(Resources.Gc_Containers_Command_InvalidDaysArgument);
            }

            var removeOlderThan = DateTime.UtcNow.Subtract(TimeSpan.FromDays(containerDaysToKeep));
            lineOutput.OutputLine(Resources.Gc_Containers_Command_RemoveDays, containerDaysToKeep);
            var containerStorage = new ContainerStorage();
            var validContainers = containerStorage.GetValidContainers().ToList();
            var validContainerIds = new HashSet<string>(validContainers.Select(i => i.Id));
            // Every sandbox directory whose id is not among the valid containers is chosen
            // regardless of age and carries no metadata; the query is lazy and runs when the lists
            // are joined below.
            var containersWithoutMetadata = Util.GetSandboxDirs(Paths.Current.SandboxRootDir)
                .Select(dir => new { dir, id = Paths.GetContainerIdFromSandboxPath(dir) })
                .Where(a => !validContainerIds.Contains(a.id))
                .Select(a => new IdAndMeta(a.id));

            // In the default branch, ordering newest first before grouping makes Skip(1) drop the
            // newest member of each group; e.g. forks modified 1, 10 and 20 days ago with days=7
            // leave the 10- and 20-day ones for removal.
            IEnumerable<IdAndMeta> containersToRemove;
            if (_allContainers)
            {
                // Clean all containers that were last saved before removeOlderThan
                containersToRemove = validContainers
                    .Where(c => c.LastModified() < removeOlderThan)
                    .OrderByDescending(c => c.LastModified())
                    .Select(c => new IdAndMeta(c.Id, c));
            }
            else
            {
                // Get old containers that can not be forked from.
                containersToRemove = validContainers
                    .OrderByDescending(c => c.LastModified())
                    .GroupBy(ContainerMetaComparer.SameNameInputImagesKey)
                    .SelectMany(forks => forks.Skip(1), (forks, oldFork) => new { forks, oldFork })
                    .Where(a => a.oldFork.LastModified() < removeOlderThan)
                    .Select(a => new IdAndMeta(a.oldFork.Id, a.oldFork));
            }

            // ToList evaluates both lazy queries once, so the emptiness check, the trial loop and
            // the deletion all see the same entries.
            var identifiers = containersWithoutMetadata.Concat(containersToRemove).ToList();
            if (!identifiers.Any())
            {
                lineOutput.OutputLine(Resources.Gc_Containers_Command_NothingRemoved);
                return new Result {Containers = new List<ContainerResult>() };
            }

            if (_isTrial)
            {
                foreach (var idAndMeta in identifiers)
                {
                    lineOutput.OutputLine(Resources.Gc_Containers_TrialRemoveContainer, idAndMeta);
                }
                return new Result { Containers = identifiers.Select(c => ContainerResult.FromMeta(c.Meta)).ToList() };
            }

            ContainerDeleter containerDeleter = new ContainerDeleter(factory.GetInstaller(), lineOutput);
            KeepReason removedReason;
            // Each entry is turned back into a sandbox path from its SandboxId, so orphan
            // directories and old containers go through the same deletion call.
            var deletedContainers = containerDeleter.DeleteBySandboxes(
                identifiers.Select(c => Paths.Current.GetContainerSandboxPath(c.SandboxId)),
                out removedReason);
            return new Result { Containers = deletedContainers.ToList() };
        }

        /// <summary>
        /// Pairs a sandbox id with optional metadata; Meta stays null for directories found without
        /// a valid container.
        /// </summary>
        private class IdAndMeta
        {
            public readonly ContainerMeta Meta;
            public readonly string SandboxId;

            public IdAndMeta(string sandboxId, ContainerMeta meta = null)
            {
                SandboxId = sandboxId;
                Meta = meta;
            }

            /// <summary>
            /// Falls back to the sandbox id when no metadata is attached.
            /// </summary>
            public string Id { get { return Meta == null ? SandboxId : Meta.Id; } }

            public override string ToString()
            {
                // Entries without metadata print as the bare sandbox id; others are formatted from
                // the container's name and id.
                if (Meta == null) { return SandboxId; }

                return new ContainerSpec(Meta.Name, Meta.Id)
                    .ToString(false);
            }
        }
    }
}
