/*
 * Integrates containers and named images into the host shell and removes that integration again.
 * Each register method first makes an icon through IconStorage. It then registers Add/Remove
 * Programs entries, shortcuts, extensions and, for images, services, each of which returns an
 * UndoAction. These are committed only once every step inside the nested using blocks has been
 * built, and any exception is logged and turned into a failed Return. Unregister methods remove
 * the same pieces in sequence and report the outcome on the LineOutput. IntegrationFlags selects
 * which integrations a container registration performs.
 */
namespace Braretro.Cmd.Install
{
    using Braretro.Common.Logging;
    using Braretro.Cmd.AddRemoveProgram;
    using Braretro.Cmd.Containers;
    using Braretro.Cmd.Hub;
    using Braretro.Cmd.Images;
    using Braretro.Cmd.Images.Resolver;
    using Braretro.Cmd.Output;
    using Braretro.Cmd.Properties;
    using Braretro.Cmd.Subscriptions;
    using Braretro.Common.Shared;
    using Braretro.Common.Utility;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class Installer
    {
        /// <summary>
        /// Without an install name, falls back to the container name with invalid file-name
        /// characters stripped; e.g. "My:App?" gives "MyApp".
        /// </summary>
        public static string ContainerInstallName(ContainerMeta container)
        {
            if (string.IsNullOrEmpty(container.InstallName))
            {
                return _GetShortcutName(container);
            }

            return container.InstallName;
        }

        private readonly IconStorage _iconStorage;
        private readonly ContainerStorage _containerStorage;
        private readonly LineOutput _lineOutput;

        public Installer(HubApi hubApi, ImageResolver resolver, LineOutput output, Credential creds)
        {
            // The icon storage is built from the hub, resolver and credentials given here, and
            // every register and unregister path shares it.
            _iconStorage = new IconStorage(resolver, hubApi, creds);
            _containerStorage = new ContainerStorage();
            _lineOutput = output;
        }

        public virtual Return RegisterContainer(ContainerMeta container,
                                                IEnumerable<DownloadedImages> containerImages,
                                                IEnumerable<string> flags,
                                                IntegrationFlags integrationFlags)
        {
            // The install name is fixed first because the icon, the Add/Remove Programs entry and
            // the icon delete all use it.
            container.InstallName = ContainerInstallName(container);

            try
            {
                // CreateIcon returns the default icon reference when no icon can be made, so later
                // steps always receive a path.
                string iconPath = _iconStorage.CreateIcon(_lineOutput, container);
                // The icon delete is wrapped as an UndoAction alongside the other steps. Each
                // using block is disposed in reverse order as control leaves, whether by return or
                // by exception.
                using (var deleteIcon = new UndoAction(() =>
                {
                    _iconStorage.DeleteIcon(container.InstallName, false);
                }))
                using (new ContainerMetaGuard(_containerStorage, container))
                using (UndoAction containerSuccess = AddRemoveProgramService.RegisterContainer(container, iconPath))
                using (UndoAction shortcutSuccess = Shortcuts.RegisterShortcuts(container, containerImages, iconPath, flags,
                           integrationFlags.HasFlag(IntegrationFlags.DesktopShortcuts),
                           integrationFlags.HasFlag(IntegrationFlags.StartMenuShortcuts),
                           integrationFlags.HasFlag(IntegrationFlags.SendToShortcuts)))
                using (UndoAction extsSuccess = Extensions.Register(container, containerImages,
                           _iconStorage, _lineOutput,
                           integrationFlags.HasFlag(IntegrationFlags.ShellExtensions),
                           integrationFlags.HasFlag(IntegrationFlags.FileAssociations)))
                {
                    // Commits happen only after every registration above was built without
                    // throwing, so a failure in any step leaves all of them uncommitted.
                    deleteIcon.Commit();
                    containerSuccess.Commit();
                    shortcutSuccess.Commit();
                    extsSuccess.Commit();
                    // IsInstalled is set inside the ContainerMetaGuard scope, before the guard is
                    // disposed.
                    container.IsInstalled = true;

                    _lineOutput.OutputLine(new RpcOutput(Resources.ContainerRegistration_InstallSuccess, container.InstallName) { Event = "install", Name = container.InstallName });
                    return Return.Success();
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to install container {0}: {1}", container.Id, e);
                // The failure message uses the full printed id, not the install name.
                return Return.Failed(Resources.ContainerRegistration_InstallFailure1, container.PrintId(false));
            }
        }

        public Return RegisterImage(string installName,
                                    ResolvedImage mainImage,
                                    RunTarget runTarget,
                                    DeviceKeyId deviceKeyId,
                                    bool allUsers,
                                    IEnumerable<string> flags,
                                    bool isUpdate,
                                    bool offlineMode,
                                    ShellRegistrationEntry[] entries,
                                    NativeExtension[] nativeExtensions,
                                    IEnumerable<Service> services,
                                    IEnumerable<Shortcut> shortcuts)
        {
            Image image = mainImage.Source.Root;

            try
            {
                // An AppConfig exists only when the run target is an AppConfigRunTarget; otherwise
                // CreateIcon receives null.
                AppConfig config = null;
                AppConfigRunTarget appConfigTarget = runTarget as AppConfigRunTarget;
                if (appConfigTarget != null) { config = appConfigTarget.Config; }

                string iconPath = _iconStorage.CreateIcon(_lineOutput, mainImage, installName, allUsers, offlineMode, config);

                // Unlike the container path, the icon delete passes allUsers, which matches the
                // shared icon location CreateIcon chose for this scope. Extensions also get the
                // default command-line file path that Shortcuts derives from the install name and
                // scope.
                using (var deleteIcon = new UndoAction(() =>
                {
                    _iconStorage.DeleteIcon(installName, allUsers);
                }))
                using (UndoAction namedImageSuccess = AddRemoveProgramService.RegisterImage(image, iconPath, allUsers, installName, offlineMode))
                using (UndoAction shortcutSuccess = Shortcuts.RegisterShortcuts(shortcuts, runTarget, installName, allUsers, deviceKeyId, flags, offlineMode, iconPath))
                using (UndoAction extsSuccess = Extensions.Register(offlineMode, installName, installName, iconPath, entries, nativeExtensions, Shortcuts.DefaultCmdLineFilePath(installName, allUsers), allUsers))
                using (UndoAction serviceSuccess = Service.RegisterServices(services, installName, runTarget, deviceKeyId, flags, allUsers))
                {
                    // All five steps are committed together once the last one is built, in an
                    // order different from the order of construction.
                    shortcutSuccess.Commit();
                    namedImageSuccess.Commit();
                    deleteIcon.Commit();
                    extsSuccess.Commit();
                    serviceSuccess.Commit();

                    // isUpdate only chooses the wording of the success message.
                    string result = isUpdate ?
                        string.Format(Resources.ContainerRegistration_UpdateSuccess, installName) :
                        string.Format(Resources.ContainerRegistration_InstallSuccess, installName);

                    _lineOutput.OutputLine(new RpcOutput(result) { Event = "install", Name = installName });
                    return Return.Success();
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to install image {0}: {1}", mainImage.Source, e);
                return Return.Failed(Resources.ContainerRegistration_InstallFailure1, installName);
            }
        }

        public virtual Return RegisterImage(IEnumerable<ResolvedImage> images, DeviceKeyId deviceKeyId,
                                    bool allUsersRepo, bool allUsers,
                                    AppConfig appConfig, string installName, bool offlineMode,
                                    ShellRegistrationEntry[] entries,
                                    NativeExtension[] nativeExtensions,
                                    Service[] services)
        {
            // This overload passes no flags and registers only the first resolved image. An empty
            // sequence makes First throw here, outside the try of the other overload.
            string[] flags = { };
            var image = images.First();
            bool userSetShortcuts = true; // for day 1 release, assume shortcuts always exist.
            var shortcuts = Shortcuts.GetShortcutsFromManifest(installName, allUsers);

            // With no manifest shortcuts, a single default shortcut is placed in the Programs
            // directory for the scope; e.g. install name "Foo" gives "<Programs>\Foo.lnk".
            if (shortcuts == null || shortcuts.Count() == 0)
            {
                shortcuts = new Shortcut[] { new Shortcut(System.IO.Path.Combine(Shortcuts.GetProgramsDir(allUsers), installName + ".lnk")) };
                userSetShortcuts = false;
            }
            AppConfigRunTarget runTarget = new AppConfigRunTarget(appConfig);
            // userSetShortcuts fills the isUpdate parameter, so the message says update when the
            // manifest listed shortcuts and install when the default one was substituted.
            return RegisterImage(installName, image, runTarget, deviceKeyId, allUsers, flags, userSetShortcuts, offlineMode, entries, nativeExtensions, services, shortcuts);
        }

        //
        // 'shortId' is true if command line contained a short id
        //
        public virtual Return Unregister(ContainerMeta container, bool shortId = false)
        {
            // A container that isn't installed fails at once, before the guard or any removal
            // runs.
            if (!container.IsInstalled) { return Return.Failed("The specified container is not installed."); }

            try
            {
                using (new ContainerMetaGuard(_containerStorage, container))
                {
                    // When no install name is set, the message name falls back to the printed id,
                    // short or full as the caller asked.
                    string name = string.IsNullOrEmpty(container.InstallName) ? container.PrintId(shortId) : container.InstallName;

                    // Removal runs icon, shortcuts, Add/Remove Programs, then extensions. An
                    // exception part way through leaves the later steps undone and IsInstalled
                    // still true.
                    _iconStorage.DeleteIcon(container.InstallName, false);
                    Shortcuts.UnregisterShortcuts(container);
                    AddRemoveProgramService.UnregisterContainer(container);
                    Extensions.Unregister(container);
                    container.IsInstalled = false;
                    _lineOutput.OutputLine(new RpcOutput(Resources.ContainerRegistration_UninstallSuccess1, name) { Event = "uninstall", Name = container.PrintId(false) });
                    return Return.Success();
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while unregistering container {0}: {1}", container.Id, e);
                return Return.Failed(Resources.ContainerRegistration_UninstallFailure1, container.PrintId(shortId));
            }
        }

        /// <summary>
        /// Installation state is read from the Add/Remove Programs registration, not from the
        /// IsInstalled field.
        /// </summary>
        public static bool IsInstalled(ContainerMeta container)
        {
            return AddRemoveProgramService.IsRegisteredContainer(container);
        }

        public virtual bool UnregisterNamedImage(bool allUsers, string installName, IEnumerable<string> serviceNames)
        {
            try
            {
                Shortcuts.UnregisterShortcuts(installName, allUsers);
                AddRemoveProgramService.UnregisterImage(installName, allUsers);
                Extensions.Unregister(installName, allUsers);
                // A service that fails to unregister is only reported. The loop continues, and the
                // method can still return true.
                foreach (string service in serviceNames)
                {
                    if (!Service.UnregisterService(installName, service))
                    {
                        _lineOutput.OutputLine("Failed to uninstall service '{0}'", service);
                    }
                }
                // The shared icon is deleted after all other pieces.
                _iconStorage.DeleteIcon(installName, allUsers);

                _lineOutput.OutputLine(new RpcOutput(Resources.ContainerRegistration_UninstallSuccess1, installName) { Event = "uninstall", Name = installName });
                return true;
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while unregistering named image {0}: {1}", installName, e);
                // On failure the error goes both to the log and to the output as an error event,
                // and false is returned.
                _lineOutput.OutputLine(new RpcOutput(Resources.ContainerRegistration_UninstallFailure1, installName) { Event = "error", Name = installName });
            }

            return false;
        }

        static string _GetShortcutName(ContainerMeta container)
        {
            string containerName = container.Name;
            // Not actually path... but
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            {
                // Each invalid character is removed outright rather than replaced, so "a/b"
                // becomes "ab".
                containerName = containerName.Replace(c.ToString(), "");
            }

            return containerName;
        }

        /// <summary>
        /// Bit flags: each named integration owns one bit, and the combined members are unions of
        /// them.
        /// </summary>
        [Flags]
        public enum IntegrationFlags
        {
            NoIntegration = 0,

            /// <summary>
            /// ~0 sets every bit, so this also covers any bit added later.
            /// </summary>
            AllIntegrations = ~0,
            /// <summary>
            /// Every bit except Services (0x4) and GenerateDefaultShortcuts (0x40). That leaves
            /// file associations, shell extensions and the desktop, start menu and send-to
            /// shortcuts on.
            /// </summary>
            DefaultIntegrations = ~(Services | GenerateDefaultShortcuts),

            //
            // OR'd Integration Flags
            //
            FileAssociations = 0x1 << 0,
            ShellExtensions = 0x1 << 1,
            Services = 0x1 << 2,

            DesktopShortcuts = 0x1 << 3,
            StartMenuShortcuts = 0x1 << 4,
            SendToShortcuts = 0x1 << 5,
            GenerateDefaultShortcuts = 0x1 << 6,

            /// <summary>
            /// 0x8 | 0x10 | 0x20 | 0x40 = 0x78.
            /// </summary>
            AllShorcuts = DesktopShortcuts | StartMenuShortcuts | SendToShortcuts | GenerateDefaultShortcuts,
        }
    }
}
