/*
 * Implements the installi command, which registers images as an installed application on the
 * machine, with optional desktop integration. The constructor's option callbacks build the
 * integration flag set, and the image list comes from the first positional argument. The static
 * Install method does the work, so other callers can reuse it with their own settings and an
 * optional AppConfig. Install gets credentials, resolves the images and loads their
 * configurations, then picks an install name. It gathers extensions, file associations, services
 * and shortcuts as the flags allow, calls the installer, and records a new item in installation
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Config;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Install;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Subscriptions;
using Braretro.Common;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using ImageName = Braretro.Cmd.Images.Name;
using Credential = Braretro.Common.Shared.Credential;
using Repository = Braretro.Cmd.Repository.LocalRepository;

namespace Braretro.Cmd.Commands
{
    public class InstallImageCommand : OutputCommand
    {
        private string _imagesString;
        private string _installName;
        private bool _skipIfInstalled;
        private bool _pull;
        /// <summary>
        /// Starts from DefaultIntegrations. Each option callback below adds or removes bits as the
        /// options are parsed, so each option acts on the result of the ones before it.
        /// </summary>
        private Install.Installer.IntegrationFlags _integrationFlags = Braretro.Cmd.Install.Installer.IntegrationFlags.DefaultIntegrations;

        public InstallImageCommand() : base(true)
        {
            this.IsCommand("installi", Properties.Resources.InstallImage_Command_ShortDescription, Properties.Resources.InstallImage_Command_LongDescription);
            this.HasOption("n|name=", Properties.Resources.InstallNameHelp, v => _installName = v);
            this.HasOption("register-exts|register-extensions", Properties.Resources.InstallRegisterExtensionsHelp, v => _integrationFlags |= Braretro.Cmd.Install.Installer.IntegrationFlags.ShellExtensions, true);
            this.HasOption("no-shell-extensions", Properties.Resources.Command_Install_NoRegisterShellExtensions, v => _integrationFlags &= ~Braretro.Cmd.Install.Installer.IntegrationFlags.ShellExtensions);
            this.HasOption("no-file-associations", Properties.Resources.Command_Install_NoRegisterFileAssociations, v => _integrationFlags &= ~Braretro.Cmd.Install.Installer.IntegrationFlags.FileAssociations);
            this.HasOption("register-services", Properties.Resources.Command_Install_RegisterServices, v => _integrationFlags |= Braretro.Cmd.Install.Installer.IntegrationFlags.Services);
            this.HasOption("no-services", Properties.Resources.Command_Install_NoRegisterServices, v => _integrationFlags &= Braretro.Cmd.Install.Installer.IntegrationFlags.DefaultIntegrations | Braretro.Cmd.Install.Installer.IntegrationFlags.GenerateDefaultShortcuts, true);
            this.HasOption("no-desktop-shortcuts", Properties.Resources.Command_Install_NoCreateDesktopShortcuts, v => _integrationFlags &= ~Braretro.Cmd.Install.Installer.IntegrationFlags.DesktopShortcuts);
            this.HasOption("no-start-menu-shortcuts", Properties.Resources.Command_Install_NoCreateStartMenuShortcuts, v => _integrationFlags &= ~Braretro.Cmd.Install.Installer.IntegrationFlags.StartMenuShortcuts);
            this.HasOption("no-send-to-shortcuts", Properties.Resources.Command_Install_NoCreateSendToShortcuts, v => _integrationFlags &= ~Braretro.Cmd.Install.Installer.IntegrationFlags.SendToShortcuts);
            // Replaces the whole flag set with NoIntegration instead of clearing one bit. Options
            // parsed after it can still add bits back.
            this.HasOption("no-desktop-integration", Properties.Resources.Command_Install_NoDesktopIntegration, v => _integrationFlags = Braretro.Cmd.Install.Installer.IntegrationFlags.NoIntegration);
            this.HasOption("skip-installed", Properties.Resources.InstallSkipInstallation, v => _skipIfInstalled = true);
            // Sets the same _offline flag as --offline but has empty help text.
            this.HasOption("offline-install", "", v => _offline = true, true);
            this.HasOption("offline", Properties.Resources.Installi_Command_Offline, v => _offline = true);
            this.HasOption("pull", Properties.Resources.Installi_Command_Pull, v => _pull = true);
            this.AllowsAnyAdditionalArguments(Properties.Resources.InstallImage_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);
            // Only the first argument before a "--" separator names the images. An empty list
            // gives "", which the whitespace check below turns into a help error.
            _imagesString = RemainingArgumentsBeforeDashDash.FirstOr("");
            // A leading dash means an unrecognised option was left as the positional argument, so
            // it is reported as an unknown flag before the empty check runs.
            if (_imagesString.StartsWith("-"))
            {
                return new ConsoleHelpError(Properties.Resources.Command_Error_UnknownFlag1, _imagesString);
            }

            if (string.IsNullOrWhiteSpace(_imagesString))
            {
                return new ConsoleHelpError(Properties.Resources.Command_NoParams, _imagesString);
            }

            return null;
        }

        public override Result RunWithOutput(string [] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // Parsing happens here rather than during argument handling, so a malformed image
            // string comes back as a Result failure, not a help error.
            var images = ImageList.ParseImages(_imagesString, true);
            if (images.IsFailure) return images.ToResult();
            return Install(remainingArguments, factory, lineOutput, AllUsers.Enabled, _offline, _integrationFlags, _installName, _pull, _skipIfInstalled, images.Value);
        }

        /// <summary>
        /// images is the unresolved list that gets recorded in storage, while the resolved images
        /// drive configuration, naming and registration. Every element of remainingArguments after
        /// the first is forwarded to the registered launcher, behind any offline flags added below.
        /// </summary>
        public static Result Install(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput, bool allUsers, bool offlineInstall, Install.Installer.IntegrationFlags integrationFlags, string installName, bool pull, bool skipIfInstalled, List<Image> images, AppConfig appConfig = null)
        {
            if (offlineInstall)
            {
                // Announces that --no-pull is being added only when the caller has not passed it
                // already. Each argument is trimmed and lower-cased first, so " --NO-PULL" also
                // counts.
                if (!remainingArguments.Any(a => a.Trim().ToLowerInvariant() == "--no-pull"))
                {
                    lineOutput.OutputLine(Properties.Resources.Install_Command_AddingNoPull);
                }
            }

            // Offline installs get no hub API and, below, no credential. Later steps therefore
            // receive null for both, and keyId stays null.
            var api = offlineInstall ? null : factory.GetHubApi();
            Braretro.Common.Shared.Credential credential = factory.GetCredential();
            if (offlineInstall)
            {
                credential = null;
            }
            else
            {
                if (credential == null)
                {
                    return Result.Failed(LoginUtils.LoginRequiredMessage());
                }

                if (credential != null)
                {
                    // Online installs need a login. The credential is replaced by the one returned
                    // from the device-key step, and that one is used for the key id later.
                    var credentialResult = DeviceKeys.CreateKeyAndLoginIf(credential, (string)Namespace.Unspecified, allUsers);
                    if (credentialResult.IsFailure) return credentialResult.ToResult();
                    credential = credentialResult.Value;
                }
            }

            // Resolve the image
            var imageFetchRule = offlineInstall ? ImageFetchRule.LocalOnly : ImageFetchRule.LocalFirst;
            // LocalOnly keeps an offline install to local images, while online installs look
            // locally first. A failure here stops before any configuration or naming work.
            var resolvedImagesResult = factory.GetImageResolver().ResolveImages(images, imageFetchRule);
            if (resolvedImagesResult.IsFailure) return resolvedImagesResult.ToResult();
            var resolvedImages = resolvedImagesResult.Value;

            // Stays empty when NoIntegration is set, so every later step that reads configs finds
            // no entries.
            IEnumerable<Configuration> configs = Enumerable.Empty<Configuration>();
            if (integrationFlags != Braretro.Cmd.Install.Installer.IntegrationFlags.NoIntegration)
            {
                // Offline installs always take the download path, because there is no hub API to
                // fetch configurations from.
                if (pull || offlineInstall)
                {
                    // When pulling, we also get the config while we are downloading the image.
                    var download = factory.GetImageDownloader(Verbosity.Verbose)
                                                .DownloadRunnableImageSet(resolvedImages,
                                                                            Enumerable.Empty<Image>(),
                                                                            imageFetchRule,
                                                                            IsolationLevel.Full,
                                                                            xvm: null);
                    if (download.IsFailure) return download.AsFailed().ToResult();
                    // The Select is lazy, so each consumer below that enumerates configs calls
                    // ConfigurationLoader again for every image in the flattened set, dependencies
                    // included.
                    configs = download.Value.ImagesFlattened
                        .Select(i => ConfigurationLoader.GetNoThrow(i.Path));
                    
                }
                else
                {
                    // Here we need to get the config without pulling images.
                    configs = ConfigurationLoader.DownloadConfigurationsRecursively(factory.GetHubApi(), factory.GetCredential(), resolvedImages);
                }
            }

            // Name the image
            var resolvedImage = resolvedImages.First();
            // The first resolved image supplies the name and is the one registered. Name
            // precedence is an explicit name, then the AppConfig title, then InstallName's lookup
            // chain. For example, a title "My: App" becomes "My App" on Windows, where ':' is an
            // invalid file-name character.
            if (string.IsNullOrEmpty(installName))
            {
                if (appConfig != null && !string.IsNullOrEmpty(appConfig.AppTitle))
                {
                    installName = SanitizeFileName(appConfig.AppTitle);
                }
                else
                {
                    installName = InstallName(factory, resolvedImage.Source, offlineInstall);
                }
            }

            // Both per-user and all-users storage are checked, so a name taken in either scope
            // blocks this install, or ends it with success when skipIfInstalled is set.
            var running = _NameCurrentlyInUse(installName);
            if (running && skipIfInstalled) return Result.Success();
            if (running) return Result.Failed(String.Format(Properties.Resources.InstallImage_Command_NameInUseFormat1, installName));

            // The temporary directory lasts until registration finishes and is handed to the hub
            // extension lookup. The using block disposes it on every return path inside.
            using (var tempDir = new TempDir())
            {
                var installer = factory.GetInstaller();
                DeviceKeyId keyId = null;
                // The key id is built only for online installs, from the credential's server host
                // and username.
                if (credential != null) keyId = new DeviceKeyId(credential.Server.Domain.Host, Namespace.Unspecified, credential.Username);
                var imageHeaderStorage = new ImageHeaderStorage(api, credential);

                NativeExtension[] nativeExtensions = new NativeExtension[0];
                // Online installs ask the hub for the primary image's native extensions. Offline
                // installs collect them from every loaded configuration instead.
                if (integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.ShellExtensions))
                {
                    if (!offlineInstall)
                    {
                        nativeExtensions = SubscriptionCmd.GetNativeExtensionsFromHub(factory, resolvedImage, tempDir);
                    }
                    else
                    {
                        var nativeExtensionsList = new List<NativeExtension>();
                        foreach (var config in configs)
                        {
                            nativeExtensionsList.AddRange(Extensions.GetNativeExtensions(config));
                        }
                        nativeExtensions = nativeExtensionsList.ToArray();
                    }
                }

                var extensionRegistrationEntriesToInstall = new ShellRegistrationEntry[0];
                // Only entries marked Enabled in the configurations are registered.
                if (integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.FileAssociations))
                {
                    extensionRegistrationEntriesToInstall = _GetRegistrationEntriesToInstall(configs);
                }

                var services = Enumerable.Empty<Install.Service>();
                if (integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.Services))
                {
                    services = Braretro.Cmd.Install.Service.ExtractServices(imageHeaderStorage, lineOutput, resolvedImages);
                }

                var shortcuts = new List<Braretro.Cmd.Install.Shortcut>();
                // A default shortcut comes either from the GenerateDefaultShortcuts bit or, as
                // below, when start-menu shortcuts were requested but the configurations defined
                // none.
                var generateDefaultShortcut = integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.GenerateDefaultShortcuts);
                // Extraction runs when any bit of the AllShorcuts mask is set. Desktop, start-menu
                // and send-to are then each passed as a separate boolean.
                if ((integrationFlags & Braretro.Cmd.Install.Installer.IntegrationFlags.AllShorcuts) != Braretro.Cmd.Install.Installer.IntegrationFlags.NoIntegration)
                {
                    shortcuts = Braretro.Cmd.Install.Shortcuts.ExtractShortcuts(configs, allUsers, integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.DesktopShortcuts), integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.StartMenuShortcuts), integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.SendToShortcuts));
                    if (!shortcuts.Any() && integrationFlags.HasFlag(Braretro.Cmd.Install.Installer.IntegrationFlags.StartMenuShortcuts))
                    {
                        // None were extracted and start menu shortcuts were requested - keep that behavior and generate one.
                        generateDefaultShortcut = true;
                    }
                }

                if (generateDefaultShortcut)
                {
                    // The default shortcut is the install name plus ".lnk" in the programs
                    // directory for the chosen scope, e.g. "Editor 2.1.lnk". A case-insensitive
                    // path comparison with the extracted shortcuts prevents adding it twice.
                    string shortcutPath = System.IO.Path.Combine(Braretro.Cmd.Install.Shortcuts.GetProgramsDir(allUsers), installName + ".lnk");
                    bool alreadyHasShortcut = false;
                    foreach (var shortcut in shortcuts)
                    {
                        if (string.Equals(shortcut.FilePath, shortcutPath, StringComparison.OrdinalIgnoreCase))
                        {
                            alreadyHasShortcut = true;
                            break;
                        }
                    }

                    if (!alreadyHasShortcut)
                    {
                        shortcuts.Add(new Braretro.Cmd.Install.Shortcut(shortcutPath));
                    }
                }

                Return result = null;
                using (var s = new InstallationStorage(Paths.Current.InstallationStorageDir(allUsers)))
                {
                    // The store is read with a case-insensitive comparer, so "Foo" and "foo" are
                    // the same install. added is true when the name is absent or maps to null, and
                    // the installer receives its negation.
                    var installed = s.ReadDictionary(System.StringComparer.OrdinalIgnoreCase);
                    var added = (installed.ContainsKey(installName) ? installed[installName] : null) == null;

                    if (services.Any())
                    {
                        // Service runtime requirements are checked before registration, so a
                        // failure here returns before the installer or storage is touched.
                        var servicePrerequisiteResult = Braretro.Cmd.Install.Service.CheckRuntimeRequirements(lineOutput, services, allUsers: allUsers, newInstall: added);
                        if (servicePrerequisiteResult.IsFailure) return servicePrerequisiteResult.ToResult();
                    }

                    // These arguments are placed ahead of the forwarded ones. Offline installs add
                    // --no-pull and --offline, and if the TURBOIMAGEACCESS variable is set it is
                    // carried on as "--<name>=<value>".
                    var preventPullChildProcess = new List<string>();
                    if (offlineInstall)
                    {
                        preventPullChildProcess.Add("--no-pull");
                        preventPullChildProcess.Add("--offline");
                    }
                    var imageAccessVar = EnvVars.GetEnvVar(new[] { EnvVars.TURBOIMAGEACCESS });
                    if (imageAccessVar != null)
                    {
                        preventPullChildProcess.Add("--" + EnvVars.TURBOIMAGEACCESS + "=" + imageAccessVar);
                    }

                    RunTarget runTarget;
                    // With an AppConfig the launcher runs that configuration. Otherwise it runs
                    // the root of every resolved image source.
                    if (appConfig != null)
                    {
                        runTarget = new AppConfigRunTarget(appConfig);
                    }
                    else
                    {
                        runTarget = new ImageRunTarget(resolvedImages.Select(i => i.Source.Root));
                    }

                    // Skip(1) drops the first remaining argument, which for installi is the image
                    // list, and keeps the rest as extra launch arguments.
                    result = installer.RegisterImage(installName, resolvedImage, runTarget, keyId, allUsers, preventPullChildProcess.Concat(remainingArguments.Skip(1)), !added, offlineInstall, extensionRegistrationEntriesToInstall, nativeExtensions, services, shortcuts);
                    // Storage is written only for a successful new install. Re-registering an
                    // existing name leaves its recorded images and services as they were.
                    if (result.IsSuccess && added)
                    {
                        var installedServices = services.Select(service => new InstalledService(service.ServiceName)).ToArray();
                        var item = new InstalledItem(installName, images, installedServices);
                        installed.Add(item.InstallName, item);
                        s.Write(installed);
                    }
                }
                return result.ToResult();
            }
        }

        /// <summary>
        /// Reads each store with ReadDictionary(null) rather than the case-insensitive comparer
        /// used in Install, and returns at the first match.
        /// </summary>
        private static bool _NameCurrentlyInUse(string installName)
        {
            // check both local and all user locations
            foreach (var allUsers in new[] { true, false })
            {
                using (var s = new InstallationStorage(Paths.Current.InstallationStorageDir(allUsers)))
                {
                    var installed = s.ReadDictionary(null);
                    if (installed.ContainsKey(installName)) return true;
                }
            }

            return false;
        }

        private static ShellRegistrationEntry[] _GetRegistrationEntriesToInstall(IEnumerable<Configuration> config)
        {
            var entries = new List<ShellRegistrationEntry>();
            foreach (var c in config)
            {
                entries.AddRange(Extensions.GetRegistrationEntries(c).Where(e => e.Enabled));
            }
            return entries.ToArray();
        }

        /// <summary>
        /// Name precedence is the local repository title, then the hub display name unless offline,
        /// then a name derived from the image. A non-empty tag is appended, so title "Editor" with
        /// tag "2.1" gives "Editor 2.1" before sanitising.
        /// </summary>
        public static string InstallName(ApplicationFactory factory, Image image, bool offlineMode)
        {
            // If the local repository defines a title, use that
            string name = LocalRepoTitle(factory.GetLocalRepositories(), image);
            if (name == null && !offlineMode)
            {
                // Failing that, get the name from the hub repository
                name = RemoteRepoName(factory, image);
            }

            if (name == null)
            {
                // Otherwise, just infer the name from the image
                name = _InferNameFromImage(image);
            }

            if (!image.Root.Tag.IsEmpty)
            {
                name = name + " " + image.Root.Tag?.ToString();
            }

            name = SanitizeFileName(name);
            return name;
        }

        /// <summary>
        /// Removes, rather than replaces, each character the platform rejects in file names. A name
        /// made only of such characters becomes an empty string.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            string subFileName = name;
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            {
                subFileName = subFileName.Replace(c.ToString(), "");
            }
            return subFileName;
        }

        private static string RemoteRepoName(ApplicationFactory factory, Image image)
        {
            // Any exception from resolving or from the hub call is logged and turned into null, so
            // naming falls back to the image-derived name.
            try
            {
                var results = factory.GetImageResolver().ResolveImages(new[] { image }, ImageFetchRule.LocalFirst);
                if (!results.IsFailure)
                {
                    // The last resolved image's source is the repository looked up on the hub.
                    var resolvedImage = results.Value.Last().Source;
                    var repo = factory.GetHubApi().GetRepo((string)resolvedImage.Namespace, (string)resolvedImage.Name, factory.GetCredential());
                    if (repo != null && !string.IsNullOrEmpty(repo.DisplayName))
                    {
                        return repo.DisplayName;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to get name from remote repository for image {0}. {1}", image, ex);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the repository, its metadata or its title is missing, so the caller
        /// moves on to the next naming source.
        /// </summary>
        private static string LocalRepoTitle(Repository.LocalRepositories repo, Image image)
        {
            var r = repo.GetRepo((string)image.Namespace, (string)image.Name);
            if (r != null && r.Meta != null && !string.IsNullOrEmpty(r.Meta.Title))
            {
                return r.Meta.Title;
            }
            return null;
        }

        private static string _InferNameFromImage(Image image)
        {
            return (string)(ImageName)Containers.ContainerName.NiceContainerName(image);
        }
    }
}
