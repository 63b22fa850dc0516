/*
 * Dialog for editing a global isolation mode and a grid of environment variables. The constructor
 * stores the caller's collections and fills the combo lists. Load wraps each plain and extended
 * variable in an EnvVarDataSource, so grid edits change only the wrappers. The CellBeginEdit and
 * CellEndEdit handlers share _currentEditedName to spot a rename to "path". OK writes the global
 * mode, empties both collections and commits every remaining row into the extended collection.
 * Cancel commits nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
	public class FormEnvironmentVariables : Form
	{
		/// <summary>
		/// Caller-owned objects, held by reference. Only buttonXOK_Click changes them.
		/// </summary>
		private EnvironmentVariableCollection _environmentVariables;
		private EnvironmentVariableExGlobalSettings _environmentVariableExGlobalSettings;
		private EnvironmentVariableExCollection _environmentVariablesEx;

		/// <summary>
		/// Set only while a Name cell is being edited. Null otherwise, which tells CellEndEdit to
		/// do nothing.
		/// </summary>
		private string _currentEditedName;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonXOK;
		private System.Windows.Forms.Button buttonXCancel;
		private System.Windows.Forms.Label labelHeader;
		private System.Windows.Forms.BindingSource envVarBindingSource;
		private System.Windows.Forms.ComboBox comboGlobalIsolationMode;
		private System.Windows.Forms.Label labelGlobalIsolationMode;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.DataGridView dataGridView;
		private System.Windows.Forms.BindingSource isoBindingSource;
		private System.Windows.Forms.BindingSource mergeBindingSource;
		private System.Windows.Forms.DataGridViewTextBoxColumn nameDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn valueDataGridViewTextBoxColumn;
		private System.Windows.Forms.DataGridViewComboBoxColumn isolationModeDataGridViewComboBoxColumn;
		private System.Windows.Forms.DataGridViewComboBoxColumn mergeModeDataGridViewComboBoxColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn mergeStringDataGridViewTextBoxColumn;

		public FormEnvironmentVariables(EnvironmentVariableCollection environmentVariables,
		                                EnvironmentVariableExGlobalSettings environmentVariableExGlobalSettings,
		                                EnvironmentVariableExCollection environmentVariablesEx)
		{
			InitializeComponent();

			// These lists back the per-row IsolationMode and MergeMode combo columns. Rows may
			// pick Inherit, which the global combo below does not offer.
			isoBindingSource.Add(EnvironmentVariableExIsolationMode.Inherit);
			isoBindingSource.Add(EnvironmentVariableExIsolationMode.Full);
			isoBindingSource.Add(EnvironmentVariableExIsolationMode.WriteCopy);
			mergeBindingSource.Add(EnvironmentVariableExMergeMode.Replace);
			mergeBindingSource.Add(EnvironmentVariableExMergeMode.Append);
			mergeBindingSource.Add(EnvironmentVariableExMergeMode.Prepend);
			mergeBindingSource.Add(EnvironmentVariableExMergeMode.Host);

			_environmentVariables = environmentVariables;
			_environmentVariableExGlobalSettings = environmentVariableExGlobalSettings;
			_environmentVariablesEx = environmentVariablesEx;

			// The global combo offers only the two isolated modes. A stored Inherit setting is
			// shown as WriteCopy, so pressing OK writes WriteCopy back even if the user
			// changes nothing.
			comboGlobalIsolationMode.Items.Add(EnvironmentVariableExIsolationMode.Full);
			comboGlobalIsolationMode.Items.Add(EnvironmentVariableExIsolationMode.WriteCopy);
			comboGlobalIsolationMode.SelectedItem = (_environmentVariableExGlobalSettings.IsolationMode == EnvironmentVariableExIsolationMode.Inherit) ?
				EnvironmentVariableExIsolationMode.WriteCopy :
				_environmentVariableExGlobalSettings.IsolationMode;

			Text = CommonSettings.ProductNameFlavored + TelvoVex.UI.Resources.DialogTitleSeparator + TelvoVex.UI.Resources.EnvironmentVariables;
		}

		private void FormEnvironmentVariables_Load(object sender, EventArgs e)
		{
			// Plain variables are converted to the extended type and listed first, so they appear
			// above the extended ones.
			foreach (EnvironmentVariable envvar in _environmentVariables)
			{
				envVarBindingSource.Add(new EnvVarDataSource(EnvironmentVariableEx.From(envvar)));
			}

			foreach (EnvironmentVariableEx envvarEx in _environmentVariablesEx)
			{
				envVarBindingSource.Add(new EnvVarDataSource(envvarEx));
			}
		}

		private void dataGridView_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
		{
			// Reset on every edit, so an edit of another column can never reuse a name captured
			// earlier.
			_currentEditedName = null;

			if (dataGridView.Columns[e.ColumnIndex].DataPropertyName == "Name")
			{
				// If the cell holds no string, this stays null and the rename check is skipped.
				_currentEditedName = dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string;
			}
		}

		private void dataGridView_CellEndEdit(object sender, DataGridViewCellEventArgs e)
		{
			if (_currentEditedName != null)
			{
				// A null new name fails the "path" comparison, so clearing a name never applies
				// the defaults.
				string newEditedName = dataGridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string;

				// Defaults apply only when a row is renamed to "path" (any case) from a different
				// name. For example, "TEMP" to "Path" gets Prepend with ";", while "PATH" to
				// "Path" keeps the user's merge settings.
				if (!_currentEditedName.Equals(newEditedName, StringComparison.OrdinalIgnoreCase)
				   && "path".Equals(newEditedName, StringComparison.OrdinalIgnoreCase))
				{
					// The bound item is the wrapper. The new merge settings stay there until
					// CommitChanges runs on OK.
					EnvVarDataSource dataSource = (EnvVarDataSource)dataGridView.Rows[e.RowIndex].DataBoundItem;

					dataSource.MergeMode = EnvironmentVariableExMergeMode.Prepend;
					dataSource.MergeString = ";";
				}
			}
		}

		private void buttonAdd_Click(object sender, EventArgs e)
		{
			// The grid does not allow adding rows itself, so this is the only way to add one. The
			// new wrapper holds a fresh EnvironmentVariableEx.
			envVarBindingSource.Add(new EnvVarDataSource());
			dataGridView.Update();
			dataGridView.Select();
		}

		private void buttonRemove_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow row in dataGridView.SelectedRows)
			{
				// Removed wrappers are never committed, so their variables are absent from both
				// collections after OK.
				envVarBindingSource.Remove(row.DataBoundItem);
			}
		}

		private void buttonXOK_Click(object sender, EventArgs e)
		{
			_environmentVariableExGlobalSettings.IsolationMode = (EnvironmentVariableExIsolationMode)comboGlobalIsolationMode.SelectedItem;

			// After OK the plain collection is always empty. Every row, including those converted
			// from plain variables, goes into the extended collection in grid order.
			_environmentVariables.Clear();
			_environmentVariablesEx.Clear();

			foreach (DataGridViewRow row in dataGridView.Rows)
			{
				// CommitChanges copies the edited fields back into the wrapped object and returns
				// that same object.
				_environmentVariablesEx.Add(((EnvVarDataSource)row.DataBoundItem).CommitChanges());
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormEnvironmentVariables));
			buttonXOK = new System.Windows.Forms.Button();
			buttonXCancel = new System.Windows.Forms.Button();
			labelHeader = new System.Windows.Forms.Label();
			envVarBindingSource = new System.Windows.Forms.BindingSource(components);
			comboGlobalIsolationMode = new System.Windows.Forms.ComboBox();
			labelGlobalIsolationMode = new System.Windows.Forms.Label();
			buttonAdd = new System.Windows.Forms.Button();
			buttonRemove = new System.Windows.Forms.Button();
			dataGridView = new System.Windows.Forms.DataGridView();
			isoBindingSource = new System.Windows.Forms.BindingSource(components);
			mergeBindingSource = new System.Windows.Forms.BindingSource(components);
			nameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			valueDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			isolationModeDataGridViewComboBoxColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
			mergeModeDataGridViewComboBoxColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
			mergeStringDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)envVarBindingSource).BeginInit();
			((System.ComponentModel.ISupportInitialize)dataGridView).BeginInit();
			((System.ComponentModel.ISupportInitialize)isoBindingSource).BeginInit();
			((System.ComponentModel.ISupportInitialize)mergeBindingSource).BeginInit();
			SuspendLayout();

			//
			// buttonXOK
			//
			buttonXOK.AccessibleRole = AccessibleRole.PushButton;
			resources.ApplyResources(buttonXOK, "buttonXOK");
			buttonXOK.DialogResult = DialogResult.OK;
			buttonXOK.Name = "buttonXOK";
			buttonXOK.Click += new System.EventHandler(buttonXOK_Click);

			//
			// buttonXCancel
			//
			buttonXCancel.AccessibleRole = AccessibleRole.PushButton;
			resources.ApplyResources(buttonXCancel, "buttonXCancel");
			buttonXCancel.DialogResult = DialogResult.Cancel;
			buttonXCancel.Name = "buttonXCancel";

			//
			// labelHeader
			//
			resources.ApplyResources(labelHeader, "labelHeader");
			labelHeader.Name = "labelHeader";

			//
			// envVarBindingSource
			//
			envVarBindingSource.DataSource = typeof(EnvVarDataSource);

			//
			// comboGlobalIsolationMode
			//
			comboGlobalIsolationMode.DropDownStyle = ComboBoxStyle.DropDownList;
			comboGlobalIsolationMode.FormattingEnabled = true;
			resources.ApplyResources(comboGlobalIsolationMode, "comboGlobalIsolationMode");
			comboGlobalIsolationMode.Name = "comboGlobalIsolationMode";

			//
			// labelGlobalIsolationMode
			//
			resources.ApplyResources(labelGlobalIsolationMode, "labelGlobalIsolationMode");
			labelGlobalIsolationMode.Name = "labelGlobalIsolationMode";

			//
			// buttonAdd
			//
			buttonAdd.AccessibleRole = AccessibleRole.PushButton;
			resources.ApplyResources(buttonAdd, "buttonAdd");
			buttonAdd.Name = "buttonAdd";
			buttonAdd.Click += new System.EventHandler(buttonAdd_Click);

			//
			// buttonRemove
			//
			buttonRemove.AccessibleRole = AccessibleRole.PushButton;
			resources.ApplyResources(buttonRemove, "buttonRemove");
			buttonRemove.Name = "buttonRemove";
			buttonRemove.Click += new System.EventHandler(buttonRemove_Click);

			//
			// dataGridView
			//
			dataGridView.AllowUserToAddRows = false;
			dataGridView.AllowUserToDeleteRows = false;
			dataGridView.AllowUserToResizeRows = false;
			resources.ApplyResources(dataGridView, "dataGridView");
			dataGridView.AutoGenerateColumns = false;
			dataGridView.BackgroundColor = Color.White;
			dataGridView.BorderStyle = BorderStyle.Fixed3D;
			dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridView.Columns.AddRange(new DataGridViewColumn[] {
				nameDataGridViewTextBoxColumn,
				valueDataGridViewTextBoxColumn,
				isolationModeDataGridViewComboBoxColumn,
				mergeModeDataGridViewComboBoxColumn,
				mergeStringDataGridViewTextBoxColumn});
			dataGridView.DataSource = envVarBindingSource;
			dataGridView.Name = "dataGridView";
			dataGridView.RowHeadersVisible = false;
			dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dataGridView.CellBeginEdit += new DataGridViewCellCancelEventHandler(dataGridView_CellBeginEdit);
			dataGridView.CellEndEdit += new DataGridViewCellEventHandler(dataGridView_CellEndEdit);

			//
			// nameDataGridViewTextBoxColumn
			//
			nameDataGridViewTextBoxColumn.DataPropertyName = "Name";
			resources.ApplyResources(nameDataGridViewTextBoxColumn, "nameDataGridViewTextBoxColumn");
			nameDataGridViewTextBoxColumn.Name = "nameDataGridViewTextBoxColumn";

			//
			// valueDataGridViewTextBoxColumn
			//
			valueDataGridViewTextBoxColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			valueDataGridViewTextBoxColumn.DataPropertyName = "Value";
			resources.ApplyResources(valueDataGridViewTextBoxColumn, "valueDataGridViewTextBoxColumn");
			valueDataGridViewTextBoxColumn.Name = "valueDataGridViewTextBoxColumn";

			//
			// isolationModeDataGridViewComboBoxColumn
			//
			isolationModeDataGridViewComboBoxColumn.DataPropertyName = "IsolationMode";
			isolationModeDataGridViewComboBoxColumn.DataSource = isoBindingSource;
			isolationModeDataGridViewComboBoxColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;
			isolationModeDataGridViewComboBoxColumn.FlatStyle = FlatStyle.Flat;
			resources.ApplyResources(isolationModeDataGridViewComboBoxColumn, "isolationModeDataGridViewComboBoxColumn");
			isolationModeDataGridViewComboBoxColumn.Name = "isolationModeDataGridViewComboBoxColumn";
			isolationModeDataGridViewComboBoxColumn.Resizable = DataGridViewTriState.True;
			isolationModeDataGridViewComboBoxColumn.SortMode = DataGridViewColumnSortMode.Automatic;

			//
			// mergeModeDataGridViewComboBoxColumn
			//
			mergeModeDataGridViewComboBoxColumn.DataPropertyName = "MergeMode";
			mergeModeDataGridViewComboBoxColumn.DataSource = mergeBindingSource;
			mergeModeDataGridViewComboBoxColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;
			mergeModeDataGridViewComboBoxColumn.FlatStyle = FlatStyle.Flat;
			resources.ApplyResources(mergeModeDataGridViewComboBoxColumn, "mergeModeDataGridViewComboBoxColumn");
			mergeModeDataGridViewComboBoxColumn.Name = "mergeModeDataGridViewComboBoxColumn";
			mergeModeDataGridViewComboBoxColumn.Resizable = DataGridViewTriState.True;
			mergeModeDataGridViewComboBoxColumn.SortMode = DataGridViewColumnSortMode.Automatic;

			//
			// mergeStringDataGridViewTextBoxColumn
			//
			mergeStringDataGridViewTextBoxColumn.DataPropertyName = "MergeString";
			resources.ApplyResources(mergeStringDataGridViewTextBoxColumn, "mergeStringDataGridViewTextBoxColumn");
			mergeStringDataGridViewTextBoxColumn.Name = "mergeStringDataGridViewTextBoxColumn";

			//
			// FormEnvironmentVariables
			//
			AcceptButton = buttonXOK;
			resources.ApplyResources(this, "$this");
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = buttonXCancel;
			Controls.Add(dataGridView);
			Controls.Add(buttonRemove);
			Controls.Add(buttonAdd);
			Controls.Add(labelGlobalIsolationMode);
			Controls.Add(comboGlobalIsolationMode);
			Controls.Add(labelHeader);
			Controls.Add(buttonXCancel);
			Controls.Add(buttonXOK);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FormEnvironmentVariables";
			ShowIcon = false;
			ShowInTaskbar = false;
			Load += new System.EventHandler(FormEnvironmentVariables_Load);
			((System.ComponentModel.ISupportInitialize)envVarBindingSource).EndInit();
			((System.ComponentModel.ISupportInitialize)dataGridView).EndInit();
			((System.ComponentModel.ISupportInitialize)isoBindingSource).EndInit();
			((System.ComponentModel.ISupportInitialize)mergeBindingSource).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Editable copy of an EnvironmentVariableEx's fields for grid binding. SourceEnvVar is
		/// untouched until CommitChanges.
		/// </summary>
		public class EnvVarDataSource
		{
			public EnvironmentVariableEx SourceEnvVar { get; private set; }
			public string Name { get; set; }
			public string Value { get; set; }
			public EnvironmentVariableExIsolationMode IsolationMode { get; set; }
			public EnvironmentVariableExMergeMode MergeMode { get; set; }
			public string MergeString { get; set; }

			/// <summary>
			/// Used for rows added with the Add button.
			/// </summary>
			public EnvVarDataSource() :
				this(new EnvironmentVariableEx())
			{
			}

			public EnvVarDataSource(EnvironmentVariableEx envvar)
			{
				SourceEnvVar = envvar;
				Name = SourceEnvVar.Name;
				Value = SourceEnvVar.Value;
				IsolationMode = SourceEnvVar.IsolationMode;
				MergeMode = SourceEnvVar.MergeMode;
				MergeString = SourceEnvVar.MergeString;
			}

			/// <summary>
			/// Writes all five edited properties into SourceEnvVar and returns it, so the caller
			/// receives the original instance, updated.
			/// </summary>
			public EnvironmentVariableEx CommitChanges()
			{
				SourceEnvVar.Name = Name;
				SourceEnvVar.Value = Value;
				SourceEnvVar.IsolationMode = IsolationMode;
				SourceEnvVar.MergeMode = MergeMode;
				SourceEnvVar.MergeString = MergeString;

				return SourceEnvVar;
			}
		}
	}
}
