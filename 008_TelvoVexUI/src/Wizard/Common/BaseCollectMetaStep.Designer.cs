namespace TelvoVex.UI.Wizard.Common
{
    partial class BaseCollectMetaStep
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label label4;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BaseCollectMetaStep));
            this.image = new System.Windows.Forms.PictureBox();
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.name = new System.Windows.Forms.TextBox();
            this.release = new System.Windows.Forms.TextBox();
            this.labl2 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.textBoxNamespace = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.mergeLayers = new System.Windows.Forms.CheckBox();
            this.serverLink = new System.Windows.Forms.LinkLabel();
            this.layersGrid = new System.Windows.Forms.DataGridView();
            this.includeDataGridViewCheckBoxColumn = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.LayerName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.namespaceDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.nameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.releaseDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.layerDataItemBindingSource = new System.Windows.Forms.BindingSource(this.components);
            label4 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.image)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layersGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layerDataItemBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(173, 201);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(43, 15);
            label4.TabIndex = 13;
            label4.Text = "Layers:";
            // 
            // image
            // 
            this.image.Image = ((System.Drawing.Image)(resources.GetObject("image.Image")));
            this.image.InitialImage = null;
            this.image.Location = new System.Drawing.Point(13, 18);
            this.image.Name = "image";
            this.image.Size = new System.Drawing.Size(149, 148);
            this.image.TabIndex = 0;
            this.image.TabStop = false;
            // 
            // labelHeadingConfig
            // 
            this.labelHeadingConfig.AutoSize = true;
            this.labelHeadingConfig.Font = new System.Drawing.Font("Segoe UI", 15F);
            this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(0, 110, 157);
            this.labelHeadingConfig.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelHeadingConfig.Location = new System.Drawing.Point(171, 18);
            this.labelHeadingConfig.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
            this.labelHeadingConfig.Name = "labelHeadingConfig";
            this.labelHeadingConfig.Size = new System.Drawing.Size(161, 28);
            this.labelHeadingConfig.TabIndex = 0;
            this.labelHeadingConfig.Text = "Image properties";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(173, 128);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(42, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Name:";
            // 
            // name
            // 
            this.name.Location = new System.Drawing.Point(253, 125);
            this.name.Name = "name";
            this.name.Size = new System.Drawing.Size(500, 23);
            this.name.TabIndex = 1;
            this.name.TextChanged += new System.EventHandler(this._TextChanged);
            this.name.Validating += new System.ComponentModel.CancelEventHandler(this.name_Validating);
            // 
            // release
            // 
            this.release.Location = new System.Drawing.Point(253, 154);
            this.release.Name = "release";
            this.release.Size = new System.Drawing.Size(500, 23);
            this.release.TabIndex = 2;
            this.release.TextChanged += new System.EventHandler(this._TextChanged);
            this.release.Validating += new System.ComponentModel.CancelEventHandler(this.tag_Validating);
            // 
            // labl2
            // 
            this.labl2.AutoSize = true;
            this.labl2.Location = new System.Drawing.Point(173, 157);
            this.labl2.Name = "labl2";
            this.labl2.Size = new System.Drawing.Size(49, 15);
            this.labl2.TabIndex = 3;
            this.labl2.Text = "Release:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(173, 61);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(230, 15);
            this.label2.TabIndex = 5;
            this.label2.Text = "Please provide the image metadata below.";
            // 
            // errorProvider
            // 
            this.errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errorProvider.ContainerControl = this;
            // 
            // textBoxNamespace
            // 
            this.textBoxNamespace.Location = new System.Drawing.Point(253, 96);
            this.textBoxNamespace.Name = "textBoxNamespace";
            this.textBoxNamespace.Size = new System.Drawing.Size(500, 23);
            this.textBoxNamespace.TabIndex = 0;
            this.textBoxNamespace.TextChanged += new System.EventHandler(this._TextChanged);
            this.textBoxNamespace.Validating += new System.ComponentModel.CancelEventHandler(this.namespace_Validating);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(173, 100);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(72, 15);
            this.label3.TabIndex = 7;
            this.label3.Text = "Namespace:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label5.Location = new System.Drawing.Point(250, 180);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(132, 15);
            this.label5.TabIndex = 9;
            this.label5.Text = "(Examples: 2.5, 2012 R2)";
            // 
            // mergeLayers
            // 
            this.mergeLayers.AutoSize = true;
            this.mergeLayers.Checked = true;
            this.mergeLayers.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mergeLayers.Location = new System.Drawing.Point(253, 331);
            this.mergeLayers.Name = "mergeLayers";
            this.mergeLayers.Size = new System.Drawing.Size(152, 19);
            this.mergeLayers.TabIndex = 10;
            this.mergeLayers.Text = "Merge layers on publish";
            this.mergeLayers.UseVisualStyleBackColor = true;
            this.mergeLayers.CheckedChanged += new System.EventHandler(this.mergeLayers_CheckedChanged);
            // 
            // serverLink
            // 
            this.serverLink.AutoSize = true;
            this.serverLink.LinkArea = new System.Windows.Forms.LinkArea(19, 6);
            this.serverLink.Location = new System.Drawing.Point(401, 61);
            this.serverLink.Name = "serverLink";
            this.serverLink.Size = new System.Drawing.Size(154, 21);
            this.serverLink.TabIndex = 11;
            this.serverLink.TabStop = true;
            this.serverLink.Text = "Publishing to XYZ (change).";
            this.serverLink.UseCompatibleTextRendering = true;
            this.serverLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.serverLink_LinkClicked);
            // 
            // layersGrid
            // 
            this.layersGrid.AllowUserToAddRows = false;
            this.layersGrid.AllowUserToDeleteRows = false;
            this.layersGrid.AllowUserToResizeRows = false;
            this.layersGrid.AutoGenerateColumns = false;
            this.layersGrid.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            this.layersGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.layersGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.includeDataGridViewCheckBoxColumn,
            this.LayerName,
            this.namespaceDataGridViewTextBoxColumn,
            this.nameDataGridViewTextBoxColumn,
            this.releaseDataGridViewTextBoxColumn});
            this.layersGrid.DataSource = this.layerDataItemBindingSource;
            this.layersGrid.Location = new System.Drawing.Point(253, 201);
            this.layersGrid.MultiSelect = false;
            this.layersGrid.Name = "layersGrid";
            this.layersGrid.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            this.layersGrid.RowHeadersVisible = false;
            this.layersGrid.Size = new System.Drawing.Size(500, 124);
            this.layersGrid.TabIndex = 12;
            this.layersGrid.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.layersGrid_CellValidating);
            this.layersGrid.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.layersGrid_CellValueChanged);
            // 
            // includeDataGridViewCheckBoxColumn
            // 
            this.includeDataGridViewCheckBoxColumn.DataPropertyName = "Include";
            this.includeDataGridViewCheckBoxColumn.HeaderText = "Include";
            this.includeDataGridViewCheckBoxColumn.Name = "includeDataGridViewCheckBoxColumn";
            this.includeDataGridViewCheckBoxColumn.Width = 60;
            // 
            // LayerName
            // 
            this.LayerName.DataPropertyName = "LayerName";
            this.LayerName.HeaderText = "Layer";
            this.LayerName.Name = "LayerName";
            this.LayerName.ReadOnly = true;
            // 
            // namespaceDataGridViewTextBoxColumn
            // 
            this.namespaceDataGridViewTextBoxColumn.DataPropertyName = "Namespace";
            this.namespaceDataGridViewTextBoxColumn.HeaderText = "Namespace";
            this.namespaceDataGridViewTextBoxColumn.Name = "namespaceDataGridViewTextBoxColumn";
            // 
            // nameDataGridViewTextBoxColumn
            // 
            this.nameDataGridViewTextBoxColumn.DataPropertyName = "Name";
            this.nameDataGridViewTextBoxColumn.HeaderText = "Name";
            this.nameDataGridViewTextBoxColumn.Name = "nameDataGridViewTextBoxColumn";
            this.nameDataGridViewTextBoxColumn.Width = 150;
            // 
            // releaseDataGridViewTextBoxColumn
            // 
            this.releaseDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.releaseDataGridViewTextBoxColumn.DataPropertyName = "Release";
            this.releaseDataGridViewTextBoxColumn.HeaderText = "Release";
            this.releaseDataGridViewTextBoxColumn.Name = "releaseDataGridViewTextBoxColumn";
            // 
            // layerDataItemBindingSource
            // 
            this.layerDataItemBindingSource.DataSource = typeof(BaseCollectMetaStep.LayerDataItem);
            // 
            // BaseCollectMetaStep
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(label4);
            this.Controls.Add(this.layersGrid);
            this.Controls.Add(this.serverLink);
            this.Controls.Add(this.mergeLayers);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxNamespace);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.release);
            this.Controls.Add(this.labl2);
            this.Controls.Add(this.name);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.image);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "BaseCollectMetaStep";
            this.Size = new System.Drawing.Size(833, 425);
            ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layersGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layerDataItemBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.PictureBox image;
        private System.Windows.Forms.Label labelHeadingConfig;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox name;
        private System.Windows.Forms.TextBox release;
        private System.Windows.Forms.Label labl2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxNamespace;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.CheckBox mergeLayers;
        private System.Windows.Forms.LinkLabel serverLink;
        private System.Windows.Forms.DataGridView layersGrid;
        private System.Windows.Forms.BindingSource layerDataItemBindingSource;
        private System.Windows.Forms.DataGridViewCheckBoxColumn includeDataGridViewCheckBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn LayerName;
        private System.Windows.Forms.DataGridViewTextBoxColumn namespaceDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn nameDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn releaseDataGridViewTextBoxColumn;
    }
}
