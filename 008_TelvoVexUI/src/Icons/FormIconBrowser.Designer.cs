namespace TelvoVex.UI.Icons {
    partial class FormIconBrowser {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button buttonXBrowse;
        private DevComponents.DotNetBar.Controls.TextBoxX textBoxXIconPath;
        private System.Windows.Forms.Button buttonXOK;
        private System.Windows.Forms.Button buttonXCancel;
        private System.Windows.Forms.ListView listViewIcons;
        private System.Windows.Forms.ImageList imageListIcons;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonXClear;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TelvoVex.UI.Icons.FormIconBrowser));
            this.buttonXBrowse = new System.Windows.Forms.Button();
            this.textBoxXIconPath = new DevComponents.DotNetBar.Controls.TextBoxX();
            this.buttonXOK = new System.Windows.Forms.Button();
            this.buttonXCancel = new System.Windows.Forms.Button();
            this.listViewIcons = new System.Windows.Forms.ListView();
            this.imageListIcons = new System.Windows.Forms.ImageList(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.buttonXClear = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonXBrowse
            // 
            this.buttonXBrowse.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXBrowse, "buttonXBrowse");
            this.buttonXBrowse.Name = "buttonXBrowse";
            this.buttonXBrowse.Click += new System.EventHandler(this.buttonXBrowse_Click);
            // 
            // textBoxXIconPath
            // 
            resources.ApplyResources(this.textBoxXIconPath, "textBoxXIconPath");
            this.textBoxXIconPath.Border.Class = "TextBoxBorder";
            this.textBoxXIconPath.Name = "textBoxXIconPath";
            this.textBoxXIconPath.ReadOnly = true;
            this.textBoxXIconPath.TabStop = false;
            // 
            // buttonXOK
            // 
            this.buttonXOK.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXOK, "buttonXOK");
            this.buttonXOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonXOK.Name = "buttonXOK";
            this.buttonXOK.Click += new System.EventHandler(this.buttonXOK_Click);
            // 
            // buttonXCancel
            // 
            this.buttonXCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXCancel, "buttonXCancel");
            this.buttonXCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonXCancel.Name = "buttonXCancel";
            // 
            // listViewIcons
            // 
            resources.ApplyResources(this.listViewIcons, "listViewIcons");
            this.listViewIcons.FullRowSelect = true;
            this.listViewIcons.HideSelection = false;
            this.listViewIcons.LargeImageList = this.imageListIcons;
            this.listViewIcons.MultiSelect = false;
            this.listViewIcons.Name = "listViewIcons";
            this.listViewIcons.TileSize = new System.Drawing.Size(40, 40);
            this.listViewIcons.UseCompatibleStateImageBehavior = false;
            this.listViewIcons.View = System.Windows.Forms.View.Tile;
            this.listViewIcons.SelectedIndexChanged += new System.EventHandler(this.listViewIcons_SelectedIndexChanged);
            this.listViewIcons.DoubleClick += new System.EventHandler(this.listViewIcons_DoubleClick);
            // 
            // imageListIcons
            // 
            this.imageListIcons.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            resources.ApplyResources(this.imageListIcons, "imageListIcons");
            this.imageListIcons.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // buttonXClear
            // 
            this.buttonXClear.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXClear, "buttonXClear");
            this.buttonXClear.Name = "buttonXClear";
            this.buttonXClear.Click += new System.EventHandler(this.buttonXClear_Click);
            // 
            // FormIconBrowser
            // 
            this.AcceptButton = this.buttonXOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonXCancel;
            this.Controls.Add(this.buttonXClear);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listViewIcons);
            this.Controls.Add(this.buttonXCancel);
            this.Controls.Add(this.buttonXOK);
            this.Controls.Add(this.textBoxXIconPath);
            this.Controls.Add(this.buttonXBrowse);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormIconBrowser";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.FormIconBrowser_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

    }
}
