/*
 * Resolves what to run from an image list, a config URI or a stored config hash, then finds or
 * creates a container and starts it. Argument handling picks the RunType and stores the raw target
 * in _runTarget. RunWithOutput turns that target into an AppConfig or an image list, applies it,
 * and hands off to the base command. RunAction reads the _images and _alwaysNew values left by
 * those steps. It matches an existing container, locally or, with sync and a credential, across
 * local and hub containers, before calling StartContainer.
 */
using ManyConsole;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Commands;
using Braretro.Common.Logging;
using Braretro.Cmd.Output;
using Braretro.Common;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Install;
using Braretro.Cmd.Rpc;
using Braretro.Common.Shared;

namespace Braretro.Cmd.Commands
{
    public class RunCommand : StartBase
    {
        /// <summary>
        /// Image is the default that _runType keeps when neither --type nor an absolute-URI app id
        /// selects another value.
        /// </summary>
        public enum RunType
        {
            Image,
            ConfigUri,
            ConfigHash
        }

        /// <summary>
        /// ExecuteContainer is set to true in the constructor; both flags are passed unchanged to
        /// StartContainer.
        /// </summary>
        protected bool ExecuteContainer { get; set; }
        protected bool InstallContainer { get; set; }

        /// <summary>
        /// When true, RunAction skips all matching and starts from a freshly built container meta.
        /// A config's verb can change it before the run.
        /// </summary>
        private bool _alwaysNew;
        private List<Image> _images;
        private string _runTarget;
        private string _typeString;
        private RunType _runType;

        public RunCommand()
            : this("run", Properties.Resources.Run_Command_ShortDescription, Properties.Resources.Run_Command_LongDescription, Properties.Resources.Run_Command_AdditionalArguments, false)
        {
        }

        /// <summary>
        /// Arguments forwarded to the started container: the positional ones after the first, plus
        /// everything after --.
        /// </summary>
        private IEnumerable<string> _parsedArgs = Enumerable.Empty<string>();
        /// <summary>
        /// Subclasses supply their own command name and alwaysNew value, while the public
        /// constructor uses run with alwaysNew false. The options write into _appConfig: -n sets
        /// the container name used for matching and --temp turns off session persistence.
        /// </summary>
        protected RunCommand(string command, string commandShortDescription, string commandLongDescription, string additionalArgumentsHelp, bool alwaysNew)
            : base(command, commandShortDescription, commandLongDescription, ImageFetchRule.AutoUpdate, additionalArgumentsHelp)
        {
            _alwaysNew = alwaysNew;

            ExecuteContainer = true;
            HasOption("n|name=", Properties.Resources.Build_Command_Name, v => _appConfig.ContainerName = v, false);
            HasOption("temp", Properties.Resources.Run_Command_Temp, v => _appConfig.PersistSession = false, false);
            HasOption("type=", Properties.Resources.Run_Command_Types, v => _typeString = v, true);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            var baseResult = base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            if (baseResult != null)
            {
                return baseResult;
            }

            // Skip(1) drops the run target itself; for example, run img a b -- c forwards a, b and
            // c.
            _parsedArgs = RemainingArgumentsBeforeDashDash.Skip(1).Concat(RemainingArgumentsAfterDashDash).ToList();

            if (!string.IsNullOrEmpty(_typeString))
            {
                // Hyphens are removed and case is ignored, so config-uri parses as ConfigUri and
                // config-hash as ConfigHash.
                var typeString = _typeString.Replace("-", "").Trim();
                _runType = (RunType)Enum.Parse(typeof(RunType), typeString, true);
            }
            else
            {
                // smart parsing
                Uri uri = null;
                // Without --type, an app id that parses as an absolute URI becomes a config URI
                // run. The id is moved into _runTarget and cleared from the config, so it is not
                // also used as an app id.
                if (Uri.TryCreate(_appConfig.AppId, UriKind.Absolute, out uri))
                {
                    _runType = RunType.ConfigUri;
                    _runTarget = _appConfig.AppId;
                    _appConfig.AppId = null;
                    return null;
                }
            }

            if (_runType == RunType.Image)
            {
                // Image runs take their target from GetImagesString; a failure turns into a help
                // error carrying its message.
                var imagesString = GetImagesString();
                if (imagesString.IsFailure)
                {
                    return new ConsoleHelpError(imagesString.ErrorMsg);
                }

                _runTarget = imagesString.Value;
            }
            else
            {
                // Explicit config runs use the first positional argument. A value starting with a
                // dash is reported as an unknown flag rather than used as a target.
                _runTarget = RemainingArgumentsBeforeDashDash.FirstOrDefault();
                if (string.IsNullOrEmpty(_runTarget))
                {
                    return new ConsoleHelpError(Properties.Resources.Command_Error_Parameters);
                }

                if (_runTarget.StartsWith("-"))
                {
                    return new ConsoleHelpError(string.Format(Properties.Resources.Command_Error_UnknownFlag1, _runTarget));
                }
            }

            return null;
        }

