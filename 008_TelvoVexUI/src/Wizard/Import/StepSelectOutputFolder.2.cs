/*
 * Runs the import once the user has chosen an output folder. It creates the folder, picks an
 * import routine from the wizard's shared state, runs it on a background delegate while a modal
 * progress dialog is shown, and then sends the wizard to the success or failure page based on the
 * routine's result. Earlier pages such as StepSelectPackageIni fill in the wizard's RepoImageId,
 * FileExt, PackagePath, IsPrefab and Config, which are read here. NextSuccess and NextFailure must
 * be assigned before ToNext runs, because NextPage is set to one of them.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Braretro.Common.Utility;
using TelvoVex.UI.Import;
using TelvoVex.UI.Interop.FileDialogs;
using PelvaZa.Config;
using PelvaZa.Import;
using Braretro.Common.Import;

namespace TelvoVex.UI.Wizard.Import
{
    public class StepSelectOutputFolder : WizardPageControl
    {
        public WizardPageControl NextFailure {
            get { return _pageFailure; }
            set { _pageFailure = value; }
        }

        public WizardPageControl NextSuccess {
            get { return _pageSuccess; }
            set { _pageSuccess = value; }
        }

        /// <summary>
        /// NextPage gets an instance here and is overwritten by ToNext with the success or failure
        /// page.
        /// </summary>
        public StepSelectOutputFolder(WizardBase wizard) : base(wizard) {
            InitializeComponent();
            NextPage = new WizardPageControl();
        }

        public override WizardPageResult BeginStep() {
            return WizardPageResult.Ok;
        }

        public override WizardPageResult ToNext() {
            var fileWizard = (ImportWizardBase)_wizard;

            try {
                // CreateDirectory also succeeds when the folder already exists, so running the
                // step again into the same folder passes this check. An empty or invalid path
                // throws, and the step fails before any import work starts.
                Directory.CreateDirectory(textBoxOutput.Text);
            } catch (System.Exception ex) {
                ErrorDialog.ShowFormat(this, Resources.DirectoryCreationErrorFormat, ex, MessageBoxIcon.Error);
                return WizardPageResult.Fail;
            }

            try {
                fileWizard.Config.Reset();

                Progress progress = new Progress();
                progress.SetPhaseCount(6);

                DoImportDelegate doImport = null;
                ImportImage.DoImportImageDelegate doImportImage = null;

                // A repository image id takes priority over the file extension: when it is set,
                // the image import runs and FileExt is ignored. The extension cases expect the
                // lowercase form stored by StepSelectPackageIni, and an unmatched extension throws
                // into the catch below.
                if (string.IsNullOrEmpty(fileWizard.RepoImageId)) {
                    switch (fileWizard.FileExt) {
                        case ".ini":
                            doImport = ImportThinstall.DoImport;
                            break;

                        case ".msi":
                            doImport = ImportMsi.DoImport;
                            break;

                        case ".axt":
                            doImport = ImportAxt.DoImport;
                            break;

                        case ".appv":
                            doImport = ImportAppV.DoImport;
                            break;

                        default:
                            throw new System.Exception(Resources.ErrorImportInvalidFormat);
                    }
                } else {
                    doImportImage = ImportImage.DoImport;
                }

                IAsyncResult asyncResult;
                using (var form = new FormProgress(progress, true)) {
                    if (doImport != null) {
                        asyncResult = doImport.BeginInvoke(fileWizard.Config, fileWizard.PackagePath, textBoxOutput.Text, progress, null, null);
                    } else {
                        asyncResult = doImportImage.BeginInvoke(
                            fileWizard.Config,
                            fileWizard.RepoImageId,
                            textBoxOutput.Text,
                            fileWizard.IsPrefab,
                            progress,
                            null,
                            null);
                    }

                    form.AsyncResult = asyncResult;

                    form.ShowDialog(this);
                }

                // If the import is still running when the dialog closes, EndInvoke waits for it.
                // EndInvoke also rethrows any exception the import raised, and the outer catch
                // reports that as a failed step instead of moving on.
                bool result = (doImport != null) ?
                    doImport.EndInvoke(asyncResult) :
                    doImportImage.EndInvoke(asyncResult);

                if (result) {
                    NextPage = _pageSuccess;
                } else {
                    NextPage = _pageFailure;
                }
            } catch (System.Exception ex) {
                ErrorDialog.ShowFormat(this, Resources.ProjectImportErrorFormat, ex, MessageBoxIcon.Error);
                return WizardPageResult.Fail;
            }

            return WizardPageResult.Ok;
        }

        private void buttonBrowse_Click(object sender, EventArgs e) {

            // The current text is passed as the starting folder, and an empty or null result
            // leaves the typed path unchanged.
            var result = OpenFolder.Invoke(this.ParentForm, null, textBoxOutput.Text);

            if (!string.IsNullOrEmpty(result)) {
                textBoxOutput.Text = result;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private WizardPageControl _pageFailure;
        private WizardPageControl _pageSuccess;

        private System.ComponentModel.IContainer components = null;
        private Label labelOutput;
        private TextBox textBoxOutput;
        private Button buttonBrowse;
        private Label labelHeadingSnapshot;
        private PictureBox pictureBoxBeforeSnapshot;
        private Label labelBody;

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepSelectOutputFolder));
            this.labelOutput = new System.Windows.Forms.Label();
            this.textBoxOutput = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelHeadingSnapshot = new System.Windows.Forms.Label();
            this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
            this.labelBody = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
            this.SuspendLayout();
            // 
            // labelOutput
            // 
            resources.ApplyResources(this.labelOutput, "labelOutput");
            this.labelOutput.Name = "labelOutput";
            // 
            // textBoxOutput
            // 
            this.textBoxOutput.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBoxOutput.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            resources.ApplyResources(this.textBoxOutput, "textBoxOutput");
            this.textBoxOutput.Name = "textBoxOutput";
            // 
            // buttonBrowse
            // 
            resources.ApplyResources(this.buttonBrowse, "buttonBrowse");
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // labelHeadingSnapshot
            // 
            resources.ApplyResources(this.labelHeadingSnapshot, "labelHeadingSnapshot");
            this.labelHeadingSnapshot.ForeColor = System.Drawing.Color.FromArgb(0, 110, 157);
            this.labelHeadingSnapshot.Name = "labelHeadingSnapshot";
            // 
            // pictureBoxBeforeSnapshot
            // 
            resources.ApplyResources(this.pictureBoxBeforeSnapshot, "pictureBoxBeforeSnapshot");
            this.pictureBoxBeforeSnapshot.Name = "pictureBoxBeforeSnapshot";
            this.pictureBoxBeforeSnapshot.TabStop = false;
            // 
            // labelBody
            // 
            resources.ApplyResources(this.labelBody, "labelBody");
            this.labelBody.Name = "labelBody";
            // 
            // StepSelectOutputFolder
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.labelHeadingSnapshot);
            this.Controls.Add(this.pictureBoxBeforeSnapshot);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.textBoxOutput);
            this.Controls.Add(this.labelOutput);
            this.Name = "StepSelectOutputFolder";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
