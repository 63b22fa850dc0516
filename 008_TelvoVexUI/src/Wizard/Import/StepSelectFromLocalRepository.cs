/*
 * Lists the container images found on this machine in a grid, lets the user narrow the list by a
 * substring search, and passes the chosen image name and the prefab choice to the import wizard.
 * On Load, the image names are fetched on a worker thread through delegate BeginInvoke while a
 * modal progress dialog tracks the IAsyncResult. The names then go into a one-column DataTable
 * bound to the grid. The search box filters that table's DefaultView, so it relies on Load having
 * set the DataSource first, and ToNext reads the grid's current row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;

using Braretro.Common.Utility;
using TelvoVex.Common.Container;

namespace TelvoVex.UI.Wizard.Import
{
	public class StepSelectFromLocalRepository : WizardPageControl
	{
		private System.Windows.Forms.Label labelHeadingConfig;
		private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
		private System.Windows.Forms.Label labelBody;
		private System.Windows.Forms.TextBox searchTextBox;
		private System.Windows.Forms.Label labelSearch;
		private System.Windows.Forms.CheckBox isPrefab;
		private System.Windows.Forms.DataGridView dataGridView;
		private System.Windows.Forms.DataGridViewTextBoxColumn imageId;
		private IContainer components;

		public StepSelectFromLocalRepository(WizardBase wizard) : base(wizard)
		{
			InitializeComponent();
		}


		/// <summary>
		/// Runs on the control's Load event, which InitializeComponent wires up.
		/// </summary>
		private void SelectFromLocalRepository_Load(object sender, EventArgs e)
		{
			Progress progress = new Progress(true);
			progress.CurrentAction = "Loading images...";

			using (var dlg = new FormProgressMini(progress, false, false, false))
			{
				Func<IEnumerable<string>> getAllLocalImageNames = () =>
				{
					return ContainerUtil.GetAllLocalImageNames();
				};

				// The lookup runs on a thread-pool thread, and the dialog is handed the
				// IAsyncResult so it can follow the call while ShowDialog keeps the page modal.
				IAsyncResult asyncResult = getAllLocalImageNames.BeginInvoke(null, null);
				dlg.AsyncResult = asyncResult;
				dlg.ShowDialog(this);

				// EndInvoke waits if the call is still running and rethrows any exception the
				// lookup raised.
				var imageNames = getAllLocalImageNames.EndInvoke(asyncResult);

				var d = new DataTable();
				// The name "imageId" must match the grid column's DataPropertyName and the column
				// named in the RowFilter expression.
				d.Columns.Add(new DataColumn("imageId", typeof(string)));

				foreach (var imageName in imageNames)
				{
					var r = d.NewRow();
					r.ItemArray = new object[] { imageName };
					d.Rows.Add(r);
				}

				dataGridView.DataSource = d;
			}
		}

		/// <summary>
		/// An empty box clears the filter; otherwise only rows whose imageId contains the text are
		/// kept, e.g. typing ab gives imageId LIKE '%ab%'.
		/// </summary>
		private void searchTextBox_TextChanged(object sender, EventArgs e)
		{
			if (String.IsNullOrEmpty(this.searchTextBox.Text))
			{
				((DataTable)this.dataGridView.DataSource).DefaultView.RowFilter = null;
				return;
			}

			((DataTable)this.dataGridView.DataSource).DefaultView.RowFilter = string.Format("imageId LIKE '%{0}%'", EscapeLikeValue(this.searchTextBox.Text));
		}

		/// <summary>
		/// Makes text literal inside a DataView LIKE pattern: the wildcards % and * and the
		/// brackets are each wrapped in brackets, and a single quote is doubled so it cannot close
		/// the string literal; e.g. a%b'c becomes a[%]b''c.
		/// </summary>
		private static string EscapeLikeValue(string value)
		{
			var sb = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				switch (c)
				{
					case '[':
					case ']':
					case '%':
					case '*':
						sb.Append('[').Append(c).Append(']');
						break;
					case '\'':
						sb.Append("''");
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// With no current row it returns Fail and the wizard stays on this page; otherwise the
		/// image name and the prefab flag are stored on the wizard, which is cast to ImportWizard.
		/// </summary>
		public override WizardPageResult ToNext()
		{
			var row = this.dataGridView.CurrentRow;

			if (row == null)
				return WizardPageResult.Fail;

			// Cell 0 is the grid's only column, the image name.
			var id = row.Cells[0].Value as string;

			((ImportWizard)_wizard).RepoImageId = id;
			((ImportWizard)_wizard).IsPrefab = this.isPrefab.Checked;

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepSelectFromLocalRepository));
			this.labelHeadingConfig = new System.Windows.Forms.Label();
			this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
			this.labelBody = new System.Windows.Forms.Label();
			this.searchTextBox = new System.Windows.Forms.TextBox();
			this.labelSearch = new System.Windows.Forms.Label();
			this.isPrefab = new System.Windows.Forms.CheckBox();
			this.dataGridView = new System.Windows.Forms.DataGridView();
			this.imageId = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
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
			// searchTextBox
			// 
			resources.ApplyResources(this.searchTextBox, "searchTextBox");
			this.searchTextBox.Name = "searchTextBox";
			this.searchTextBox.TextChanged += new System.EventHandler(this.searchTextBox_TextChanged);
			// 
			// labelSearch
			// 
			resources.ApplyResources(this.labelSearch, "labelSearch");
			this.labelSearch.Name = "labelSearch";
			// 
			// isPrefab
			// 
			resources.ApplyResources(this.isPrefab, "isPrefab");
			this.isPrefab.Name = "isPrefab";
			this.isPrefab.UseVisualStyleBackColor = true;
			// 
			// dataGridView
			// 
			this.dataGridView.AllowUserToAddRows = false;
			this.dataGridView.AllowUserToDeleteRows = false;
			this.dataGridView.AllowUserToResizeColumns = false;
			this.dataGridView.AllowUserToResizeRows = false;
			resources.ApplyResources(this.dataGridView, "dataGridView");
			this.dataGridView.BackgroundColor = System.Drawing.Color.White;
			this.dataGridView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.imageId});
			this.dataGridView.MultiSelect = false;
			this.dataGridView.Name = "dataGridView";
			this.dataGridView.ReadOnly = true;
			this.dataGridView.RowHeadersVisible = false;
			this.dataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			// 
			// imageId
			// 
			this.imageId.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.imageId.DataPropertyName = "imageId";
			resources.ApplyResources(this.imageId, "imageId");
			this.imageId.Name = "imageId";
			this.imageId.ReadOnly = true;
			this.imageId.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			// 
			// StepSelectFromLocalRepository
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.dataGridView);
			this.Controls.Add(this.isPrefab);
			this.Controls.Add(this.searchTextBox);
			this.Controls.Add(this.labelSearch);
			this.Controls.Add(this.labelBody);
			this.Controls.Add(this.labelHeadingConfig);
			this.Controls.Add(this.pictureBoxBeforeSnapshot);
			this.Name = "StepSelectFromLocalRepository";
			this.Load += new System.EventHandler(this.SelectFromLocalRepository_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
