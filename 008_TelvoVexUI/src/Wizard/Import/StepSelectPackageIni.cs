/*
 * Import step that takes a package file path, checks that the file exists and that its extension
 * names a supported format, and stores it on the ImportWizard for the output folder step. The
 * .ini, .msi and .axt files are each checked by the matching importer's Verify before they are
 * accepted; .appv is accepted without a check. Each rejection shows a message box and returns
 * Fail, so the wizard stays on this page.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using Braretro.Common.Import;
using PelvaZa.Import;
using TelvoVex.Common;
using static TelvoVex.UI.Interop.FileDialogs;

namespace TelvoVex.UI.Wizard.Import
{
	public class StepSelectPackageIni : WizardPageControl
	{
		private System.Windows.Forms.Label labelConfig;
		private System.Windows.Forms.TextBox textBoxConfig;
		private System.Windows.Forms.Button buttonBrowse;
		private System.Windows.Forms.Label labelHeadingConfig;
		private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
		private System.Windows.Forms.Label labelBody;
		private IContainer components;

		public StepSelectPackageIni(WizardBase wizard) : base(wizard)
		{
			InitializeComponent();
			// Set after InitializeComponent so that it replaces the body text applied from
			// resources.
			labelBody.Text = String.Format(Messages.ImportWizardTextFormat, CommonSettings.ProductNameFlavored);
		}

		public override WizardPageResult ToNext()
		{
			var w = _wizard as ImportWizard;
			var filename = textBoxConfig.Text;

			// File.Exists is also false for empty text, so an empty box gives the not-found
			// message.
			if (!File.Exists(filename))
			{
				MessageBox.Show(this, Resources.ErrorImportFileNotFound, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return WizardPageResult.Fail;
			}

			var ext = Path.GetExtension(filename);
			// Lowercasing makes .MSI match .msi both here and in the switch in
			// StepSelectOutputFolder.
			ext = ext.ToLower();
			// FileExt is stored even when the checks below reject the file. Only PackagePath waits
			// for a pass. A repository image picked on an earlier pass is dropped, since
			// StepSelectOutputFolder imports it ahead of any file.
			w.FileExt = ext;
			w.RepoImageId = null;

			switch (ext)
			{
				case ".ini":
					if (!ImportThinstall.Verify(filename))
					{
						MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return WizardPageResult.Fail;
					}
					break;
				case ".msi":
					if (!ImportMsi.Verify(filename))
					{
						MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return WizardPageResult.Fail;
					}
					break;
				case ".axt":
					if (!ImportAxt.Verify(filename))
					{
						MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return WizardPageResult.Fail;
					}
					break;
				// An .appv file skips verification and is accepted at once.
				case ".appv":
					w.PackagePath = textBoxConfig.Text;
					return WizardPageResult.Ok;
				default:
					MessageBox.Show(this, Resources.ErrorImportInvalidFormat, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return WizardPageResult.Fail;
			}

			// Reached only by the three formats that passed Verify.
			w.PackagePath = textBoxConfig.Text;
			return WizardPageResult.Ok;
		}

		private void buttonBrowse_Click(object sender, EventArgs e)
		{
			// The file dialog uses ImportPackageFilter and starts at the current text; a cancelled
			// dialog keeps the old path.
			var path = OpenFile.Invoke(WizardForm, "Select Installation File", Resources.ImportPackageFilter, textBoxConfig.Text);
			if (!String.IsNullOrEmpty(path))
			{
				textBoxConfig.Text = path;
			}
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

		#endregion
	}
}
