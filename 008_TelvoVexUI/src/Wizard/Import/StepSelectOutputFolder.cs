/*
 * Final import step: it takes an output folder, creates it, runs the chosen import behind a
 * progress dialog, and then sets NextPage to the success page or the failure page. The import is
 * chosen from the repository image id or from the file extension that earlier steps stored on the
 * ImportWizardBase, and a non-empty image id wins. The work starts through delegate BeginInvoke,
 * the dialog tracks the IAsyncResult, and EndInvoke returns the boolean result. NextSuccess and
 * NextFailure must be set before ToNext runs.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using Braretro.Common.Utility;
using Braretro.Common.Import;
using PelvaZa.Import;
using TelvoVex.Common;
using TelvoVex.UI.Import;
using static TelvoVex.UI.Interop.FileDialogs;

namespace TelvoVex.UI.Wizard.Import
{
	public class StepSelectOutputFolder : WizardPageControl
	{
		private System.Windows.Forms.Label labelOutput;
		private System.Windows.Forms.TextBox textBoxOutput;
		private System.Windows.Forms.Button buttonBrowse;
		private System.Windows.Forms.Label labelHeadingSnapshot;
		private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
		private System.Windows.Forms.Label labelBody;
		private IContainer components;

		/// <summary>
		/// Pages chosen once the import finishes; they are set through NextSuccess and NextFailure.
		/// </summary>
		WizardPageControl _pageFailure;
		WizardPageControl _pageSuccess;

		public WizardPageControl NextFailure
		{
			get { return _pageFailure; }
			set { _pageFailure = value; }
		}

		public WizardPageControl NextSuccess
		{
			get { return _pageSuccess; }
			set { _pageSuccess = value; }
		}

		public StepSelectOutputFolder(WizardBase wizard)
			: base(wizard)
		{
			InitializeComponent();

			// always set this to something to prevent exceptions
			NextPage = new WizardPageControl();
		}

		/// <summary>
		/// No setup happens when the step begins; it only reports Ok.
		/// </summary>
		public override WizardPageResult BeginStep()
		{
			return WizardPageResult.Ok;
		}

		public override WizardPageResult ToNext()
		{
			var wizard = _wizard as ImportWizardBase;
			try
			{
				// CreateDirectory also succeeds when the folder already exists; any failure, such
				// as an empty path, shows an error and keeps the user on this page.
				Directory.CreateDirectory(textBoxOutput.Text);
			}
			catch (Exception ex)
			{
				ErrorDialog.ShowFormat(this, Resources.DirectoryCreationErrorFormat, ex, MessageBoxIcon.Error);
				return WizardPageResult.Fail;
			}

			try
			{
				// Make sure we refresh config in case any changes were made by the user!
				wizard.App.Config.Reset();
				var progress = new Progress();
				progress.SetPhaseCount(6);
				DoImportDelegate import = null;
				ImportImage.DoImportImageDelegate importImage = null;

				// A non-empty RepoImageId selects the image import, and the file extension is then
				// ignored.
				if (!string.IsNullOrEmpty(wizard.RepoImageId))
				{
					importImage = ImportImage.DoImport;
				}
				else
				{
					// The extension arrives already lowercased from StepSelectPackageIni; an
					// unknown one throws into the outer catch and is reported as a project import
					// error.
					switch (wizard.FileExt)
					{
						case ".ini":
							import = ImportThinstall.DoImport;
							break;
						case ".msi":
							import = ImportMsi.DoImport;
							break;
						case ".axt":
							import = ImportAxt.DoImport;
							break;
						case ".appv":
							import = ImportAppV.DoImport;
							break;
						default:
							throw new Exception(Resources.ErrorImportInvalidFormat);
					}
				}

				IAsyncResult asyncResult;
				// The dialog is disposed once it closes, and the result is collected after the
				// using block.
				using (var dlg = new FormProgress(progress, true))
				{
					if (import != null)
					{
						asyncResult = import.BeginInvoke(wizard.App.Config, wizard.PackagePath, textBoxOutput.Text, progress, null, null);
					}
					else
					{
						asyncResult = importImage.BeginInvoke(wizard.App.Config, wizard.RepoImageId, textBoxOutput.Text, wizard.IsPrefab, progress, null, null);
					}
					
					dlg.AsyncResult = asyncResult;
					dlg.ShowDialog(this);
				}

				bool result;

				// The delegate that began the work must also end it; EndInvoke rethrows a worker
				// exception, which the outer catch reports.
				if (import != null)

					result = import.EndInvoke(asyncResult);
				else
					result = importImage.EndInvoke(asyncResult);

				// A false result still returns Ok, so the wizard moves on to the failure page
				// rather than staying here.
				if (result)
				{
					NextPage = _pageSuccess;
				}
				else
				{
					NextPage = _pageFailure;
				}
			}
			catch (Exception ex)
			{
				ErrorDialog.ShowFormat(this, Resources.ProjectImportErrorFormat, ex, MessageBoxIcon.Error);
				return WizardPageResult.Fail;
			}

			return WizardPageResult.Ok;
		}

		/// <summary>
		/// The folder picker opens at the current text, and a cancelled dialog that returns null or
		/// empty leaves the text unchanged.
		/// </summary>
		private void buttonBrowse_Click(object sender, EventArgs e)
		{
			var path = OpenFolder.Invoke(WizardForm, null, textBoxOutput.Text);
			if (!String.IsNullOrEmpty(path))
			{
				textBoxOutput.Text = path;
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
			this.labelHeadingSnapshot.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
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

		#endregion
	}
}
