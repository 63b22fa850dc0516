/*
 * Runs the metadata page of the push-to-hub wizard, which checks remote repositories instead of
 * the local one. `BeginStep` obtains a login and returns Skip when there is none. Otherwise it
 * pre-fills the namespace, disables the page, and starts a background worker that guesses a name
 * and tag. The worker's completion handler fills in the guess and re-enables the page. `ToNext`
 * validates through the base page and looks up remote repositories for existing names while a
 * progress dialog is shown. It asks before overwriting, then runs the caller's callback. The
 * credential stored by `BeginStep` is what `ToNext` and the conflict lookup use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Braretro.Cmd.Images;
using PelvaZa.Config;
using PelvaZa.Core.Images.Version;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Publish;
using TelvoVex.UI.Wizard.Common;
using LogManager = Braretro.Common.Logging.LogManager;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class CollectMetaStep : BaseCollectMetaStep
    {
        private readonly Configuration _config;
        /// <summary>
        /// Runs at the end of every `ToNext` that gets past base validation. It defaults to an
        /// empty lambda, so the call needs no null check.
        /// </summary>
        private readonly Action _afterMetaSetStep;
        /// <summary>
        /// Defaults to an empty `ImageMeta`, so `repoNamespace` and `repoName` can be read without
        /// checking the object itself for null.
        /// </summary>
        private readonly Publish.Publish.ImageMeta _remembered;
        /// <summary>
        /// Set in `BeginStep`. A null value means no login was obtained, and `ToNext` then goes to
        /// `PushFail`.
        /// </summary>
        private Credential _cred;
        /// <summary>
        /// Created once per page. `BeginStep` starts it, and because
        /// `BackgroundWorker.RunWorkerAsync` throws while a run is still busy, `BeginStep` must not
        /// start it again before the completed handler has run.
        /// </summary>
        private BackgroundWorker _worker;

        public CollectMetaStep(WizardBase wizard, Configuration config, Publish.Publish.ImageMeta remembered = null, Action afterMetaSetStep = null) : base(wizard, config, true)
        {
            if (afterMetaSetStep == null)
            {
                afterMetaSetStep = () => { };
            }

            _config = config;
            _afterMetaSetStep = afterMetaSetStep;
            _remembered = remembered ?? new Publish.Publish.ImageMeta();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
        }

        public override WizardPageResult BeginStep()
        {
            _cred = LoginControl.TryGetLogin(_wizard.WizardForm, null);
            if (_cred == null)
            {
                return WizardPageResult.Skip;
            }

            // A remembered namespace wins. Otherwise the login's username is used with every
            // character that `Namespace.Parse` rejects removed.
            SetMetadata(_remembered.repoNamespace ?? _NormalizeImageNamespace(_cred.Username), null, null);

            // The page is disabled and the wait cursor turned on before the worker starts. Only
            // `_worker_RunWorkerCompleted` turns them back, and `BackgroundWorker` raises that
            // event on the context that started the worker.
            _EnableForm(false);
            _worker.RunWorkerAsync();

            return base.BeginStep();
        }

        public override WizardPageResult ToNext()
        {
            WizardPageResult result = base.ToNext();
            if (result != WizardPageResult.Ok)
            {
                return result;
            }

            // Without a login, `PushFail` becomes the next page and the Ok result is returned, so
            // the wizard moves to that error page.
            if (_cred == null)
            {
                NextPage = new PushFail(Wizard, PublishResult.Error("A valid login is required for this feature."));
                return result;
            }

            try
            {
                Progress progress = new Progress();
                progress.StartMarqueePhase("Checking image names");

                string conflicts = null;
                using (FormProgressMini form = new FormProgressMini(progress, false, false, false))
                {
                    Action action = () =>
                    {
                        DateTime start = DateTime.Now;

                        // This lambda runs on a thread-pool thread through `BeginInvoke`, while
                        // the modal progress form, handed the `IAsyncResult`, is shown on the UI
                        // thread.
                        conflicts = _FindImageConflicts();

                        TimeSpan elapsed = DateTime.Now - start;
                        TimeSpan minWaitTime = TimeSpan.FromSeconds(1);

                        // Pads the lookup to at least one second while the progress form is shown;
                        // for example, a lookup of 300 ms is followed by a 700 ms sleep.
                        if (elapsed < minWaitTime)
                        {
                            System.Threading.Thread.Sleep((int) (minWaitTime - elapsed).TotalMilliseconds);
                        }
                    };

                    IAsyncResult asyncResult = action.BeginInvoke(null, null);
                    form.AsyncResult = asyncResult;
                    form.ShowDialog(ParentForm);
                    // Waits for the lambda to finish and rethrows any exception it raised into the
                    // catch blocks below.
                    action.EndInvoke(asyncResult);
                }

                // Null and empty both mean no conflicts. Answering No returns Fail and skips the
                // callback.
                if (!string.IsNullOrEmpty(conflicts) && !_AskConflict(conflicts))
                {
                    return WizardPageResult.Fail;
                }
            }
            catch (UserCancelledException)
            {
            }
            catch (Exception ex)
            {
                // Both a `UserCancelledException` and any other exception from the check let the
                // step continue: other exceptions are logged, and both reach the callback and
                // return Ok.
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception checking for duplicate repos: {0}", ex);
            }

            _afterMetaSetStep();

            return WizardPageResult.Ok;
        }

        /// <summary>
        /// Same result format as the local-repository version, but existence is tested with
        /// `Publish.RepoExists` against the server, using the stored credential. Exceptions are
        /// logged and give null.
        /// </summary>
        private string _FindImageConflicts()
        {
            try
            {
                if (ShouldMergeLayers)
                {
                    return Publish.Publish.RepoExists(Image, _cred) ? Image.ToString() : null;
                }

                StringBuilder builder = new StringBuilder();
                foreach (LayerMeta layer in IncludedLayers)
                {
                    if (Publish.Publish.RepoExists(layer.Image, _cred))
                    {
                        if (builder.Length > 0)
                        {
                            builder.Append(", ");
                        }

                        builder.Append(layer.Image.ToString());
                    }
                }

                return builder.ToString();
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while checking for duplication images: {0}", ex);
                return null;
            }
        }

        private bool _AskConflict(string conflicts)
        {
            string message = "The following image conflicts exist, do you want to overwrite?\n\n" + conflicts;

            return MessageBox.Show(this, message, CommonSettings.ProductNameFlavored, MessageBoxButtons.YesNo,
                       MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        protected override System.Drawing.Image GetIcon()
        {
            return StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }

        /// <summary>
        /// `e.Result` holds an `Image` only when `DoWork` built a suggestion, and only then are the
        /// name and tag set. The page is re-enabled in every case.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Image image = e.Result as Image;
            if (image != null)
            {
                SetMetadata(null, image.Name, image.Tag.ToString());
            }

            _EnableForm(true);
        }

        /// <summary>
        /// Guesses a version in this order: the configuration's version, replaced by the startup
        /// file's file version when it is on disk, or else by the version read from a temporary
        /// copy of the virtual file. A suggestion is produced only when a default startup file
        /// exists and a repo name was remembered.
        /// </summary>
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // BEST GUESS VERSION
                VersionResource version = _config.CreateVersionResource();
                string versionString = _config.StandardMetadata.GetVersion(version);

                StartupFile startFile = _config.StartupFiles.GetDefaultFile();
                if (startFile != null)
                {
                    VirtualFileNode file = startFile.GetVirtualFilesystemNode();
                    if (file != null)
                    {
                        string fullPath = file.GetFullPath();
                        // A startup file that exists at its full path is read directly. Only when
                        // it does not exist there is the virtual file copied out below.
                        if (LongFile.FileExists(fullPath))
                        {
                            string fileVersion = LongFile.GetFileVersionString(fullPath);
                            if (!string.IsNullOrEmpty(fileVersion))
                            {
                                versionString = fileVersion;
                            }
                        }
                        else
                        {
                            try
                            {
                                using (var fileStream = file.CreateStream())
                                {
                                    if (fileStream != null)
                                    {
                                        // `FileVersionInfo` needs a real path, so the virtual file
                                        // stream is written under LocalApplicationData, in a
                                        // SuggestFileName folder below the publisher name, inside
                                        // a `TempDirectory`.
                                        string directory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), string.Format("{0}\\SuggestFileName", AppSettings.Publisher));

                                        using (TempDirectory tempDirectory = new TempDirectory(directory))
                                        {
                                            string targetFile = System.IO.Path.Combine(tempDirectory.TempPath, startFile.Name);
                                            using (FileStream tmpFile = new FileStream(targetFile, FileMode.Create, FileAccess.ReadWrite))
                                            {
                                                // load the file from VFS, save to temp file
                                                fileStream.CopyTo(tmpFile);
                                            }

                                            // this loads the properties of the tmp file
                                            FileVersionInfo myTmpFileVersionInfo = FileVersionInfo.GetVersionInfo(targetFile);
                                            if (!string.IsNullOrEmpty(myTmpFileVersionInfo.FileVersion))
                                            {
                                                versionString = myTmpFileVersionInfo.FileVersion;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception err)
                            {
                                // Only logged as a warning; `versionString` keeps the value it had
                                // before.
                                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to extract startup file metadata. Error: {0}", err);
                            }
                        }
                    }

                    // Found a remembered suggestion, if it's valid name:tag, then use it as a default suggestion
                    if (!string.IsNullOrEmpty(_remembered.repoName))
                    {
                        var image = Image.Parse(_remembered.repoName + ":" + versionString);
                        if (image.IsSuccess)
                        {
                            e.Result = image.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Leaves `e.Result` unset, so the completed handler only re-enables the page.
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while filling in default metadata values: {0}", ex);
            }
        }        

        private void _EnableForm(bool enable)
        {
            Enabled = enable;
            // The wait cursor applies to the whole application, not only this page.
            System.Windows.Forms.Application.UseWaitCursor = !enable;
        }

        private static string _NormalizeImageNamespace(string imageNamespace)
        {
            // Tests each character on its own with `Namespace.Parse` and keeps the accepted ones
            // in order. An empty username yields an empty namespace.
            return string.Join(string.Empty, imageNamespace.Where(character => Namespace.Parse(character.ToString(), "image name").IsSuccess));
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CollectMetaStep
            // 
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "CollectMetaStep";
            this.ResumeLayout(false);
        }
    }
}
