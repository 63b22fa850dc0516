namespace TelvoVex.UI
{
    partial class FormSqlHelper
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSqlHelper));
            this.richTextBoxCSharp = new System.Windows.Forms.RichTextBox();
            this.richTextBoxDevFiles = new System.Windows.Forms.RichTextBox();
            this.labelDevFiles = new System.Windows.Forms.Label();
            this.pictureBoxDevFiles = new System.Windows.Forms.PictureBox();
            this.labelAttachDBFilename = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageCSharp = new System.Windows.Forms.TabPage();
            this.tabPageVBNet = new System.Windows.Forms.TabPage();
            this.richTextBoxVBNet = new System.Windows.Forms.RichTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDevFiles)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabPageCSharp.SuspendLayout();
            this.tabPageVBNet.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextBoxCSharp
            // 
            this.richTextBoxCSharp.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.richTextBoxCSharp, "richTextBoxCSharp");
            this.richTextBoxCSharp.Name = "richTextBoxCSharp";
            this.richTextBoxCSharp.ReadOnly = true;
            // 
            // richTextBoxDevFiles
            // 
            this.richTextBoxDevFiles.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.richTextBoxDevFiles, "richTextBoxDevFiles");
            this.richTextBoxDevFiles.Name = "richTextBoxDevFiles";
            this.richTextBoxDevFiles.ReadOnly = true;
            // 
            // labelDevFiles
            // 
            resources.ApplyResources(this.labelDevFiles, "labelDevFiles");
            this.labelDevFiles.Name = "labelDevFiles";
            // 
            // pictureBoxDevFiles
            // 
            resources.ApplyResources(this.pictureBoxDevFiles, "pictureBoxDevFiles");
            this.pictureBoxDevFiles.Name = "pictureBoxDevFiles";
            this.pictureBoxDevFiles.TabStop = false;
            // 
            // labelAttachDBFilename
            // 
            resources.ApplyResources(this.labelAttachDBFilename, "labelAttachDBFilename");
            this.labelAttachDBFilename.Name = "labelAttachDBFilename";
            // 
            // comboBox1
            // 
            resources.ApplyResources(this.comboBox1, "comboBox1");
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Name = "comboBox1";
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPageCSharp);
            this.tabControl1.Controls.Add(this.tabPageVBNet);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabPageCSharp
            // 
            this.tabPageCSharp.Controls.Add(this.richTextBoxCSharp);
            resources.ApplyResources(this.tabPageCSharp, "tabPageCSharp");
            this.tabPageCSharp.Name = "tabPageCSharp";
            this.tabPageCSharp.UseVisualStyleBackColor = true;
            // 
            // tabPageVBNet
            // 
            this.tabPageVBNet.Controls.Add(this.richTextBoxVBNet);
            resources.ApplyResources(this.tabPageVBNet, "tabPageVBNet");
            this.tabPageVBNet.Name = "tabPageVBNet";
            this.tabPageVBNet.UseVisualStyleBackColor = true;
            // 
            // richTextBoxVBNet
            // 
            this.richTextBoxVBNet.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.richTextBoxVBNet, "richTextBoxVBNet");
            this.richTextBoxVBNet.Name = "richTextBoxVBNet";
            this.richTextBoxVBNet.ReadOnly = true;
            // 
            // FormSqlHelper
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.labelAttachDBFilename);
            this.Controls.Add(this.richTextBoxDevFiles);
            this.Controls.Add(this.labelDevFiles);
            this.Controls.Add(this.pictureBoxDevFiles);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSqlHelper";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormSqlHelper_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDevFiles)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPageCSharp.ResumeLayout(false);
            this.tabPageVBNet.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.RichTextBox richTextBoxCSharp;
        private System.Windows.Forms.RichTextBox richTextBoxDevFiles;
        private System.Windows.Forms.Label labelDevFiles;
        private System.Windows.Forms.PictureBox pictureBoxDevFiles;
        private System.Windows.Forms.Label labelAttachDBFilename;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageCSharp;
        private System.Windows.Forms.TabPage tabPageVBNet;
        private System.Windows.Forms.RichTextBox richTextBoxVBNet;
    }
}
