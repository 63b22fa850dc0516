namespace TelvoVex.UI.Wizard.Import
{
  partial class StepFinalFailure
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepFinalFailure));
      this.textBoxLog = new System.Windows.Forms.TextBox();
      this.labelHeadingFailure = new System.Windows.Forms.Label();
      this.pictureBoxFailure = new System.Windows.Forms.PictureBox();
      this.labelBody = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxFailure)).BeginInit();
      this.SuspendLayout();
      // 
      // textBoxLog
      // 
      this.textBoxLog.BackColor = System.Drawing.SystemColors.Window;
      resources.ApplyResources(this.textBoxLog, "textBoxLog");
      this.textBoxLog.Name = "textBoxLog";
      this.textBoxLog.ReadOnly = true;
      // 
      // labelHeadingFailure
      // 
      resources.ApplyResources(this.labelHeadingFailure, "labelHeadingFailure");
      this.labelHeadingFailure.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
      this.labelHeadingFailure.Name = "labelHeadingFailure";
      // 
      // pictureBoxFailure
      // 
      resources.ApplyResources(this.pictureBoxFailure, "pictureBoxFailure");
      this.pictureBoxFailure.Name = "pictureBoxFailure";
      this.pictureBoxFailure.TabStop = false;
      // 
      // labelBody
      // 
      resources.ApplyResources(this.labelBody, "labelBody");
      this.labelBody.Name = "labelBody";
      // 
      // StepFinalFailure
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.labelBody);
      this.Controls.Add(this.textBoxLog);
      this.Controls.Add(this.labelHeadingFailure);
      this.Controls.Add(this.pictureBoxFailure);
      this.Name = "StepFinalFailure";
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxFailure)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.TextBox textBoxLog;
    private System.Windows.Forms.Label labelHeadingFailure;
    private System.Windows.Forms.PictureBox pictureBoxFailure;
    private System.Windows.Forms.Label labelBody;
  }
}
