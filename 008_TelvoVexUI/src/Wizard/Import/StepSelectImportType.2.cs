/*
 * Shows the wizard page where the user picks an import source from three radio buttons. It then
 * routes the wizard to the matching page that the caller supplied. The three target pages are
 * fixed at construction, and ToNext only reads which button is checked, sets NextPage and always
 * succeeds.
 */
using System.Windows.Forms;

namespace TelvoVex.UI.Wizard.Import {
    public class StepSelectImportType : WizardPageControl {

        public StepSelectImportType(WizardBase wizard, WizardPageControl fromFile, WizardPageControl fromHub, WizardPageControl fromLocalRepo) : base(wizard) {
            _fromFile = fromFile;
            _fromHub = fromHub;
            _fromLocalRepo = fromLocalRepo;

            InitializeComponent();
        }

        /// <summary>
        /// The local repository page is the fallback: it is chosen whenever neither the file nor
        /// the hub button is checked. The file button starts checked, as set in
        /// InitializeComponent.
        /// </summary>
        public override WizardPageResult ToNext() {
            if (radioButtonTypeFile.Checked) {
                NextPage = _fromFile;
            } else if (radioButtonTypeHub.Checked) {
                NextPage = _fromHub;
            } else {
                NextPage = _fromLocalRepo;
            }

            return WizardPageResult.Ok;
        }

        #region Implementation

        private WizardPageControl _fromFile;
        private WizardPageControl _fromLocalRepo;
        private WizardPageControl _fromHub;

        private System.ComponentModel.IContainer components = null;
        private Label labelHeadingConfig;
        private PictureBox pictureBoxBeforeSnapshot;
        private Label labelBody;
        private RadioButton radioButtonTypeFile;
        private RadioButton radioButtonTypeLocalRepository;
        private RadioButton radioButtonTypeHub;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepSelectImportType));
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
            this.labelBody = new System.Windows.Forms.Label();
            this.radioButtonTypeFile = new System.Windows.Forms.RadioButton();
            this.radioButtonTypeLocalRepository = new System.Windows.Forms.RadioButton();
            this.radioButtonTypeHub = new System.Windows.Forms.RadioButton();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
            this.SuspendLayout();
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
            // radioButtonTypeFile
            // 
            resources.ApplyResources(this.radioButtonTypeFile, "radioButtonTypeFile");
            this.radioButtonTypeFile.Checked = true;
            this.radioButtonTypeFile.Name = "radioButtonTypeFile";
            this.radioButtonTypeFile.TabStop = true;
            this.radioButtonTypeFile.UseVisualStyleBackColor = true;
            // 
            // radioButtonTypeLocalRepository
            // 
            resources.ApplyResources(this.radioButtonTypeLocalRepository, "radioButtonTypeLocalRepository");
            this.radioButtonTypeLocalRepository.Name = "radioButtonTypeLocalRepository";
            this.radioButtonTypeLocalRepository.UseVisualStyleBackColor = true;
            // 
            // radioButtonTypeHub
            // 
            resources.ApplyResources(this.radioButtonTypeHub, "radioButtonTypeHub");
            this.radioButtonTypeHub.Name = "radioButtonTypeHub";
            this.radioButtonTypeHub.UseVisualStyleBackColor = true;
            // 
            // StepSelectImportType
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.radioButtonTypeHub);
            this.Controls.Add(this.radioButtonTypeLocalRepository);
            this.Controls.Add(this.radioButtonTypeFile);
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.pictureBoxBeforeSnapshot);
            this.Name = "StepSelectImportType";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
