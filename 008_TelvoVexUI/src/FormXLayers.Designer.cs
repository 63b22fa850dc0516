namespace TelvoVex.UI
{
	partial class FormXLayers
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormXLayers));
			this.buttonXCancel = new System.Windows.Forms.Button();
			this.buttonXOK = new System.Windows.Forms.Button();
			this.labelSvmSearchPattern = new System.Windows.Forms.Label();
			this.textBoxSvmSearchPattern = new System.Windows.Forms.TextBox();
			this.labelMainText = new System.Windows.Forms.Label();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.dataGridView = new System.Windows.Forms.DataGridView();
			this.nameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.xlayersBindingSource = new System.Windows.Forms.BindingSource(this.components);
			((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.xlayersBindingSource)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonXCancel
			// 
			this.buttonXCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			resources.ApplyResources(this.buttonXCancel, "buttonXCancel");
			this.buttonXCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonXCancel.Name = "buttonXCancel";
			// 
			// buttonXOK
			// 
			this.buttonXOK.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			resources.ApplyResources(this.buttonXOK, "buttonXOK");
			this.buttonXOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonXOK.Name = "buttonXOK";
			this.buttonXOK.Click += new System.EventHandler(this.buttonXOK_Click);
			// 
			// labelSvmSearchPattern
			// 
			resources.ApplyResources(this.labelSvmSearchPattern, "labelSvmSearchPattern");
			this.labelSvmSearchPattern.Name = "labelSvmSearchPattern";
			// 
			// textBoxSvmSearchPattern
			// 
			resources.ApplyResources(this.textBoxSvmSearchPattern, "textBoxSvmSearchPattern");
			this.textBoxSvmSearchPattern.Name = "textBoxSvmSearchPattern";
			// 
			// labelMainText
			// 
			resources.ApplyResources(this.labelMainText, "labelMainText");
			this.labelMainText.Name = "labelMainText";
			// 
			// buttonAdd
			// 
			this.buttonAdd.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			resources.ApplyResources(this.buttonAdd, "buttonAdd");
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// buttonRemove
			// 
			this.buttonRemove.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			resources.ApplyResources(this.buttonRemove, "buttonRemove");
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// dataGridView
			// 
			this.dataGridView.AllowUserToAddRows = false;
			this.dataGridView.AllowUserToDeleteRows = false;
			this.dataGridView.AllowUserToResizeColumns = false;
			this.dataGridView.AllowUserToResizeRows = false;
			resources.ApplyResources(this.dataGridView, "dataGridView");
			this.dataGridView.AutoGenerateColumns = false;
			this.dataGridView.BackgroundColor = System.Drawing.Color.White;
			this.dataGridView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.nameDataGridViewTextBoxColumn});
			this.dataGridView.DataSource = this.xlayersBindingSource;
			this.dataGridView.Name = "dataGridView";
			this.dataGridView.RowHeadersVisible = false;
			this.dataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			// 
			// nameDataGridViewTextBoxColumn
			// 
			this.nameDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.nameDataGridViewTextBoxColumn.DataPropertyName = "Name";
			resources.ApplyResources(this.nameDataGridViewTextBoxColumn, "nameDataGridViewTextBoxColumn");
			this.nameDataGridViewTextBoxColumn.Name = "nameDataGridViewTextBoxColumn";
			// 
			// xlayersBindingSource
			// 
			this.xlayersBindingSource.AllowNew = true;
			this.xlayersBindingSource.DataSource = typeof(NameWrapper);
			// 
			// FormXLayers
			// 
			this.AcceptButton = this.buttonXOK;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonXCancel;
			this.Controls.Add(this.dataGridView);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.labelMainText);
			this.Controls.Add(this.textBoxSvmSearchPattern);
			this.Controls.Add(this.labelSvmSearchPattern);
			this.Controls.Add(this.buttonXCancel);
			this.Controls.Add(this.buttonXOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormXLayers";
			this.Load += new System.EventHandler(this.FormXLayers_Load);
			((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.xlayersBindingSource)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Button buttonXCancel;
		private System.Windows.Forms.Button buttonXOK;
		private System.Windows.Forms.Label labelSvmSearchPattern;
		private System.Windows.Forms.TextBox textBoxSvmSearchPattern;
		private System.Windows.Forms.BindingSource xlayersBindingSource;
		private System.Windows.Forms.Label labelMainText;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button buttonRemove;
		private System.Windows.Forms.DataGridView dataGridView;
		private System.Windows.Forms.DataGridViewTextBoxColumn nameDataGridViewTextBoxColumn;
	}
}
