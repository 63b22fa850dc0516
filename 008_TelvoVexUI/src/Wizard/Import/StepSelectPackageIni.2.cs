/*
 * Wizard page that takes the path of an installation package, checks that the file exists and has
 * a supported extension, and runs the matching format's Verify. It records the package path and
 * extension on the import wizard so StepSelectOutputFolder can import the package later. Any
 * failed check shows a message box and returns Fail, so the wizard stays on this page.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.UI.Interop.FileDialogs;
using PelvaZa.Config;
using PelvaZa.Import;
using Braretro.Common.Import;

namespace TelvoVex.UI.Wizard.Import
{
    public class StepSelectPackageIni : WizardPageControl
    {
        /// <summary>
        /// The body text is formatted here with the product name, replacing whatever resource text
        /// InitializeComponent applied.
        /// </summary>
        public StepSelectPackageIni(WizardBase wizard) : base(wizard) {
            InitializeComponent();

            labelBody.Text =
                string.Format(
                    Messages.ImportWizardTextFormat,
                    CommonSettings.ProductNameFlavored);
        }

        public override WizardPageResult ToNext() {
            var importWizard = (ImportWizard)_wizard;

            string fileName = textBoxConfig.Text;

            // File.Exists is false for an empty box or a directory path, so both cases stop here.
            if (!File.Exists(fileName)) {
                MessageBox.Show(this, Resources.ErrorImportFileNotFound, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return WizardPageResult.Fail;
            }

            string fileExt = Path.GetExtension(fileName);

            // Lowercasing lets mixed-case names match the cases below and in
            // StepSelectOutputFolder; for example, "Setup.MSI" gives ".msi". A name without an
            // extension gives an empty string and falls to the default branch.
            fileExt = fileExt.ToLower();

            // Stored before verification, so FileExt keeps this value even when the step fails
            // below. A repository image picked on an earlier pass is dropped, since
            // StepSelectOutputFolder imports it ahead of any file.
            importWizard.FileExt = fileExt;
            importWizard.RepoImageId = null;

            switch (fileExt) {
                case ".ini":
                    if (!ImportThinstall.Verify(fileName)) {
                        MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return WizardPageResult.Fail;
                    }
                    break;

                case ".msi":
                    if (!ImportMsi.Verify(fileName)) {
                        MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return WizardPageResult.Fail;
                    }
                    break;

                case ".axt":
                    if (!ImportAxt.Verify(fileName)) {
                        MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return WizardPageResult.Fail;
                    }
                    break;

                // App-V packages have no Verify step here; the path is stored and the step
                // succeeds at once.
                case ".appv":
                    importWizard.PackagePath = textBoxConfig.Text;
                    return WizardPageResult.Ok;
                default:
                    MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return WizardPageResult.Fail;
            }

            // Unlike FileExt, PackagePath is only written after verification passes, so a rejected
            // file leaves the previous path in place.
            importWizard.PackagePath = textBoxConfig.Text;

            return WizardPageResult.Ok;
        }

        private void buttonBrowse_Click(object sender, EventArgs e) {
            // The current box text is passed as the starting point, and an empty or null result
            // keeps what was typed.
            string result =
                OpenFile.Invoke(
                    ParentForm,
                    "Select Installation File",
                    Resources.ImportPackageFilter,
                    textBoxConfig.Text);

            if (!string.IsNullOrEmpty(result)) {
                textBoxConfig.Text = result;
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

        private System.ComponentModel.IContainer components = null;
        private Label labelConfig;
        private TextBox textBoxConfig;
        private Button buttonBrowse;
        private Label labelHeadingConfig;
        private PictureBox pictureBoxBeforeSnapshot;
        private Label labelBody;

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepSelectPackageIni));
            this.labelConfig = new System.Windows.Forms.Label();
            this.textBoxConfig = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
            this.labelBody = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
            this.SuspendLayout();
            // 
            // labelConfig
            // 
            resources.ApplyResources(this.labelConfig, "labelConfig");
            this.labelConfig.Name = "labelConfig";
            // 
            // textBoxConfig
            // 
            this.textBoxConfig.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBoxConfig.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            resources.ApplyResources(this.textBoxConfig, "textBoxConfig");
            this.textBoxConfig.Name = "textBoxConfig";
            // 
            // buttonBrowse
            // 
            resources.ApplyResources(this.buttonBrowse, "buttonBrowse");
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // labelHeadingConfig
            // 
            resources.ApplyResources(this.labelHeadingConfig, "labelHeadingConfig");
            this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(0, 110, 157);
            this.labelHeadingConfig.Name = "labelHeadingConfig";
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
            // StepSelectPackageIni
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.textBoxConfig);
            this.Controls.Add(this.labelConfig);
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.pictureBoxBeforeSnapshot);
            this.Name = "StepSelectPackageIni";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
