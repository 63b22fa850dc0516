namespace TelvoVex.UI.Wizard.Start
{
    partial class StepInstallBraretroRuntime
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
            System.Windows.Forms.Label labelHeader;
            System.Windows.Forms.Label labelBody;
            System.Windows.Forms.LinkLabel linkLabel1;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepInstallBraretroRuntime));
            this.pictureBoxDevFiles = new System.Windows.Forms.PictureBox();
            labelHeader = new System.Windows.Forms.Label();
            labelBody = new System.Windows.Forms.Label();
            linkLabel1 = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDevFiles)).BeginInit();
            this.SuspendLayout();
            // 
            // labelHeader
            // 
            labelHeader.AutoSize = true;
            labelHeader.Font = new System.Drawing.Font("Segoe UI", 15F);
            labelHeader.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
            labelHeader.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            labelHeader.Location = new System.Drawing.Point(182, 24);
            labelHeader.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
            labelHeader.Name = "labelHeader";
            labelHeader.Size = new System.Drawing.Size(225, 28);
            labelHeader.TabIndex = 5;
            labelHeader.Text = "Install Braretro.net runtime";
            // 
            // labelBody
            // 
            labelBody.Location = new System.Drawing.Point(184, 67);
            labelBody.Name = "labelBody";
            labelBody.Size = new System.Drawing.Size(547, 55);
            labelBody.TabIndex = 6;
            labelBody.Text = "Click the link below to download and install the Braretro.net runtime.\r\n\r\nAfter installing, click Next to proceed.";
            // 
            // linkLabel1
            // 
            linkLabel1.AutoSize = true;
            linkLabel1.Location = new System.Drawing.Point(184, 129);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new System.Drawing.Size(138, 15);
            linkLabel1.TabIndex = 7;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "Install Braretro.net runtime";
            linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkDownload_LinkClicked);
            // 
            // pictureBoxDevFiles
            // 
            this.pictureBoxDevFiles.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxDevFiles.Image")));
            this.pictureBoxDevFiles.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBoxDevFiles.Location = new System.Drawing.Point(16, 24);
            this.pictureBoxDevFiles.Name = "pictureBoxDevFiles";
            this.pictureBoxDevFiles.Size = new System.Drawing.Size(159, 130);
            this.pictureBoxDevFiles.TabIndex = 4;
            this.pictureBoxDevFiles.TabStop = false;
            // 
            // StepInstallBraretroRuntime
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(linkLabel1);
            this.Controls.Add(labelBody);
            this.Controls.Add(labelHeader);
            this.Controls.Add(this.pictureBoxDevFiles);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "StepInstallBraretroRuntime";
            this.Size = new System.Drawing.Size(929, 572);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDevFiles)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBoxDevFiles;
    }
}
