namespace TelvoVex.UI.Wizard.Import
{
  partial class StepSelectFromHub
  {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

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

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepSelectFromHub));
      this.labelHeadingConfig = new System.Windows.Forms.Label();
      this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
      this.panel = new System.Windows.Forms.Panel();
      this.serverLink = new System.Windows.Forms.LinkLabel();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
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
      // panel
      // 
      resources.ApplyResources(this.panel, "panel");
      this.panel.Name = "panel";
      // 
      // serverLink
      // 
      resources.ApplyResources(this.serverLink, "serverLink");
      this.serverLink.Name = "serverLink";
      this.serverLink.TabStop = true;
      this.serverLink.UseCompatibleTextRendering = true;
      this.serverLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.serverLink_LinkClicked);
      // 
      // StepSelectFromHub
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.serverLink);
      this.Controls.Add(this.panel);
      this.Controls.Add(this.labelHeadingConfig);
      this.Controls.Add(this.pictureBoxBeforeSnapshot);
      this.Name = "StepSelectFromHub";
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label labelHeadingConfig;
    private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
    private System.Windows.Forms.Panel panel;
    private System.Windows.Forms.LinkLabel serverLink;
  }
}
