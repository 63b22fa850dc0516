/*
 * Installs one of three kinds of target chosen by --type: a stored container, an image list, or an
 * app configuration downloaded from a URI. Option handlers edit the integration flag set and
 * record switches. OverrideAfterHandlingArgumentsBeforeRun then resolves the type and checks the
 * first positional argument, after which RunWithOutput branches on the type. The container branch
 * downloads the container's images, drops base images and registers the container with the
 * installer. The image and URI branches both end in InstallImageCommand.Install, the URI branch
 * after downloading a configuration that can narrow the integration flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Install;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.XenoStream;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Cmd.Properties;


namespace Braretro.Cmd.Commands
{
    public class InstallContainerCommand : OutputCommand
    {
        private string _installTarget;
        private string _typeString;
        /// <summary>
        /// Container is used when --type is not given.
        /// </summary>
        private InstallType _installType = InstallType.Container;
        private string _installName;

        private bool _skipIfInstalled;

        private bool _pull;

        /// <summary>
        /// Bit set of desktop integrations. The no-* options remove bits, and in the ConfigUri
        /// branch a downloaded configuration can mask it further.
        /// </summary>
        private Install.Installer.IntegrationFlags _integrationFlags = Install.Installer.IntegrationFlags.DefaultIntegrations;

        public enum InstallType
        {
            Container,
            ConfigUri,
            Image,
        }

        public InstallContainerCommand() : base(true)
        {
            IsCommand("install", Cmd.Properties.Resources.InstallContainer_Command_ShortDescription, 
                Cmd.Properties.Resources.InstallContainer_Command_LongDescription);

            HasOption("register-exts|register-extensions", "", v => _integrationFlags |= Install.Installer.IntegrationFlags.ShellExtensions, true);
            HasOption("no-shell-extensions", Cmd.Properties.Resources.Command_Install_NoRegisterShellExtensions,
                v => _integrationFlags &= ~Installer.IntegrationFlags.ShellExtensions);
            HasOption("no-file-associations", Cmd.Properties.Resources.Command_Install_NoRegisterFileAssociations,
                v => _integrationFlags &= ~Installer.IntegrationFlags.FileAssociations);
            HasOption("no-desktop-shortcuts", Cmd.Properties.Resources.Command_Install_NoCreateDesktopShortcuts, 
                v => _integrationFlags &= ~Installer.IntegrationFlags.DesktopShortcuts);
            HasOption("no-start-menu-shortcuts", Cmd.Properties.Resources.Command_Install_NoCreateStartMenuShortcuts, 
                v => _integrationFlags &= ~Installer.IntegrationFlags.StartMenuShortcuts);
            HasOption("no-send-to-shortcuts", Cmd.Properties.Resources.Command_Install_NoCreateSendToShortcuts,
                v => _integrationFlags &= ~Installer.IntegrationFlags.SendToShortcuts);
            // Unlike the other no-* options, this replaces the whole set with NoIntegration
            // instead of clearing one bit.
            HasOption("no-desktop-integration", Cmd.Properties.Resources.Command_Install_NoDesktopIntegration,
                v => _integrationFlags = Installer.IntegrationFlags.NoIntegration);

            HasOption("type=", Cmd.Properties.Resources.Install_CommandTypes,
                v => _typeString = v);
            HasOption("n|name=", Cmd.Properties.Resources.InstallNameHelp, v => _installName = v);
            HasOption("offline", Cmd.Properties.Resources.Installi_Command_Offline, v => _offline = true);
            HasOption("pull", Cmd.Properties.Resources.Installi_Command_Pull, v => _pull = true);
            HasOption("skip-installed", Resources.InstallSkipInstallation, v => _skipIfInstalled = true);

            AllowsAnyAdditionalArguments(Cmd.Properties.Resources.InstallContainer_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);

            if (!string.IsNullOrEmpty(_typeString))
            {
                // Hyphens and surrounding spaces are dropped and case is ignored, so "config-uri"
                // and "CONFIGURI" both select ConfigUri.
                var typeString = _typeString.Replace("-", "").Trim();
                InstallType parsedType;
                if (!Enum.TryParse(typeString, true, out parsedType))
                {
                    return new ConsoleHelpError(Cmd.Properties.Resources.Install_CommandTypes, _typeString);
                }
                _installType = parsedType;
            }

            // Only arguments before "--" are used. A target starting with "-" is reported as an
            // unknown flag, and an empty or blank target as a missing argument.
            _installTarget = RemainingArgumentsBeforeDashDash.FirstOr("");
            if (_installTarget.StartsWith("-"))
            {
                return new ConsoleHelpError(Cmd.Properties.Resources.Command_Error_UnknownFlag1, _installTarget);
            }
            else if (string.IsNullOrWhiteSpace(_installTarget))
            {
                return new ConsoleHelpError(Cmd.Properties.Resources.Command_NoParams, _installTarget);
            }

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            if (_installType == InstallType.Container)
            {
                var containerStorage = new ContainerStorage();
                // The target must match a stored container, and a failed lookup is returned
                // unchanged.
                var selectedContainer = containerStorage.GetMatchingContainer(_installTarget);
                if (selectedContainer.IsFailure)
                {
                    return selectedContainer.ToResult();
                }

                var container = selectedContainer.Value;
                var tags = container.Images(true);
                var imageDownloader = factory.GetImageDownloader(Verbosity.Verbose);

                // Images are fetched local-first using the container's isolation, plus the tag of
                // its XVM when the container names one.
                var downloadImagesResult = imageDownloader
                    .DownloadRunnableImageSet(
                        tags,
                        Enumerable.Empty<Cmd.Images.Image>(),
                        ImageFetchRule.LocalFirst,
                        container.Isolation, 
                        container.XvmName != null ? container.Xvm.Tag : null);
                if (downloadImagesResult.IsFailure)
                {
                    return downloadImagesResult.AsFailed().ToResult();
                }

                var runnableImageSet = downloadImagesResult.Value;

                var images = runnableImageSet.ImagesFlattened;

                //Filter out system images
                var nonSystemImages = images.Where(img => !Images.Base.BaseImage.IsBaseOrCleanName(img.Name));

                // Arguments after the install target become the command passed to the container
                // registration.
                var command = remainingArguments.Skip(1);

                var installResult = factory.GetInstaller().RegisterContainer(container, nonSystemImages, command, _integrationFlags);
                if (installResult.IsSuccess)
                {
                    // On success the result carries the container metadata. Otherwise the
                    // installer's failure is converted into the result.
                    return new Result(Result.SuccessErrorCode) { Container = ContainerResult.FromMeta(container) };
                }

                return installResult.ToResult();
            }
            else if (_installType == InstallType.Image)
            {
                // The target is parsed as an image list and passed on with the shared install
                // switches and the all-users state.
                var specOrError = ImageList.ParseImages(_installTarget, true);
                if (specOrError.IsFailure)
                {
                    return specOrError.ToResult();
                }

                return InstallImageCommand.Install(
                    remainingArguments,
                    factory, lineOutput,
                    AllUsers.Enabled, _offline,
                    _integrationFlags,
                    _installName,
                    _pull,
                    _skipIfInstalled,
                    specOrError.Value);
            }
            else if (_installType == InstallType.ConfigUri)
            {
                Uri tenantUri;
                try
                {
                    // The target must be an absolute URI. A format error is logged as a warning
                    // and reported as an invalid URI.
                    tenantUri = new Uri(_installTarget);
                }
                catch (UriFormatException e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Handle config failed: {0}", e.Message);
                    return Result.Failed(Resources.Config_InvalidURI);
                }

                // When the URI's host is not in the current service topology, the global Settings
                // topology is replaced with one derived from that URI, and the change holds for
                // the rest of the process.
                if (!Settings.Current.ServiceTopology.ContainsHost(tenantUri))
                {
                    var tenantAuthority = new Uri(tenantUri.GetLeftPart(UriPartial.Authority));
                    Settings.Current.ServiceTopology = ServiceTopology.GetTopologyFromDomainWithFallback(tenantUri);
                }

                var credential = factory.GetCredential();
                // Without a credential, an RPC "login" event is written to the output along with
                // the failure.
                if (credential == null)
                {
                    lineOutput.OutputLine(new RpcOutput { Event = "login" });
                    return Result.Failed(Resources.Error_LoginRequiredToComplete1, "braretro login");
                }

                var apply = AppConfigs.DownloadConfig<AppConfig>(
                    tenantUri,
                    credential,
                    lineOutput);
                if (apply.IsFailure)
                {
                    return apply.ToResult();
                }
                var profileConfig = apply.Value;

                // Only the configuration's main image is installed.
                var mainImage = profileConfig.MainImage;
                var imageNames = new List<Image> { mainImage };
                if (profileConfig.IntegrationFlags != null)
                {
                    // Services and GenerateDefaultShortcuts are added first, and then the set is
                    // masked by the configuration's flags, so a bit survives only if the
                    // configuration enables it. For example, defaults with --no-desktop-shortcuts
                    // and a configuration allowing desktop shortcuts and services end with
                    // services on and desktop shortcuts off.
                    _integrationFlags |= Install.Installer.IntegrationFlags.Services | Install.Installer.IntegrationFlags.GenerateDefaultShortcuts;
                    _integrationFlags &= (Install.Installer.IntegrationFlags)profileConfig.IntegrationFlags.Value;
                }

                // The downloaded configuration is passed on together with the one-image list.
                return InstallImageCommand.Install(
                    remainingArguments,
                    factory,
                    lineOutput,
                    AllUsers.Enabled,
                    _offline,
                    _integrationFlags,
                    _installName,
                    _pull,
                    _skipIfInstalled,
                    imageNames,
                    profileConfig);
            }

            // A type value that matches no branch fails with the usage text for the install types.
            return Result.Failed(Resources.Install_CommandTypes);
        }
    }
}
