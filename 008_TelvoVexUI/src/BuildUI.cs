/*
 * Builds a project configuration into an image or executable from the UI, with an optional MSI
 * afterwards, and also saves configurations, runs built output, picks output paths and derives hub
 * image names. BuildVirtualMachine checks its preconditions first (exported config, license login,
 * hub login, output path, EULAs). It then sizes one shared Progress and runs _Build on a
 * background delegate while a modal FormProgress waits on that delegate's IAsyncResult. _Build can
 * merge hub dependencies through MergeBraretroDependencies before calling BuildHelper.Build, whose
 * post-build callback publishes and embeds BraretroApplication outputs. Failure travels back
 * through a captured fAnyErrors flag, then through each plugin's OnBuildComplete, and only a clean
 * result lets the MSI stage run in a second progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using Braretro.Client.Controls;
using Braretro.Cmd;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Isolation;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Msi;
using TelvoVex.Common.Plugins;
using TelvoVex.UI.Controls;
using static TelvoVex.UI.Interop.FileDialogs;
using PelvaZa.Build;

namespace TelvoVex.UI {
    /// <summary>
    /// All members are static, so the class holds no state between calls apart from the shared
    /// regex.
    /// </summary>
    public class BuildUI {
  /// <summary>
  /// \d is already part of \w, so this matches runs of letters, digits and underscores. Between
  /// runs it also yields zero-length matches, which BraretroImageName filters out.
  /// </summary>
  private static readonly Regex OnlyAlphaNumericWords = new Regex("((\\w|\\d)*)", RegexOptions.None);

        /// <summary>
        /// Calculates the number of steps to build image / msi.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static int CalcPhaseCount(Configuration config)
        {
            // Phase count for the image build itself, as reported by Virtualizer for this
            // configuration.
            int phaseCount = Virtualizer.CalcPhaseCount(config);

            // Adds 5 when an MSI will be built automatically, which matches the SetPhaseCount(5)
            // used for the MSI stage in BuildVirtualMachine.
            if (config.Msi.CanBuild && config.Msi.AutoBuild) {
                phaseCount =  phaseCount + 5;
            }

            return phaseCount;
        }

        /// <summary>
        /// Performs the entire process of validation, call to the virtualization API, and displaying of the progress dialog.
        /// </summary>
        /// <returns>True if application invocation was successfully generated, otherwise false </returns>
        public static bool BuildVirtualMachine(
          IConfigApp app,
          Window owner,
          bool fAutoClose,
          bool mergeBraretroDependenciesIf,
          string sErrorPrefix,
          Action prebuild=null,
          string prebuildPhaseCaption=null,
          Action postbuild = null,
          string postbuildPhaseCaption = null,
          Action<IWin32Window, string, Exception> errorHandler = null,
          bool buildLayersIndividually = false)
        {
            bool fAnyErrors = false;
            // Converts the WPF owner to a WinForms handle for the dialogs and the MSI error
            // handler; errors raised during the build use the progress window instead.
            IWin32Window ownerWindow = WindowUtil.GetWin32Window(owner);

            // With no handler supplied, errors are shown through StandardErrorDialog.
            if (errorHandler == null)
                errorHandler = StandardErrorDialog;

            // A configuration loaded from a binary must first be exported, for example through
            // _DoAsyncSaveConfig, which exports and reloads it.
            if (app.Config.LoadedFromBinary)
                throw new InvalidOperationException("Configuration must be exported before it can be built");

            // Each early return below leaves before any progress window opens, so the caller sees
            // false with nothing built.
            if (CommonSettings.RequiresLicense && !BuildLicense.LoginAccount(owner, app))
                return false;
            // Normalizes the project type before any later check reads it, including
            // IsExecutableProjectType and the BraretroApplication tests.
            app.Config.ProjectType = FeatureFlags.TranslateProjectType(app.Config.ProjectType);

            // A merge is requested only when the caller allows it and the dependencies include
            // external ones; it then needs a hub login, and a cancelled login aborts the build.
            bool mergeBraretroDependencies = mergeBraretroDependenciesIf && app.Config.Dependencies.HasExternal;
            if (mergeBraretroDependencies && LoginControl.TryGetHubLoginRetry(owner) == null)
                return false;

            // Prompts for an output file only when no output path can be computed; cancelling that
            // dialog cancels the build.
            if (String.IsNullOrEmpty(app.Config.CalculatedOutputFilePath) && !GetOutputDirectory(app.Config))
                return false;

            // The package list is reused later inside the rollback callback for the .NET 3.5 x86
            // check.
            var packages = app.Config.Packages.GetAllPackageDescriptions();
            if (!EulaManager.DisplayIf(packages, ownerWindow))
                return false;

            // Executable project types report BuildType.Exe to plugins; all other types report
            // XLayer.
            BuildType buildType = app.Config.IsExecutableProjectType ? BuildType.Exe : BuildType.XLayer;

            // If no plugin claims the project type, then disable showing the build progress window after the build is successfully completed
            bool delay = false;
            if (Plugins.All.Count > 0) {
                for (int index = 0; index < Plugins.All.Count; index++) {
                    // Stops at the first plugin that participates, so delay ends up true if at
                    // least one plugin participates.
                    delay = Plugins.All[index].ParticipatesInBuild(app.Config, buildType);
                    if (delay) break;
                }
            }

            var buildStatus = new Progress();
            // Total phases for the progress bar: Virtualizer phases, plus one each for prebuild
            // and postbuild. For example, if Virtualizer reports 6 and both hooks are given, the
            // total is 8. A merge adds 2 more, matching the two marquee phases in
            // MergeBraretroDependencies, giving 10.
            int maxPhaseCount = Virtualizer.CalcPhaseCount(app.Config) +
                                (postbuild == null ? 0 : 1) + (prebuild == null ? 0 : 1);
    // A BraretroApplication build also counts the phases Virtualizer reports for a default
    // Configuration, plus 2.
    if (app.Config.ProjectType == ProjectTypeEnum.BraretroApplication) {
                maxPhaseCount += Virtualizer.CalcPhaseCount(new Configuration()) + 2;
            }
            // These 2 extra phases match the two marquee phases that MergeBraretroDependencies
            // starts.
            if (mergeBraretroDependencies) {
                maxPhaseCount += 2;
            }

            buildStatus.SetPhaseCount(maxPhaseCount);

    // A BraretroApplication build needs ksync.exe to be found; otherwise the download dialog is
    // shown and the build stops before anything runs.
    if (app.Config.ProjectType == ProjectTypeEnum.BraretroApplication && String.IsNullOrEmpty(BraretroClient.FindLatestBin("ksync.exe"))) {
                Dialogs.ShowDownloadBraretroDialog(ownerWindow);
                return false;
            }

            fAnyErrors = false;

            bool fRunMsi = app.Config.Msi.CanBuild && app.Config.Msi.AutoBuild;
            // The progress form closes by itself when the caller asked for auto-close, when the
            // MSI stage follows, or when a plugin participates in the build.
            using (var pg = new FormProgress(buildStatus, fAutoClose || fRunMsi || delay)) {
                if (Persistence.GetBool("PlaySound", true))
                    pg.CompletionSound = "Desk Bell.wav";

                // Error dialogs raised on the worker are parented to the progress window, which is
                // the window on screen while the build runs.
                IWin32Window progressParent = WindowUtil.GetWin32Window(pg);

                // Start the build process in its own thread so we can modal block
                // This is because the prebuild step may open dialogs, and that can break the modal blocking
                Action prep = () => {
                    try {
                        DateTime startTime = DateTime.Now;

                        buildStatus.StartMarqueePhase("Initializing build");

                        // RollbackChanges supplies the configuration, config stream and working
                        // directory, and the whole build runs inside this callback, so the tweaks
                        // below are made on the configuration handed to it.
                        Configuration.RollbackOperation rollback = (config, configStream, workingDir) =>
                            {
                                // The flag is switched off only when an x86 MSNet package whose
                                // version starts with 3.5 is present.
                                if (config.VirtualMachine.HonorWow6464AccessFlag) {
                                    // [XA-43125] IADs::Get fails if HonorWow6464AccessFlag is used with x86 .net 3.5 
                                    if (packages.Any(p => p.Name == "MSNet" && p.Version.StartsWith("3.5") && p.Platform == PackagePlatform.x86)) {
                                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "HonorWow6464AccessFlag is incompatible with .net 3.5 x86 runtimes, disabling HonorWow6464AccessFlag");
                                        config.VirtualMachine.HonorWow6464AccessFlag = false;
                                    }
                                }
                                if (FeatureFlags.ForceShowBrandingOnOutputs()) {
                                    config.VirtualMachine.SuppressBranding = false;
                                }
                                // _Build returns true on success; the result is inverted into the
                                // captured fAnyErrors, which the UI thread reads after EndInvoke.
                                fAnyErrors = !_Build(buildStatus, config, configStream, workingDir, mergeBraretroDependencies, prebuild, prebuildPhaseCaption, postbuild, postbuildPhaseCaption);
                            };
                        Configuration.RollbackChanges(app.Config, rollback);

                        TimeSpan timeTaken = DateTime.Now - startTime;
                        // With auto-close, a build faster than one second sleeps for the rest of
                        // that second; without auto-close the minimum is zero and no sleep
                        // happens.
                        TimeSpan minimumShowTime = fAutoClose ? TimeSpan.FromSeconds(1) : TimeSpan.FromMinutes(0);
                        if (timeTaken < minimumShowTime) {
                            Thread.Sleep((int)(minimumShowTime - timeTaken).TotalMilliseconds); // instant builds cause UI hiccups...
                        }
                    } catch (Exception exception) {
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed building image: {0}", exception);
                        errorHandler(progressParent, sErrorPrefix, exception);
                        // Marks the shared Progress as failed so the progress form can reflect the
                        // failure.
                        buildStatus.Exception = true;
                        fAnyErrors = true;
                    }
                };
    
                // The build runs asynchronously while ShowDialog blocks this thread modally; the
                // form is handed the IAsyncResult to track completion.
                IAsyncResult asyncResult = prep.BeginInvoke(null, null);
                pg.AsyncResult = asyncResult;
                pg.ShowDialog(ownerWindow);

                // Waits for the worker and collects its completion; it runs after the dialog has
                // closed.
                prep.EndInvoke(asyncResult);
            }
    if (Plugins.All.Count > 0) {
                // Every plugin except the last is notified with true; because of the
                // short-circuit, once fAnyErrors is true the remaining plugins are not called.
                for (int index = 0; index < Plugins.All.Count - 1; index++) {
                    fAnyErrors = fAnyErrors || !Plugins.All[index].OnBuildComplete(app.Config, buildType, true);
                }
                // Never show the broswer for the last plugin if another plugin wants to keep the build open
                fAnyErrors = fAnyErrors || !Plugins.All[Plugins.All.Count - 1].OnBuildComplete(app.Config, buildType, fAutoClose || fRunMsi);
            }

            // The MSI is packaged only when auto-build is on and neither the image build nor any
            // plugin reported failure.
            if (fRunMsi && !fAnyErrors) {
                try {
                    // Build the msi
                    var status = new Progress();
                    // Participation is checked again, this time for BuildType.Msi, to decide
                    // whether the MSI progress form closes by itself.
                    delay = false;
                    if (Plugins.All.Count > 0) {
                        for (int index = 0; index < Plugins.All.Count; index++) {
                            delay = Plugins.All[index].ParticipatesInBuild(app.Config, BuildType.Msi);
                            if (delay) break;
                        }
                    }

                    status.SetPhaseCount(5); // Build-Msi
                    // Packaging runs on its own delegate with a fresh Progress, so the MSI phases
                    // are counted separately from the image build.
                    var msiBuild = new _MsiBuildDelegate(() => {
                        MsiBuilder.Package(app.Config, status);
                        status.End();
                    });

                    using (var pgMsi = new FormProgress(status, fAutoClose || delay)) {
                        if (Persistence.GetBool("PlaySound", true))
                            pgMsi.CompletionSound = "Desk Bell.wav";

                        var asyncResult = msiBuild.BeginInvoke(null, null);
                        pgMsi.AsyncResult = asyncResult;
                        pgMsi.ShowDialog(ownerWindow);

                        // Unlike prep, this delegate has no catch of its own; an exception from
                        // MsiBuilder.Package is rethrown here and handled by the catch below.
                        msiBuild.EndInvoke(asyncResult);
                    }
                    if (Plugins.All.Count > 0) {
                        for (int index = 0; index < Plugins.All.Count - 1; index++) {
                            fAnyErrors = fAnyErrors || !Plugins.All[index].OnBuildComplete(app.Config, BuildType.Msi, true);
                        }
                        // The last plugin receives fAutoClose alone, while earlier plugins receive
                        // true.
                        fAnyErrors = fAnyErrors || !Plugins.All[Plugins.All.Count - 1].OnBuildComplete(app.Config, BuildType.Msi, fAutoClose);
                    }
                }
                catch (Exception exception) {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed building msi: {0}", exception);
                    // MSI errors are parented to the original owner window and use the MSI message
                    // prefix, not the caller's prefix.
                    errorHandler(ownerWindow, Messages.MsiErrorPrefix, exception);
                    fAnyErrors = true;
                }
            }

            // The title is refreshed whether the build succeeded or failed.
            app.RefreshTitle();
            return !fAnyErrors;
        }
        /// <summary>
        /// A parameterless void delegate, so the MSI step can be started with BeginInvoke like
        /// prep.
        /// </summary>
        delegate void _MsiBuildDelegate();

        /// <summary>
        /// Builds the image (virtual machine, package layer).
        /// </summary>
        /// <param name="buildStatus"></param>
        /// <param name="config"></param>
        /// <param name="configStream"></param>
        /// <param name="workingDir"></param>
        /// <param name="mergeBraretroDependencies"></param>
        /// <returns></returns>
        static bool _Build(Progress buildStatus, Configuration config, Stream configStream, string workingDir, bool mergeBraretroDependencies, Action prebuild = null, string prebuildPhaseCaption = null, Action postbuild = null, string postbuildPhaseCaption = null) {
            // Captured before a BraretroApplication build redirects OutputLocation to the working
            // directory; the post-build step passes it to EmbedIntoBraretroSetup.
            var originalOutputPath = config.CalculatedOutputFilePath;
            if (config.ProjectType == ProjectTypeEnum.BraretroApplication) {
                config.OutputLocation = workingDir;
            }

            if (mergeBraretroDependencies) {
                // The root directory is pointed at the working directory before the merge adds the
                // downloaded configurations.
                config.SetConfigurationRootDirPath(workingDir);
                if (!MergeBraretroDependencies(buildStatus, config)) {
                    return false;
                }
            }

            bool fAnyErrors = false;

            // The post-build callback sets fAnyErrors. When the BraretroExe step fails, the build
            // log upload is skipped.
            BuildHelper.Build(buildStatus, config, configStream, workingDir, LicenseManager.DrmFree, CommonSettings.PhoneHome, Plugins.All.ToList<IPlugin>(), prebuild, prebuildPhaseCaption, () => {
                // When the BraretroExe step returns false, the callback stops before the log
                // upload; exceptions from that step propagate out of _Build instead.
                if (!_PostbuildProcessBraretroExeIf(buildStatus, config, originalOutputPath)) {
                    fAnyErrors = true;
                    return;
                }

                TelvoVex.Common.Utility.Util.PostbuildUploadBuildLogIf(config, configStream);
            }, postbuild, postbuildPhaseCaption);

            // Ends the progress on the success path; a failed merge returns early above without
            // calling End.
            buildStatus.End();

            return !fAnyErrors;
        }

        /// <summary>
        /// Download required images to expand dependencies of the application.
        /// </summary>
        /// <param name="buildStatus"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static bool MergeBraretroDependencies(Progress buildStatus, Configuration config) {
            // The first of the two marquee phases counted by BuildVirtualMachine when a merge is
            // requested.
            buildStatus.StartMarqueePhase(Resources.DownloadingBaseImages);

            // No owner window is passed here; a missing login marks the progress as failed and the
            // merge returns false.
            StudioCredential login = LoginControl.TryGetLogin(null);
            if (login == null) {
                buildStatus.Exception = true;
                return false;
            }

            // Resolves the dependency images, preferring local copies, with IsolationLevel.Merge.
            Return<RunnableImageSet> imageSetRet = ContainerUtil.Downloader(login)
                .DownloadRunnableImageSet(DependencyReader.DependenciesOf(config), Enumerable.Empty<Image>(), ImageFetchRule.LocalFirst, IsolationLevel.Merge, null, false, true, true);

            if (imageSetRet.IsFailure) {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to resolve dependencies");
                buildStatus.Exception = true;
                // Always throws here because the result failed, so the code below runs only after
                // a successful download.
                ThrowCmdReturn(imageSetRet);
            }

            IEnumerable<DownloadedImages> images = imageSetRet.Value.ImagesFlattened;

            buildStatus.StartMarqueePhase("Merging hub dependencies");
            // Each downloaded image's package configuration is read from disk and named by the
            // image's full identifier.
            var configs = images.Select(d => new PelvaZa.Config.Config.NamedConfiguration(d.Source.PrintIdentifierFull, ConfigStreamerBinary.GetPackageConfig(d.Path, false))).ToList();

            foreach (var ent in configs) {
                // Clears every Default flag on the merged startup files, and gives untagged ones a
                // unique tag based on the file name; for example C:\bin\tool.exe passes "tool" to
                // CreateUniqueTag.
                foreach (StartupFile f in ent.Configuration.StartupFiles) {
                    if (f.Default)
                        f.Default = false;
                    if (String.IsNullOrEmpty(f.Tag))
                        f.Tag = ent.Configuration.StartupFiles.CreateUniqueTag(Path.GetFileNameWithoutExtension(f.FullPath));
                }
            }

            // Merges all dependency configurations into the application's own configuration in one
            // call.
            Merger.FastMergeConfigs(buildStatus, config, configs, true, true);
            // The list is copied before Clear, then each dependency is re-added as an info-only
            // entry with the same identifier and hash.
            var deps = config.Dependencies.ToList();
            config.Dependencies.Clear();
            foreach (var dep in deps) {
                config.Dependencies.Add(Dependency.ForInfoOnly(dep.Identifier, dep.HashHex));
            }

            return true;
        }

        static bool _PostbuildProcessBraretroExeIf(Progress buildStatus, Configuration config , string originalOutputPath) {
      // Only BraretroApplication projects are published and embedded; every other type returns
      // true untouched.
      if (config.ProjectType == ProjectTypeEnum.BraretroApplication) {
                StudioCredential login = LoginControl.TryGetLogin(null);
                if (login == null) {
                    buildStatus.Exception = true;
                    return false;
                }

                // The phase caption shows the lower-cased authority of the portal root, or of the
                // server domain when no portal root is set.
                buildStatus.StartMarqueePhase(String.Format(Resources.UploadImageToHubFormat1, (login.Server.PortalRoot ?? login.Server.Domain).Authority.ToLowerInvariant()));

                // hash now that the file is complete
                var hashHex = Braretro.Cmd.Util.GetHash(config.CalculatedOutputFilePath);
                // The image name and tag come from custom metadata when present and fall back to
                // title, output file name and version.
                var imageMeta = ImageMetaWithFallback(login.Username, config);
                Publish.Publish.PushImageToHub(config, imageMeta, login, hashHex, config.CalculatedOutputFilePath);
                // The registry reference is built from the same namespace, name, tag and hash that
                // were just pushed.
                var registryImage = Image.Create((Namespace)imageMeta.repoNamespace, (Name)imageMeta.repoName, new Release(imageMeta.tag), new Hash(hashHex), null);

                // A failed embed becomes an exception, which BuildVirtualMachine's worker catch
                // reports through the error handler.
                ThrowCmdReturn(
                    Exporter.EmbedIntoBraretroSetup(login.Server.Domain, registryImage, ContainerUtil.Downloader(login),
                        config.CalculatedOutputFilePath, config, originalOutputPath, buildStatus));
      }
      return true;
        }

        /// <summary>
        /// Default error handler for BuildVirtualMachine, showing the prefixed error with a hand
        /// icon.
        /// </summary>
        public static void StandardErrorDialog(IWin32Window windowOwner, string errorPrefix, Exception error) {
            ErrorDialog.ShowPrefix(windowOwner, errorPrefix, error, MessageBoxIcon.Hand);
        }

        public static void Run(IConfigApp app, Window windowOwner) {
            IWin32Window owner = WindowUtil.GetWin32Window(windowOwner);

            // A Sandbox project is not built; it opens a container window with whatever hub
            // credential the login prompt returns.
            if (app.Config.ProjectType == ProjectTypeEnum.Sandbox) { 
                var credential = LoginControl.TryGetHubLoginRetry(windowOwner);
                Container.RunContainerWindow.Show(owner, app.Config, credential, true, null);
                return;
            }

            // Built application executable
            if (app.Config.IsExecutableProjectType) {
                var builtExePath = VirtualPathsEx.BuildAndRunXLayerPath;
                Action method = () => {
                    // The built executable is started and waited on in a background delegate while
                    // a mini progress form blocks the UI.
                    using (new StartNoSpawnVm()) {
                        var proc = Process.Start(app.Config.CalculatedOutputFilePath);
                        proc.WaitForExit();
                    }
                };
                IAsyncResult invokeAction = null;
                using (var pg = new FormProgressMini(new Progress(true) { CurrentAction = "Running the application..." })) {
                    invokeAction = method.BeginInvoke(null, null);
                    pg.AsyncResult = invokeAction;
                    pg.ShowDialog(owner);
                }
                // Called after the form has closed, so an exception from starting or waiting on
                // the process is rethrown here.
                method.EndInvoke(invokeAction);
            }
        }

        public static bool SaveConfig(Window owner, Configuration config, bool fSaveAs) {
            // Falls back to Save As when requested or when the configuration has never been saved
            // under a file name.
            if (fSaveAs || String.IsNullOrEmpty(config.Filename))
                return _SaveAsConfig(owner, config);
            _DoAsyncSaveConfig(owner, config, config.Filename);
            return true;
        }

        static bool _SaveAsConfig(Window owner, Configuration config) {
            string initialDirectory = GetFileDialogInitialDirectory(config);
            // An existing .xappl file name becomes the dialog's starting path; otherwise the
            // output file name with a .xappl extension is used, for example C:\out and app.exe
            // give C:\out\app.xappl.
            if (config.Filename != null && Path.GetExtension(config.Filename) == ".xappl") {
                initialDirectory = config.Filename;
            } else if (!String.IsNullOrEmpty(config.OutputFile)) {
                initialDirectory = Path.Combine(initialDirectory, Path.ChangeExtension(config.OutputFile, ".xappl"));
            }
            string filename = SaveFile.Invoke(owner, Resources.ConfigSaveAsTitle, Resources.ConfigFilter, initialDirectory);
            // An empty result means the dialog was cancelled, and nothing is saved.
            if (!String.IsNullOrEmpty(filename)) {
                _DoAsyncSaveConfig(owner, config, filename);
                return true;
            }
            return false;
        }

        static void _DoAsyncSaveConfig(Window owner, Configuration config, string filename) {
            Action method;

            string sCaption;
            // Binary-loaded configurations are exported, then reset and reloaded from the exported
            // file.
            if (config.LoadedFromBinary) {
                sCaption = Resources.ExportingConfigurationCaption;
                method = delegate() {
                    config.Export(filename);
                    config.Reset();
                    config.Load(filename);
                };
            } else {
                sCaption = Resources.SavingConfigurationCaption;
                method = delegate() {
                    // Keep a backup copy, but if saving fails, still report
                    // the error (delete the backup in case of success).
                    String fileBackup = "";
                    try {
                        if (LongFile.FileExists(filename)) {
                            // The backup gets a versioned path beside the target; it is made only
                            // if the target already exists.
                            fileBackup = TelvoVex.Common.Utility.Util.GetVersionedPath(filename);
                            LongFile.CopyFile(filename, fileBackup, true);
                        }
                    } catch (Exception ex) {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to save config backup '{0}': {1}",
                          fileBackup, ex);
                        // A failed backup clears fileBackup, so the success and failure checks
                        // below skip the delete and the notice.
                        fileBackup = null;
                    }
                    try {
                        config.Save(filename);
                        if (!string.IsNullOrEmpty(fileBackup) && LongFile.FileExists(fileBackup)) {
                            LongFile.DeleteFile(fileBackup, true);
                        }
                    } catch {
                        if (!string.IsNullOrEmpty(fileBackup) && LongFile.FileExists(fileBackup)) {
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Config backup saved to '{0}'", fileBackup);
                            NotificationManager.Instance.Add(owner, NotificationManager.NotificationSeverity.Info, "Configuration Save Error", "An error occurred during the save attempt. Check the trace logs for more information. A configuration backup was created at: " + fileBackup);
                        }

                        // The save error is rethrown to the caller after the backup notice; a
                        // successful save deletes the backup instead.
                        throw;
                    }
                };
            }

            var progress = new Progress();
            progress.StartMarqueePhase(sCaption);

            using (var pg = new FormProgressMini(progress)) {
                IAsyncResult asyncResult = method.BeginInvoke(null, null);
                pg.AsyncResult = asyncResult;
                pg.ShowDialog(WindowUtil.GetWin32Window(owner));

                // Rethrows any exception from the save or export delegate on the calling thread
                // once the mini progress form closes.
                method.EndInvoke(asyncResult);
            }
        }

        static bool _HasShellAssociation(Configuration config, string sExtension) {
            VirtualKeyNode keyLocalMachine = null;

            // For each layer it walks LocalMachine, then SOFTWARE, then Classes by
            // case-insensitive name, and returns true at the first subkey equal to the extension.
            foreach (Layer layer in config.Layers) {
                // The LocalMachine node of each layer's registry is cast to a container node to
                // reach its subkeys.
                foreach (VirtualKeyNode container in ((VirtualContainerNode)layer.Registry.LocalMachine).Containers) {
                    if (string.Compare(container.Name, "SOFTWARE", true) == 0) {
                        keyLocalMachine = container;
                        break;
                    }
                }

                if (keyLocalMachine != null) {
                    VirtualKeyNode keyClasses = null;

                    foreach (VirtualKeyNode container in keyLocalMachine.Containers) {
                        if (string.Compare(container.Name, "Classes", true) == 0) {
                            keyClasses = container;
                            break;
                        }
                    }

                    if (keyClasses != null) {
                        foreach (VirtualKeyNode container in keyClasses.Containers) {
                            if (string.Compare(container.Name, sExtension, true) == 0) {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public static string GetFileDialogInitialDirectory(Configuration config)
        {
            // Prefers the output location, then the folder of the saved configuration file, and
            // otherwise returns an empty string, also for a null config.
            string initialDirectory = "";
            if (config != null) {
               initialDirectory = config.OutputLocation;
               if (string.IsNullOrEmpty(initialDirectory) && !string.IsNullOrEmpty(config.Filename)) {
                   initialDirectory = LongFile.GetDirectoryName(config.Filename);
               }
            }
            return initialDirectory;
        }
        public static bool GetOutputDirectory(Configuration config) {
            // The filter is built from the extension, for example "(*.exe)|*.exe|All files
            // (*.*)|*.*" for executable project types.
            string sExtension = config.IsExecutableProjectType ? ".exe" : ".svm";
            string filename = SaveFile.Invoke(null, Resources.BuildSaveAsTitle, String.Format("(*{0})|*{0}|All files (*.*)|*.*", sExtension), Path.GetFileName(config.CalculatedOutputFilePath));
            if (!String.IsNullOrEmpty(filename)) {
                // The chosen path is split into OutputLocation and OutputFile; cancelling leaves
                // both unchanged and returns false.
                config.OutputLocation = Path.GetDirectoryName(filename);
                config.OutputFile = Path.GetFileName(filename);

                return true;
            }

            return false;
        }

        private static void ThrowCmdReturn(ReturnBase ret) {
            if (ret.IsFailure) {
                // Removes tags whose name is a single character, so "<b>Not found</b>" becomes
                // "Not found"; the original error is kept as the inner exception.
                throw new Exception(Regex.Replace(ret.ErrorMsg, @"\</?.\>", string.Empty), ret.Error);
            }
        }

        public static Publish.Publish.ImageMeta ImageMetaWithFallback(string @namespace, Configuration config) {
            // Title is preferred over the output file name, and a version, when set, is normalized
            // through ParseVersion; with no version the tag is empty.
            string name = config.StandardMetadata.Title;
            if (String.IsNullOrEmpty(name))
                name = Path.GetFileNameWithoutExtension(config.CalculatedOutputFilePath);

            string tag = "";
            if (!string.IsNullOrEmpty(config.StandardMetadata.Version))
                tag = Braretro.Common.Utility.Util.ParseVersion(config.StandardMetadata.Version).ToString();

            string repo = BraretroImageName(name);
            var meta = Publish.Publish.ImageMeta.ExtractFromMeta(config.CustomMetadata);
            // Each field taken from custom metadata overrides the derived value; for example, with
            // no custom metadata and title "My App", the result is the given namespace, "my-app"
            // and the parsed version.
            return new Publish.Publish.ImageMeta {
                repoNamespace = meta.repoNamespace ?? @namespace,
                repoName = meta.repoName ?? repo,
                tag = meta.tag ?? tag
            };
        }

        public static string BraretroImageName(string name) {
            const string unknownImageName = "my-app";
            if (string.IsNullOrEmpty(name))
                return unknownImageName;

            // Lower-cases the name and keeps the non-empty word runs; "My App 2.0" yields my, app,
            // 2 and 0.
            IEnumerable<String> wordParts = OnlyAlphaNumericWords.Matches(name.ToLowerInvariant()).Cast<Match>().Where(m => m.Length > 0).Select(m => m.Value);
            // Runs are joined with hyphens, so the example becomes "my-app-2-0"; a name with no
            // letters or digits such as "!!!" falls back to "my-app".
            string candidateName = string.Join("-", wordParts).Trim();
            return string.IsNullOrEmpty(candidateName) ? unknownImageName : candidateName.ToLowerInvariant();
        }
    }
}
