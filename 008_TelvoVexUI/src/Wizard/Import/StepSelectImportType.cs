/*
 * Opening step of the import wizard: three radio buttons choose whether to import from a file,
 * from a hub or from the local repository. ToNext points NextPage at the matching page, which the
 * constructor receives. The file option starts checked.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace TelvoVex.UI.Wizard.Import
{
	public class StepSelectImportType : WizardPageControl
	{
		private WizardPageControl _fromFile;
		private WizardPageControl _fromLocalRepo;
		private WizardPageControl _fromHub;
		private System.Windows.Forms.Label labelHeadingConfig;
		private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
		private System.Windows.Forms.Label labelBody;
		private System.Windows.Forms.RadioButton radioButtonTypeFile;
		private System.Windows.Forms.RadioButton radioButtonTypeLocalRepository;
		private System.Windows.Forms.RadioButton radioButtonTypeHub;
		private IContainer components;

		/// <summary>
		/// The parameters come in the order file, hub, local repository, which differs from the
		/// order of the fields.
		/// </summary>
		public StepSelectImportType(WizardBase wizard, WizardPageControl fromFile, WizardPageControl fromHub, WizardPageControl fromLocalRepo) : base(wizard)
		{
			_fromFile = fromFile;
			_fromHub = fromHub;
			_fromLocalRepo = fromLocalRepo;
			InitializeComponent();
		}
		/// <summary>
		/// ToNext always returns Ok, and the local repository page is the fallback whenever neither
		/// the file button nor the hub button is checked.
		/// </summary>
		public override WizardPageResult ToNext()
		{
			if (radioButtonTypeFile.Checked)
			{
				NextPage = _fromFile;
			}
			else if(radioButtonTypeHub.Checked)
			{
				NextPage = _fromHub;
			}
			else
			{
				NextPage = _fromLocalRepo;
			}

			return WizardPageResult.Ok;
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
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
			this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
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
