using System.Windows.Forms;

namespace TelvoVex.UI.Wizard.Snapshot {
    partial class OfficeIsolationStep {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label labelHeading;
        private System.Windows.Forms.PictureBox pictureBoxBeforeSnapshot;
        private System.Windows.Forms.Label labelBody;
        private RadioButton radioIsolate;
        private RadioButton radioInterop;
        private RadioButton radioLeaveIt;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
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
            this.labelHeading = new System.Windows.Forms.Label();
            this.pictureBoxBeforeSnapshot = new System.Windows.Forms.PictureBox();
            this.labelBody = new System.Windows.Forms.Label();
            this.radioIsolate = new System.Windows.Forms.RadioButton();
            this.radioInterop = new System.Windows.Forms.RadioButton();
            this.radioLeaveIt = new System.Windows.Forms.RadioButton();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).BeginInit();
            this.SuspendLayout();
            // 
            // labelHeading
            // 
            this.labelHeading.AutoSize = true;
            this.labelHeading.Font = new System.Drawing.Font("Segoe UI", 15F);
            this.labelHeading.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
            this.labelHeading.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelHeading.Location = new System.Drawing.Point(182, 24);
            this.labelHeading.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
            this.labelHeading.Name = "labelHeading";
            this.labelHeading.Size = new System.Drawing.Size(239, 28);
            this.labelHeading.TabIndex = 8;
            this.labelHeading.Text = "Microsoft Office Snapshot";
            // 
            // pictureBoxBeforeSnapshot
            // 
            this.pictureBoxBeforeSnapshot.Image = global::TelvoVex.UI.Resources.Image_CD;
            this.pictureBoxBeforeSnapshot.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBoxBeforeSnapshot.Location = new System.Drawing.Point(16, 24);
            this.pictureBoxBeforeSnapshot.Name = "pictureBoxBeforeSnapshot";
            this.pictureBoxBeforeSnapshot.Size = new System.Drawing.Size(159, 158);
            this.pictureBoxBeforeSnapshot.TabIndex = 6;
            this.pictureBoxBeforeSnapshot.TabStop = false;
            // 
            // labelBody
            // 
            this.labelBody.Location = new System.Drawing.Point(184, 67);
            this.labelBody.Name = "labelBody";
            this.labelBody.Size = new System.Drawing.Size(547, 69);
            this.labelBody.TabIndex = 9;
            this.labelBody.Text = "This snapshot contains Microsoft Office applications.  These applications may req" +
    "uire additional configuration to work as intended.\r\n\r\nHow will this snapshot be " +
    "used?";
            // 
            // radioIsolate
            // 
            this.radioIsolate.AutoSize = true;
            this.radioIsolate.Checked = true;
            this.radioIsolate.Location = new System.Drawing.Point(188, 150);
            this.radioIsolate.Name = "radioIsolate";
            this.radioIsolate.Size = new System.Drawing.Size(337, 19);
            this.radioIsolate.TabIndex = 10;
            this.radioIsolate.TabStop = true;
            this.radioIsolate.Text = "Microsoft Office should be isolated from the native system.";
            this.radioIsolate.UseVisualStyleBackColor = true;
            // 
            // radioInterop
            // 
            this.radioInterop.AutoSize = true;
            this.radioInterop.Location = new System.Drawing.Point(188, 176);
            this.radioInterop.Name = "radioInterop";
            this.radioInterop.Size = new System.Drawing.Size(521, 19);
            this.radioInterop.TabIndex = 11;
            this.radioInterop.Text = "Microsoft Office should be able to communicate with other applications on the nat" +
    "ive system.";
            this.radioInterop.UseVisualStyleBackColor = true;
            // 
            // radioLeaveIt
            // 
            this.radioLeaveIt.AutoSize = true;
            this.radioLeaveIt.Location = new System.Drawing.Point(188, 203);
            this.radioLeaveIt.Name = "radioLeaveIt";
            this.radioLeaveIt.Size = new System.Drawing.Size(164, 19);
            this.radioLeaveIt.TabIndex = 12;
            this.radioLeaveIt.Text = "Leave the snapshot as it is.";
            this.radioLeaveIt.UseVisualStyleBackColor = true;
            // 
            // OfficeIsolationStep
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.radioLeaveIt);
            this.Controls.Add(this.radioInterop);
            this.Controls.Add(this.radioIsolate);
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.labelHeading);
            this.Controls.Add(this.pictureBoxBeforeSnapshot);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "OfficeIsolationStep";
            this.Size = new System.Drawing.Size(785, 490);
            this.Load += new System.EventHandler(this.Step1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBeforeSnapshot)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
