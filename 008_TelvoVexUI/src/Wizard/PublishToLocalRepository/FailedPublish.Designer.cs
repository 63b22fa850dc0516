namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
  partial class FailedPublish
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FailedPublish));
      this.labelHeadingConfig = new System.Windows.Forms.Label();
      this.image = new System.Windows.Forms.PictureBox();
      this.errorLink = new System.Windows.Forms.LinkLabel();
      this.errorReasonLabel = new System.Windows.Forms.LinkLabel();
      this.errorMainLabel = new System.Windows.Forms.LinkLabel();
      ((System.ComponentModel.ISupportInitialize)(this.image)).BeginInit();
      this.SuspendLayout();
      // 
      // labelHeadingConfig
      // 
      this.labelHeadingConfig.AutoSize = true;
      this.labelHeadingConfig.Font = new System.Drawing.Font("Segoe UI", 15F);
      this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(0, 110, 157);
      this.labelHeadingConfig.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.labelHeadingConfig.Location = new System.Drawing.Point(169, 22);
      this.labelHeadingConfig.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
      this.labelHeadingConfig.Name = "labelHeadingConfig";
      this.labelHeadingConfig.Size = new System.Drawing.Size(128, 28);
      this.labelHeadingConfig.TabIndex = 14;
      this.labelHeadingConfig.Text = "Publish failed";
      // 
      // image
      // 
      this.image.Image = ((System.Drawing.Image)(resources.GetObject("image.Image")));
      this.image.InitialImage = null;
      this.image.Location = new System.Drawing.Point(13, 18);
      this.image.Name = "image";
      this.image.Size = new System.Drawing.Size(149, 148);
      this.image.TabIndex = 13;
      this.image.TabStop = false;
      // 
      // errorLink
      // 
      this.errorLink.AutoSize = true;
      this.errorLink.LinkArea = new System.Windows.Forms.LinkArea(26, 14);
      this.errorLink.Location = new System.Drawing.Point(174, 128);
      this.errorLink.Name = "errorLink";
      this.errorLink.Size = new System.Drawing.Size(303, 21);
      this.errorLink.TabIndex = 16;
      this.errorLink.TabStop = true;
      this.errorLink.Text = "Please try again or visit vendor.example for further assistance.";
      this.errorLink.UseCompatibleTextRendering = true;
      // 
      // errorReasonLabel
      // 
      this.errorReasonLabel.AutoSize = true;
      this.errorReasonLabel.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
      this.errorReasonLabel.Location = new System.Drawing.Point(171, 94);
      this.errorReasonLabel.Name = "errorReasonLabel";
      this.errorReasonLabel.Size = new System.Drawing.Size(60, 15);
      this.errorReasonLabel.TabIndex = 18;
      this.errorReasonLabel.Text = "{REASON}";
      // 
      // errorMainLabel
      // 
      this.errorMainLabel.AutoSize = true;
      this.errorMainLabel.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
      this.errorMainLabel.Location = new System.Drawing.Point(171, 65);
      this.errorMainLabel.Name = "errorMainLabel";
      this.errorMainLabel.Size = new System.Drawing.Size(275, 15);
      this.errorMainLabel.TabIndex = 19;
      this.errorMainLabel.Text = "An error occurred while publishing the application:";
      // 
      // FailedPublish
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.errorMainLabel);
      this.Controls.Add(this.errorReasonLabel);
      this.Controls.Add(this.errorLink);
      this.Controls.Add(this.labelHeadingConfig);
      this.Controls.Add(this.image);
      this.Font = new System.Drawing.Font("Segoe UI", 9F);
      this.Name = "FailedPublish";
      this.Size = new System.Drawing.Size(833, 425);
      ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label labelHeadingConfig;
     private System.Windows.Forms.PictureBox image;
     private System.Windows.Forms.LinkLabel errorLink;
     private System.Windows.Forms.LinkLabel errorReasonLabel;
     private System.Windows.Forms.LinkLabel errorMainLabel;

  }
}
