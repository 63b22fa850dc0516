/*
 * Dialog that edits the names of child-process exceptions held by a ChildProcessVirtualization.
 * Load wraps each exception name in a NameWrapper row. Add and Remove change only the binding
 * source. OK rebuilds the exception list from the rows, so nothing reaches the object on Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
	public class FormExceptionList : Form
	{
		private ChildProcessVirtualization _childProcVirtualization;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonXCancel;
		private System.Windows.Forms.Button buttonXOK;
		private System.Windows.Forms.Label labelDesc;
		private System.Windows.Forms.BindingSource exceptionsBindingSource;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.DataGridView dataGridView;
		private System.Windows.Forms.DataGridViewTextBoxColumn nameDataGridViewTextBoxColumn;

		public FormExceptionList(ChildProcessVirtualization childProcVirtualization)
		{
			InitializeComponent();
			
			_childProcVirtualization = childProcVirtualization;

			Text = CommonSettings.ProductNameFlavored + TelvoVex.UI.Resources.DialogTitleSeparator + TelvoVex.UI.Resources.ChildProcExceptions;
		}

		private void FormExceptionList_Load(object sender, EventArgs e)
		{
			foreach (ChildProcessException exception in _childProcVirtualization.Exceptions)
			{
				exceptionsBindingSource.Add(new NameWrapper(exception.Name));
			}
		}

		private void buttonXOK_Click(object sender, EventArgs e)
		{
			// The exception list is rebuilt from scratch, so removed rows disappear. Duplicate
			// names are added again as they stand.
			_childProcVirtualization.Clear();

			foreach (DataGridViewRow row in dataGridView.Rows)
			{
				NameWrapper rowval = (NameWrapper)row.DataBoundItem;

				// Rows left with a null or empty name, such as an added row never typed into, are
				// dropped instead of becoming exceptions.
				if (!string.IsNullOrEmpty(rowval.Name))
				{
					_childProcVirtualization.AddException(new ChildProcessException(rowval.Name));
				}
			}
		}

		private void buttonAdd_Click(object sender, EventArgs e)
		{
			// The grid does not allow adding rows itself, so new entries come only from here.
			exceptionsBindingSource.Add(new NameWrapper());
			dataGridView.Update();
			dataGridView.Select();
		}

		private void buttonRemove_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow row in dataGridView.SelectedRows)
			{
				exceptionsBindingSource.Remove(row.DataBoundItem);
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormExceptionList));
			buttonXCancel = new System.Windows.Forms.Button();
			buttonXOK = new System.Windows.Forms.Button();
			labelDesc = new System.Windows.Forms.Label();
			exceptionsBindingSource = new System.Windows.Forms.BindingSource(components);
			buttonAdd = new System.Windows.Forms.Button();
			buttonRemove = new System.Windows.Forms.Button();
			dataGridView = new System.Windows.Forms.DataGridView();
			nameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)exceptionsBindingSource).BeginInit();
			((System.ComponentModel.ISupportInitialize)dataGridView).BeginInit();
			SuspendLayout();

			//
			// buttonXCancel
			//
			buttonXCancel.AccessibleRole = AccessibleRole.PushButton;
			resources.ApplyResources(buttonXCancel, "buttonXCancel");
			buttonXCancel.DialogResult = DialogResult.Cancel;
			buttonXCancel.Name = "buttonXCancel";

			//
			// buttonXOK
			//
			buttonXOK.AccessibleRole = AccessibleRole.PushButton;
			resources.ApplyResources(buttonXOK, "buttonXOK");
			buttonXOK.DialogResult = DialogResult.OK;
			buttonXOK.Name = "buttonXOK";
			buttonXOK.Click += new System.EventHandler(buttonXOK_Click);

			//
			// labelDesc
			//
			resources.ApplyResources(labelDesc, "labelDesc");
			labelDesc.Name = "labelDesc";

			//
			// exceptionsBindingSource
			//
			exceptionsBindingSource.AllowNew = true;
			exceptionsBindingSource.DataSource = typeof(NameWrapper);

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
				nameDataGridViewTextBoxColumn});
			dataGridView.DataSource = exceptionsBindingSource;
			dataGridView.Name = "dataGridView";
			dataGridView.RowHeadersVisible = false;
			dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

			//
			// nameDataGridViewTextBoxColumn
			//
			nameDataGridViewTextBoxColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			nameDataGridViewTextBoxColumn.DataPropertyName = "Name";
			resources.ApplyResources(nameDataGridViewTextBoxColumn, "nameDataGridViewTextBoxColumn");
			nameDataGridViewTextBoxColumn.Name = "nameDataGridViewTextBoxColumn";

			//
			// FormExceptionList
			//
			AcceptButton = buttonXOK;
			resources.ApplyResources(this, "$this");
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = buttonXCancel;
			Controls.Add(dataGridView);
			Controls.Add(buttonRemove);
			Controls.Add(buttonAdd);
			Controls.Add(labelDesc);
			Controls.Add(buttonXCancel);
			Controls.Add(buttonXOK);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FormExceptionList";
			Load += new System.EventHandler(FormExceptionList_Load);
			((System.ComponentModel.ISupportInitialize)exceptionsBindingSource).EndInit();
			((System.ComponentModel.ISupportInitialize)dataGridView).EndInit();
			ResumeLayout(false);
		}
	}
}
