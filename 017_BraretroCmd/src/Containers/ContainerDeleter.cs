using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Rpc;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Containers
{
    /// <summary>Why a container was left in place instead of being deleted.</summary>
    public enum KeepReason
    {
        None,
        Running,
        Installed,
        DeleteFailed,
    }

    /// <summary>
    /// Deletes containers' sandboxes. A running or installed container is kept unless force is
    /// given; with force a running one is stopped and an installed one unregistered first.
    /// </summary>
    public class ContainerDeleter
    {
        private readonly Installer _installer;
        private readonly LineOutput _lineOutput;
        private readonly bool _force;
        private readonly ContainerStorage _storage;

        public ContainerDeleter(Installer installer, LineOutput lineOutput, bool force = false, ContainerStorage storage = null)
        {
            _installer = installer;
            _lineOutput = lineOutput;
            _force = force;
            _storage = storage ?? new ContainerStorage();
        }

        public List<ContainerResult> DeleteAll()
        {
            KeepReason reason;
            return DeleteBySandboxes(_storage.ListSandboxes().ToList(), out reason).ToList();
        }

        /// <summary>Each spec names one container, or with all every container it matches; unmatched ids go to failedIds.</summary>
        public List<ContainerResult> DeleteByContainerIds(IEnumerable<ContainerSpec> ids, bool all, out HashSet<string> failedIds)
        {
            failedIds = new HashSet<string>();
            var sandboxes = new List<string>();
            foreach (ContainerSpec id in ids)
            {
                var matches = _storage.GetMatchingContainers(id.ToString()).ToList();
                if (matches.Count == 0 || (matches.Count > 1 && !all))
                {
                    var one = _storage.GetMatchingContainer(id.ToString());
                    if (one.IsFailure)
                    {
                        _lineOutput.OutputLine(one.ErrorMsg);
                        failedIds.Add(id.ToString());
                        continue;
                    }
                    matches = new List<ContainerMeta> { one.Value };
                }
                sandboxes.AddRange(matches.Select(m => _storage.ContainerLocation(m)));
            }
            KeepReason reason;
            var deleted = DeleteBySandboxes(sandboxes.Distinct(), out reason).ToList();
            foreach (string sandbox in sandboxes.Distinct().Where(s => LongFile.DirectoryExists(s)))
                failedIds.Add(Paths.GetContainerIdFromSandboxPath(sandbox));
            return deleted;
        }

        /// <summary>Results for the sandboxes deleted; reason tells why the last one kept was kept.</summary>
        public IEnumerable<ContainerResult> DeleteBySandboxes(IEnumerable<string> sandboxes, out KeepReason reason)
        {
            reason = KeepReason.None;
            var deleted = new List<ContainerResult>();
            foreach (string sandbox in sandboxes)
            {
                ContainerMeta meta = ContainerStorage.TryLoadFromFile(Paths.GetMetaPathFromSandbox(sandbox));
                KeepReason keep = _PrepareForDelete(sandbox, meta);
                if (keep == KeepReason.None && !DeleteContainerDirectories(sandbox))
                    keep = KeepReason.DeleteFailed;
                if (keep != KeepReason.None)
                {
                    reason = keep;
                    continue;
                }
                _lineOutput.OutputLine(Resources.Build_Command_RemovedContainer, meta != null ? meta.PrintId(false) : LongFile.GetFileName(sandbox));
                deleted.Add(ContainerResult.FromMeta(meta));
            }
            return deleted;
        }

        public bool DeleteContainerDirectories(string sandbox)
        {
            bool ok = LongFile.DeleteDirectory(sandbox, recursive: true, ignoreNotExists: true, throwOnFailure: false);
            if (!ok)
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Could not delete sandbox {0}", sandbox);
            return ok;
        }

        private KeepReason _PrepareForDelete(string sandbox, ContainerMeta meta)
        {
            if (CmdClient.IsRunning(sandbox))
            {
                if (!_force)
                {
                    _lineOutput.OutputLine("Container {0} is running; stop it first or use --force", LongFile.GetFileName(sandbox));
                    return KeepReason.Running;
                }
                var client = new CmdClient(Paths.GetContainerIdFromSandboxPath(sandbox));
                if (!client.SendStopCommand() || !StopCommand.WaitUntilSandboxStops(_lineOutput, sandbox))
                    return KeepReason.Running;
            }
            if (meta != null && meta.IsInstalled)
            {
                if (!_force)
                {
                    _lineOutput.OutputLine("Container {0} is installed; uninstall it first or use --force", meta.PrintId(false));
                    return KeepReason.Installed;
                }
                if (_installer.Unregister(meta).IsFailure)
                    return KeepReason.Installed;
            }
            return KeepReason.None;
        }
    }
}
