namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
  partial class PublishDoneStep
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PublishDoneStep));
      this.labelHeadingConfig = new System.Windows.Forms.Label();
      this.image = new System.Windows.Forms.PictureBox();
      this.labelBody = new System.Windows.Forms.Label();
      this.errorMainLabel = new System.Windows.Forms.Label();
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
      this.labelHeadingConfig.Size = new System.Drawing.Size(177, 28);
      this.labelHeadingConfig.TabIndex = 14;
      this.labelHeadingConfig.Text = "Publish succeeded!";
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
      // labelBody
      // 
      this.labelBody.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.labelBody.Location = new System.Drawing.Point(170, 61);
      this.labelBody.Name = "labelBody";
      this.labelBody.Size = new System.Drawing.Size(565, 18);
      this.labelBody.TabIndex = 15;
      // 
      // errorMainLabel
      // 
      this.errorMainLabel.AutoSize = true;
      this.errorMainLabel.Location = new System.Drawing.Point(170, 65);
      this.errorMainLabel.Name = "errorMainLabel";
      this.errorMainLabel.Size = new System.Drawing.Size(355, 15);
      this.errorMainLabel.TabIndex = 16;
      this.errorMainLabel.Text = "The image has been published successfully to the local repository.";
      // 
      // PublishDoneStep
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.errorMainLabel);
      this.Controls.Add(this.labelBody);
      this.Controls.Add(this.labelHeadingConfig);
      this.Controls.Add(this.image);
      this.Font = new System.Drawing.Font("Segoe UI", 9F);
      this.Name = "PublishDoneStep";
      this.Size = new System.Drawing.Size(833, 425);
      ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label labelHeadingConfig;
    private System.Windows.Forms.PictureBox image;
    private System.Windows.Forms.Label labelBody;
    private System.Windows.Forms.Label errorMainLabel;
  }
}
