/*
 * Resumes a container from a state stored online: the first extra argument names the state, which
 * is looked up on the hub, synced down into the local sandbox, and then started. The pre-run hook
 * stores the state hash and the remaining arguments in fields that RunAction reads later, so the
 * hook must succeed before the run. RunAction refuses to continue when no credential is present,
 * when the hub returns no state, or when the local sandbox is already running. Only after those
 * checks does it warm up the sync tool, pull the state, match the local container and pass it to
 * the base class's StartContainer.
 */
namespace Braretro.Cmd.Commands
{
    using System.Collections.Generic;
    using System.Linq;
    using Ksync;
    using Output;
    using Rpc;

    public class ContinueCommand : StartBase
    {
        /// <summary>
        /// Identifier of the online state to continue from. It is set from the first extra argument
        /// and used by OnlineStateInfo for the hub lookup.
        /// </summary>
        private string _stateHash;

        /// <summary>
        /// Extra arguments after the state hash, forwarded unchanged to StartContainer; for the
        /// arguments 'abc x y' this holds 'x y'.
        /// </summary>
        private IEnumerable<string> _remainingArguments;

        public ContinueCommand()
            : base(
                "continue",
                Properties.Resources.Continue_Command_ShortDescription,
                null,
                ImageFetchRule.LocalFirst,
                "")
        {
            AllowsAnyAdditionalArguments(Properties.Resources.Continue_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // The base class handles its own arguments first, and any non-null message it returns
            // ends processing before the state hash is read.
            var result = base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            if (result != null)
            {
                return result;
            }

            _stateHash = remainingArguments.FirstOrDefault();
            // A missing or empty first argument yields a help error, so RunAction never runs
            // without a state hash.
            if (string.IsNullOrEmpty(_stateHash))
            {
                return new ManyConsole.ConsoleHelpError(Properties.Resources.Continue_Command_AdditionalArguments);
            }

            _remainingArguments = remainingArguments.Skip(1);

            return null;
        }

        protected override Result RunAction(ApplicationFactory factory, LineOutput lineOutput)
        {
            var creds = factory.GetCredential();
            if (creds == null)
            {
                return Result.Failed(LoginUtils.LoginRequiredMessage());
            }

            var remote = OnlineStateInfo(factory.GetHubApi(), creds, lineOutput);
            if (remote == null)
            {
                return Result.Failed(Properties.Resources.Continue_Command_NotFoundOnline);
            }

            // The sandbox path comes from the remote container id, so the running check and the
            // later down-sync in PullContainerState target the same local folder.
            string localSandboxPath = Paths.Current.GetContainerSandboxPath(remote.ContainerId);

            if (CmdClient.IsRunning(localSandboxPath))
            {
                string _sandboxPath = Common.Utility.LongFile.GetFileName(localSandboxPath);
                return Result.Failed(Properties.Resources.Continue_Command_ContainerRunningFormat1, _sandboxPath);
            }

            // The sync tool is warmed up only once the checks have passed, so a refused continue
            // exits with no warm-up running.
            SyncOperations.WarmUp();

            // On success this holds the remote container id, which is then matched in local
            // container storage to get the metadata StartContainer needs.
            var localContainerId = PullContainerState(factory, remote, lineOutput);

            if (localContainerId.IsFailure)
            {
                return localContainerId.ToResult();
            }

            var containerStorage = new Containers.ContainerStorage();

            var containerMeta = containerStorage.GetMatchingContainer(localContainerId.Value);

            if (containerMeta.IsFailure)
            {
                return containerMeta.ToResult();
            }

            var meta = containerMeta.Value;

            // The container starts with only the arguments left after the state hash.
            return StartContainer(
                meta,
                containerStorage,
                factory,
                lineOutput,
                _remainingArguments,
                meta.Images(true));
        }

        /// <summary>
        /// Downloads the remote state into the local sandbox behind a marquee. It returns the
        /// remote container id on success, or the sync failure converted to Return&lt;string&gt;.
        /// </summary>
        private Return<string> PullContainerState(
            ApplicationFactory factory,
            Containers.ContainerState remote,
            LineOutput lineOutput)
        {
            lineOutput.Output(new RpcOutput { Event = "LongStartExpected" });

            var existsMessageFormat = Properties.Resources.Utils_PullingContainerStateLocalFormat2;
            var messageFormat = Properties.Resources.Utils_PullingContainerStateRemoteFormat2;

            var localSBPath = Paths.Current.GetContainerSandboxPath(remote.ContainerId);
            // When the sandbox folder already exists locally, the local-format message replaces
            // the remote one; both formats take the container name and the formatted version hash.
            if (Common.Utility.LongFile.DirectoryExists(localSBPath))
            {
                messageFormat = existsMessageFormat;
            }

            var menu = new Containers.ContainerStorage();
            var containerName = menu.GetContainerNameFromId(remote.ContainerId);

            var message = string.Format(messageFormat, containerName, Images.Hash.FormatHash(remote.VersionHash, true));
            using (var marquee = lineOutput.OutputMarquee(
                                            new RpcOutput(message)
                                            {
                                                Event = "continuing",
                                                Name = containerName,
                                                Hash = Images.Hash.FormatHash(remote.VersionHash, false)
                                            }))
            {
                var syncProgressWrapper = SyncProgressWrapper.Transfer(marquee);
                // The sandbox's local folder and any mount-derived locations are excluded from the
                // down-sync.
                var ignoreList = IgnoredSyncLocations(localSBPath);
                var args = SyncOperations.SnapshotSync(factory.GetCredential(), ignoreList);

                var hubApi = factory.GetHubApi();
                var syncResult = SyncOperations.DownSyncSandbox(localSBPath, remote.ToUrl(hubApi.Uri), args, syncProgressWrapper.Progress);
                if (syncResult.IsFailure)
                {
                    return (Return<string>)syncResult;
                }

                return remote.ContainerId;
            }
        }

        /// <summary>
        /// Builds the sync ignore list: the wildcard for everything under the sandbox's local
        /// folder (for example sandboxPath\local\*) is always included, plus the mount config's
        /// ignore entries when the meta file derived from the sandbox path exists.
        /// </summary>
        private IEnumerable<string> IgnoredSyncLocations(string sandboxPath)
        {
            var metaPath = Paths.GetMetaPathFromSandbox(sandboxPath);

            var ignoredLocations = new List<string> { System.IO.Path.Combine(sandboxPath, "local") + System.IO.Path.DirectorySeparatorChar + "*" };

            if (Common.Utility.LongFile.FileExists(metaPath))
            {
               var meta = Containers.ContainerStorage.LoadFromFile(metaPath);
               ignoredLocations.AddRange(meta.MountConfig.ToSyncIgnore(sandboxPath));
            }

            return ignoredLocations;
        }

        /// <summary>
        /// Asks the hub for the current version of the state named by _stateHash while a marquee is
        /// shown. RunAction treats a null result as the state not being found online.
        /// </summary>
        private Containers.ContainerState OnlineStateInfo(Hub.HubApi hubApi, Common.Shared.Credential creds, LineOutput output)
        {
            using (output.OutputMarquee())
            {
                return hubApi.RemoteContainerCurrentVersion(_stateHash, creds);
            }
        }
    }
}
