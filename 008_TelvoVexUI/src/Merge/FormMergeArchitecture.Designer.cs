namespace TelvoVex.UI.Merge
{
    partial class FormMergeArchitecture
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button buttonMerge;
        private System.Windows.Forms.Label labelPath;
        private System.Windows.Forms.TextBox textBoxMergePath;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Label labelHeading;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label labelArchitecture;
        private System.Windows.Forms.Button browse32;
        private System.Windows.Forms.TextBox textBoxPath32;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button browse64;
        private System.Windows.Forms.TextBox textBoxPath64;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMergeArchitecture));
            this.buttonMerge = new System.Windows.Forms.Button();
            this.labelPath = new System.Windows.Forms.Label();
            this.textBoxMergePath = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelHeading = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.labelArchitecture = new System.Windows.Forms.Label();
            this.browse32 = new System.Windows.Forms.Button();
            this.textBoxPath32 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.browse64 = new System.Windows.Forms.Button();
            this.textBoxPath64 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // buttonMerge
            // 
            this.buttonMerge.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonMerge, "buttonMerge");
            this.buttonMerge.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonMerge.Name = "buttonMerge";
            // 
            // labelPath
            // 
            resources.ApplyResources(this.labelPath, "labelPath");
            this.labelPath.BackColor = System.Drawing.Color.Transparent;
            this.labelPath.Name = "labelPath";
            // 
            // textBoxMergePath
            // 
            resources.ApplyResources(this.textBoxMergePath, "textBoxMergePath");
            this.textBoxMergePath.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBoxMergePath.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            this.textBoxMergePath.Name = "textBoxMergePath";
            this.textBoxMergePath.TextChanged += new System.EventHandler(this.textBoxXMergePath_TextChanged);
            this.textBoxMergePath.Leave += new System.EventHandler(this.textBoxMergePath_Leave);
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonBrowse, "buttonBrowse");
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonXBrowse_Click);
            // 
            // labelHeading
            // 
            resources.ApplyResources(this.labelHeading, "labelHeading");
            this.labelHeading.Name = "labelHeading";
            // 
            // button1
            // 
            this.button1.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.button1, "button1");
            this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button1.Name = "button1";
            // 
            // labelArchitecture
            // 
            resources.ApplyResources(this.labelArchitecture, "labelArchitecture");
            this.labelArchitecture.Name = "labelArchitecture";
            // 
            // browse32
            // 
            this.browse32.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.browse32, "browse32");
            this.browse32.Name = "browse32";
            this.browse32.Click += new System.EventHandler(this.browse32_Click);
            // 
            // textBoxPath32
            // 
            resources.ApplyResources(this.textBoxPath32, "textBoxPath32");
            this.textBoxPath32.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBoxPath32.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            this.textBoxPath32.Name = "textBoxPath32";
            this.textBoxPath32.TextChanged += new System.EventHandler(this.textBoxPath32_TextChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // browse64
            // 
            this.browse64.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.browse64, "browse64");
            this.browse64.Name = "browse64";
            this.browse64.Click += new System.EventHandler(this.browse64_Click);
            // 
            // textBoxPath64
            // 
            resources.ApplyResources(this.textBoxPath64, "textBoxPath64");
            this.textBoxPath64.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBoxPath64.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            this.textBoxPath64.Name = "textBoxPath64";
            this.textBoxPath64.TextChanged += new System.EventHandler(this.textBoxPath64_TextChanged);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.browse64);
            this.Controls.Add(this.textBoxPath64);
            this.Controls.Add(this.labelArchitecture);
            this.Controls.Add(this.browse32);
            this.Controls.Add(this.textBoxPath32);
            this.Controls.Add(this.labelHeading);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.labelPath);
            this.Controls.Add(this.textBoxMergePath);
            this.Controls.Add(this.buttonMerge);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMergeArchitecture";
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMergeArchitecture_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion Windows Form Designer generated code
    }
}