        protected override Result RunAction(ApplicationFactory factory, LineOutput lineOutput)
        {
            var traceSpan = Tracer.Current.StartTrace("RunCommand.RunWithOutput.Start", "Starting run command");
            Warmup.WarmUpAsync();

            // Emits an RPC event telling callers the start may be slow, because images must be
            // resolved through the hub.
            if (factory.GetImageResolver().IsHubRequiredToResolveImages(_images, _fetchRule))
            {
                lineOutput.Output(new RpcOutput { Event = "LongStartExpected" });
            }

            // The name used for matching is the parsed --name value, or else a name derived from
            // the first image. With neither, it stays null and the search meta keeps its own name.
            ContainerName matchForName = null;
            if (!string.IsNullOrEmpty(_appConfig.ContainerName))
            {
                var cNameRet = ContainerName.Parse(_appConfig.ContainerName);
                if (cNameRet.IsFailure)
                {
                    return cNameRet.ToResult();
                }

                matchForName = cNameRet.Value;
            }
            else
            {
                var image = _images.FirstOrDefault();
                if (image != null)
                {
                    matchForName = Containers.ContainerName.NiceContainerName(image);
                }
            }

            var searchContainerMeta = StartBase.CreateContainer(_images);
            if (matchForName != null)
            {
                searchContainerMeta.Name = (string)matchForName;
            }
            searchContainerMeta.AppId = _appConfig.AppId;

            ContainerMeta match = null;
            var containerStorage = new ContainerStorage();
            if (!_alwaysNew)
            {
                // With sync on and a credential, valid local containers and the user's hub
                // containers are pooled, so an existing session can be found on either side. The
                // namespace is parsed from the credential's user name.
                var credential = factory.GetCredential(false);
                if (_appConfig.Sync && credential != null)
                {
                    try
                    {
                        var api = factory.GetHubApi();
                        var ns = Namespace.Parse(credential.Username, "image name").Value;
                        var remoteContainers = api.GetContainers(ns, credential);
                        var localContainers = containerStorage.GetValidContainers();
                        var aggregated = localContainers.Concat(remoteContainers);

                        var existing = ContainerStorage.MatchExistingSession(aggregated, _appConfig.AppId, _images, (string)matchForName);
                        if (existing != null)
                        {
                            var localMatch = localContainers
                                .Where(c => c.Id == existing.Id)
                                .FirstOrDefault();
                            var remoteMatch = remoteContainers
                                .Where(c => c.Id == existing.Id)
                                .FirstOrDefault();
                            // A true result means the remote copy is used. It is pulled, then the
                            // local store is searched again so that match refers to the pulled
                            // container; otherwise the pooled match is used as found.
                            if (ResolveMatchingContainer(remoteMatch, localMatch, _appConfig, lineOutput))
                            {
                                var pullRet = StartBase.PullContainer(new Location("", ns, existing.Id), lineOutput, api, credential);
                                if (pullRet.IsFailure)
                                {
                                    return pullRet.ToResult();
                                }

                                match = containerStorage.GetSimilarContainer(existing);
                            }
                            else
                            {
                                match = existing;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any hub failure falls back to a run without sync, so only local
                        // containers are searched.
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, @"Error resolving remote container, run without sync: {0}", e.Message);
                        match = containerStorage.GetSimilarContainer(searchContainerMeta);
                    }
                }
                else
                {
                    match = containerStorage.GetSimilarContainer(searchContainerMeta);
                }
            }

            // No match means the new container meta built from the requested images, name and app
            // id is started.
            if (match == null)
            {
                match = searchContainerMeta;
            }

            string sandboxPath = Paths.Current.GetContainerSandboxPath(match.Id);

            var containerImages = _images;
            // When the chosen sandbox already has a running client, the images recorded on the
            // matched container replace the requested list.
            if (CmdClient.IsRunning(sandboxPath))
            {
                containerImages = match.Images(true).ToList();
            }

            traceSpan.End();

            return StartContainer(match, containerStorage, factory, lineOutput, _parsedArgs, containerImages, ExecuteContainer, InstallContainer);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            AppConfig appConfig = null;
            if (_runType == RunType.ConfigUri)
            {
                Uri uri;
                try
                {
                    // The URI is parsed again because a --type config-uri target was never
                    // validated. An invalid value fails with a config message instead of throwing.
                    uri = new Uri(_runTarget);
                }
                catch (UriFormatException e)
                {
                    Common.Logging.LogManager.Current.Trace(LogManager.TraceLevel.Error, @"Handle config failed: {0}", e.Message);
                    return Result.Failed(Properties.Resources.Config_InvalidURI);
                }

                // A config URI on a different host switches the service topology to one derived
                // from that URI's scheme, host and port. This happens before the credential is
                // fetched and the config downloaded.
                if (!string.Equals(uri.Host, Settings.Current.ServiceTopology.Domain.Host))
                {
                    var authority = uri.GetLeftPart(UriPartial.Authority);
                    Settings.Current.ServiceTopology = ServiceTopology.GetTopologyFromDomainWithFallback(new Uri(authority));
                }

                var credential = factory.GetCredential(false);

                var ret = AppConfigs.DownloadConfig<AppConfig>(uri, credential, lineOutput);
                if (ret.IsFailure)
                {
                    // A failed download with no credential is reported as a login requirement, and
                    // a login RPC event is emitted for callers.
                    if (credential == null)
                    {
                        lineOutput.OutputLine(new RpcOutput { Event = "login" });
                        return Result.Failed(Properties.Resources.Error_LoginRequiredToComplete1, @"braretro login");
                    }

                    return ret.ToResult();
                }
                else
                {
                    appConfig = ret.Value;
                }
            }
            else if (_runType == RunType.ConfigHash)
            {
                var ret = AppConfigs.GetConfig<AppConfig>(_runTarget);
                if (ret.IsFailure)
                {
                    return ret.ToResult();
                }

                appConfig = ret.Value;
            }
            else if (_runType == RunType.Image)
            {
                var imagesRet = ImageList.ParseImages(_runTarget, true);
                if (imagesRet.IsFailure)
                {
                    return imagesRet.ToResult();
                }

                _images = imagesRet.Value;
            }

            if (appConfig != null)
            {
                // A config tied to a repo replaces any images with its main image alone.
                if (!string.IsNullOrEmpty(appConfig.RepoId))
                {
                    var image = appConfig.MainImage;
                    _images = new List<Image> { image };
                }

                if (!string.IsNullOrEmpty(appConfig.Verb))
                {
                    // Only new and start change behavior: new forces a fresh container, while
                    // start reuses matching like run. Any other verb leaves _alwaysNew as it was.
                    switch (appConfig.Verb.ToLower())
                    {
                        case "new":
                            _alwaysNew = true;
                            break;
                        case "start":
                            _alwaysNew = false;
                            Common.Logging.LogManager.Current.Trace(Common.Logging.LogManager.TraceLevel.Info, "Config verb is start, treating it the same as run.");
                            break;
                    }
                }
                ApplyConfig(appConfig);
            }

            // Hands off to the base command. _images and the applied config must already be set at
            // this point.
            return base.RunWithOutput(remainingArguments, factory, lineOutput);
        }
    }
}
