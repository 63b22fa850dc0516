namespace TelvoVex.UI.Wizard.Import
{
  partial class StepFinalSuccess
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StepFinalSuccess));
      this.textBoxLog = new System.Windows.Forms.TextBox();
      this.labelHeadingSnapshot = new System.Windows.Forms.Label();
      this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
      this.labelBody = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
      this.SuspendLayout();
      // 
      // textBoxLog
      // 
      this.textBoxLog.BackColor = System.Drawing.SystemColors.Window;
      resources.ApplyResources(this.textBoxLog, "textBoxLog");
      this.textBoxLog.Name = "textBoxLog";
      this.textBoxLog.ReadOnly = true;
      // 
      // labelHeadingSnapshot
      // 
      resources.ApplyResources(this.labelHeadingSnapshot, "labelHeadingSnapshot");
      this.labelHeadingSnapshot.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
      this.labelHeadingSnapshot.Name = "labelHeadingSnapshot";
      // 
      // pictureBoxBeforeSnapshot
      // 
      resources.ApplyResources(this.pictureBoxBeforeSnapshot, "pictureBoxBeforeSnapshot");
      this.pictureBoxBeforeSnapshot.Name = "pictureBoxBeforeSnapshot";
      this.pictureBoxBeforeSnapshot.TabStop = false;
      // 
      // labelBody
      // 
      resources.ApplyResources(this.labelBody, "labelBody");
      this.labelBody.Name = "labelBody";
      // 
      // StepFinalSuccess
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.labelBody);
      this.Controls.Add(this.textBoxLog);
      this.Controls.Add(this.labelHeadingSnapshot);
      this.Controls.Add(this.pictureBoxBeforeSnapshot);
      this.Name = "StepFinalSuccess";
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.TextBox textBoxLog;
    private System.Windows.Forms.Label labelHeadingSnapshot;
    private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
    private System.Windows.Forms.Label labelBody;
  }
}
