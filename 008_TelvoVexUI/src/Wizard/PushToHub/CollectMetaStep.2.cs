/*
 * Wizard page that collects image metadata before a push to a remote hub. BeginStep needs a login
 * and skips the page without one. It pre-fills the namespace, then disables the form while a
 * BackgroundWorker derives a default name and tag from the startup file's version. The completion
 * handler applies those defaults and re-enables the form. ToNext validates the input and checks
 * the remote hub for existing repositories on a separate thread behind a modal progress dialog. It
 * asks before overwriting and finally runs the caller's callback. The credential obtained in
 * BeginStep is shared with ToNext and the conflict check.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Braretro.Cmd.Images;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Publish;
using TelvoVex.UI.Wizard.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class CollectMetaStep : BaseCollectMetaStep
    {
        private readonly Configuration _config;
        /// <summary>
        /// Set by BeginStep; stays null until then, or if the login attempt returns nothing.
        /// </summary>
        private Braretro.Common.Shared.Credential _cred;
        private readonly Action _afterMetaSetStep;
        /// <summary>
        /// Never null after construction, although its repoNamespace and repoName may each be null.
        /// </summary>
        private readonly Studio.UI.Publish.Publish.ImageMeta _remembered;

        /// <summary>
        /// Created once per page. RunWorkerAsync throws if the worker is still busy, so BeginStep
        /// must not start it again before the previous run completes.
        /// </summary>
        private BackgroundWorker _worker;

        public CollectMetaStep(WizardBase wizard, Configuration config, Studio.UI.Publish.Publish.ImageMeta remembered = null, System.Action afterMetaSetStep = null) : base(wizard, config, true)
        {
            // An empty delegate replaces null so ToNext can invoke it unconditionally.
            _afterMetaSetStep = afterMetaSetStep ?? delegate { };
            _config = config;
            _remembered = remembered ?? new Studio.UI.Publish.Publish.ImageMeta();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
        }

        public override WizardPageResult BeginStep()
        {
            _cred = LoginControl.TryGetLogin((WindowOrForm)Wizard.WizardForm, null);

            // Without a credential the page is skipped, and neither the metadata nor the worker is
            // touched.
            if (_cred == null)
            {
                return WizardPageResult.Skip;
            }

            // A remembered namespace wins. Otherwise the username is filtered down to characters
            // valid in a namespace. The username must be non-null here, because the filter
            // enumerates it.
            SetMetadata(_remembered.repoNamespace ?? _NormalizeImageNamespace(_cred.Username));

            // The form stays disabled until _worker_RunWorkerCompleted runs, so the user cannot
            // edit fields the worker is about to overwrite.
            _EnableForm(false);

            _worker.RunWorkerAsync();

            return base.BeginStep();
        }

        /// <summary>
        /// Only the user declining the overwrite returns Fail. Cancellation and unexpected
        /// exceptions fall through to the callback and Ok without any overwrite confirmation.
        /// </summary>
        public override WizardPageResult ToNext()
        {
            var ret = base.ToNext();
            if (ret != WizardPageResult.Ok)
            {
                // We didn't accept the values entered, so just return ret here
                return ret;
            }

            if (_cred == null)
            {
                // This should never happen, but just to be safe...
                NextPage = new PushFail(Wizard, PublishResult.Error("A valid login is required for this feature."));
                return ret;
            }

            try
            {
                // Captured by the task below, written on the task's thread, and read only after
                // EndInvoke has waited for it.
                string conflicts = null;

                var progress = new Progress();
                progress.StartMarqueePhase("Checking image names");

                using (var dialog = new FormProgressMini(progress, false, false, false))
                {
                    // Keeps the progress dialog up for at least one second. For example, a check
                    // taking 300 ms is followed by a 700 ms sleep, while a 1.5 s check adds no
                    // delay.
                    Action task = () =>
                    {
                        // Make sure we don't return too quickly
                        var start = DateTime.Now;

                        conflicts = _FindImageConflicts();

                        // If the check was very quick, just wait
                        // a little to give the user feedback
                        var timeSpent = DateTime.Now - start;
                        var minDuration = TimeSpan.FromSeconds(1);
                        if (timeSpent < minDuration)
                        {
                            System.Threading.Thread.Sleep((int)(minDuration - timeSpent).TotalMilliseconds);
                        }
                    };

                    // The task runs asynchronously while the modal dialog is shown against the
                    // same async result. EndInvoke then waits for the task and rethrows any
                    // exception the task raised.
                    var asyncResult = task.BeginInvoke(null, null);
                    dialog.AsyncResult = asyncResult;
                    dialog.ShowDialog(ParentForm);
                    task.EndInvoke(asyncResult);
                }

                if (!string.IsNullOrEmpty(conflicts) && !_AskConflict(conflicts))
                {
                    return WizardPageResult.Fail;
                }
            }
            catch (UserCancelledException)
            {

            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error,
                                         "Exception checking for duplicate repos: {0}", e);
            }
            _afterMetaSetStep();
            return WizardPageResult.Ok;
        }

        /// <summary>
        /// Same logic as the local-repository check, but each image is looked up on the remote hub
        /// with the stored credential. Merged mode yields one name or null, per-layer mode a ",
        /// "-joined list or an empty string, and exceptions are logged and yield null.
        /// </summary>
        private string _FindImageConflicts()
        {
            try
            {
                if (ShouldMergeLayers)
                {
                    if (Studio.UI.Publish.Publish.RepoExists(Image, _cred))
                    {
                        return Image.ToString();
                    }
                }
                else
                {
                    var conflicts = new StringBuilder();
                    foreach (var layer in IncludedLayers)
                    {
                        if (Studio.UI.Publish.Publish.RepoExists(layer.Image, _cred))
                        {
                            if (conflicts.Length > 0)
                            {
                                conflicts.Append(", ");
                            }
                            conflicts.Append(layer.Image.ToString());
                        }
                    }

                    return conflicts.ToString();
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error,
                                         "Exception while checking for duplication images: {0}", ex);
            }
            return null;
        }

        private bool _AskConflict(string conflicts)
        {
            string message = "The following image conflicts exist, do you want to overwrite?\n\n" + conflicts;
            return MessageBox.Show(this, message, CommonSettings.ProductNameFlavored,
                                   MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        protected override System.Drawing.Image GetIcon()
        {
            return StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }

        /// <summary>
        /// e.Result is null when the worker produced no image, for example with no startup file, no
        /// remembered repo name, a parse failure or a caught exception. In that case only the form
        /// is re-enabled.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var image = e.Result as Image;
            if (image != null)
            {
                // Passes null as the first argument, with the parsed image's name and tag as the
                // rest.
                SetMetadata(null, image.Name, image.Tag.ToString());
            }

            _EnableForm(true);
        }

        // Determines the version number from the startup file,
        // falling back to the version in the config
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The version starts as the config's standard version. If the startup file exists on
            // disk, its file version string replaces it when non-empty. Otherwise the file is
            // copied to a temporary file so FileVersionInfo can read its FileVersion.
            try
            {
                var vresource = _config.CreateVersionResource();
                var version = _config.StandardMetadata.GetVersion(vresource);

                var startupFile = _config.StartupFiles.GetDefaultFile();
                if (startupFile != null)
                {
                    var node = startupFile.GetVirtualFilesystemNode();
                    if (node != null)
                    {
                        var srcPath = node.GetFullPath();
                        if (LongFile.FileExists(srcPath))
                        {
                            var srcVersion = LongFile.GetFileVersionString(srcPath);

                            if (!string.IsNullOrEmpty(srcVersion))
                            {
                                version = srcVersion;
                            }
                        }
                        else
                        {
                            // Extraction failures are only logged as warnings, and the version
                            // stays at the config value.
                            try
                            {
                                using (var stream = node.CreateStream())
                                {
                                    if (stream != null)
                                    {
                                        // The temporary folder sits under local application data,
                                        // in a subfolder named from the publisher and
                                        // "SuggestFileName".
                                        var tempDirectoryName = Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            string.Format("{0}\\SuggestFileName", AppSettings.Publisher));
                                        using (var tempDirectory = new TempDirectory(tempDirectoryName))
                                        {
                                            // The copy keeps the startup file's name inside the
                                            // temporary directory.
                                            var tempFile = Path.Combine(tempDirectory.TempPath, startupFile.Name);
                                            using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite))
                                            {
                                                stream.CopyTo(fileStream);
                                            }

                                            var info = FileVersionInfo.GetVersionInfo(tempFile);
                                            if (!string.IsNullOrEmpty(info.FileVersion))
                                            {
                                                version = info.FileVersion;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Warn,
                                                         "Failed to extract startup file metadata. Error: {0}",
                                                         exception);
                            }
                        }
                    }

                    // This is inside the startup-file check, so no default image is produced when
                    // there is no default startup file. For example, repoName "app" with version
                    // "1.2.0" parses "app:1.2.0".
                    if (!string.IsNullOrEmpty(_remembered.repoName))
                    {
                        var image = Image.Parse(_remembered.repoName + ":" + version);
                        if (image.IsSuccess)
                        {
                            e.Result = image.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error,
                                         "Exception while filling in default metadata values: {0}", ex);
            }
        }

        /// <summary>
        /// UseWaitCursor applies to the whole application, not only this page.
        /// </summary>
        private void _EnableForm(bool enable)
        {
            Enabled = enable;
            Application.UseWaitCursor = !enable;
        }

        /// <summary>
        /// Keeps each character that parses on its own as a namespace and drops the rest,
        /// preserving order.
        /// </summary>
        private static string _NormalizeImageNamespace(string imageNamespace)
        {
            return string.Join(string.Empty, imageNamespace.Where(character => Namespace.Parse(character.ToString(), "image name").IsSuccess));
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "CollectMetaStep";
            this.ResumeLayout(false);
        }
    }
}
