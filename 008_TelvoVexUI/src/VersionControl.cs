/*
 * A Windows Forms user control for editing a four-part version number: four spin boxes separated
 * by dot labels, read back together as a System.Version.
 */
using System.Windows.Forms;

namespace TelvoVex.UI {

    public class VersionControl : UserControl {

        private System.ComponentModel.IContainer components;
        private NumericUpDown nudMajor;
        private NumericUpDown nudMinor;
        private NumericUpDown nudBuild;
        private NumericUpDown nudRevision;
        private Label lblDot1;
        private Label lblDot2;
        private Label lblDot3;

        public VersionControl() {
            InitializeComponent();
            // A NumericUpDown's default Maximum is 100. Raising each one to int.MaxValue lets
            // every part hold any non-negative int, so the (int) casts in Value stay in range.
            nudMajor.Maximum = int.MaxValue;
            nudMinor.Maximum = int.MaxValue;
            nudBuild.Maximum = int.MaxValue;
            nudRevision.Maximum = int.MaxValue;
        }

        public System.Version Value {
            get {
                // Each read builds a new Version from the current box values, for example 1, 2, 0,
                // 15 gives 1.2.0.15.
                return new System.Version((int) nudMajor.Value, (int) nudMinor.Value, (int) nudBuild.Value, (int) nudRevision.Value);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.nudMajor = new NumericUpDown();
            this.nudMinor = new NumericUpDown();
            this.nudBuild = new NumericUpDown();
            this.nudRevision = new NumericUpDown();
            this.lblDot1 = new Label();
            this.lblDot2 = new Label();
            this.lblDot3 = new Label();
            ((System.ComponentModel.ISupportInitialize) (this.nudMajor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize) (this.nudMinor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize) (this.nudBuild)).BeginInit();
            ((System.ComponentModel.ISupportInitialize) (this.nudRevision)).BeginInit();
            this.SuspendLayout();
            // 
            // nudMajor
            // 
            this.nudMajor.Location = new System.Drawing.Point(0, 3);
            this.nudMajor.Name = "nudMajor";
            this.nudMajor.Size = new System.Drawing.Size(40, 20);
            this.nudMajor.TabIndex = 0;
            // 
            // nudMinor
            // 
            this.nudMinor.Location = new System.Drawing.Point(62, 3);
            this.nudMinor.Name = "nudMinor";
            this.nudMinor.Size = new System.Drawing.Size(40, 20);
            this.nudMinor.TabIndex = 1;
            // 
            // nudBuild
            // 
            this.nudBuild.Location = new System.Drawing.Point(124, 3);
            this.nudBuild.Name = "nudBuild";
            this.nudBuild.Size = new System.Drawing.Size(40, 20);
            this.nudBuild.TabIndex = 2;
            // 
            // nudRevision
            // 
            this.nudRevision.AutoSize = true;
            this.nudRevision.Location = new System.Drawing.Point(186, 3);
            this.nudRevision.Name = "nudRevision";
            this.nudRevision.Size = new System.Drawing.Size(41, 20);
            this.nudRevision.TabIndex = 3;
            // 
            // lblDot1
            // 
            this.lblDot1.AutoSize = true;
            this.lblDot1.Location = new System.Drawing.Point(46, 10);
            this.lblDot1.Name = "lblDot1";
            this.lblDot1.Size = new System.Drawing.Size(10, 13);
            this.lblDot1.TabIndex = 4;
            this.lblDot1.Text = ".";
            // 
            // lblDot2
            // 
            this.lblDot2.AutoSize = true;
            this.lblDot2.Location = new System.Drawing.Point(108, 10);
            this.lblDot2.Name = "lblDot2";
            this.lblDot2.Size = new System.Drawing.Size(10, 13);
            this.lblDot2.TabIndex = 5;
            this.lblDot2.Text = ".";
            // 
            // lblDot3
            // 
            this.lblDot3.AutoSize = true;
            this.lblDot3.Location = new System.Drawing.Point(170, 5);
            this.lblDot3.Name = "lblDot3";
            this.lblDot3.Size = new System.Drawing.Size(10, 13);
            this.lblDot3.TabIndex = 6;
            this.lblDot3.Text = ".";
            // 
            // VersionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.lblDot3);
            this.Controls.Add(this.lblDot2);
            this.Controls.Add(this.lblDot1);
            this.Controls.Add(this.nudRevision);
            this.Controls.Add(this.nudBuild);
            this.Controls.Add(this.nudMinor);
            this.Controls.Add(this.nudMajor);
            this.Name = "VersionControl";
            this.Size = new System.Drawing.Size(232, 26);
            ((System.ComponentModel.ISupportInitialize) (this.nudMajor)).EndInit();
            ((System.ComponentModel.ISupportInitialize) (this.nudMinor)).EndInit();
            ((System.ComponentModel.ISupportInitialize) (this.nudBuild)).EndInit();
            ((System.ComponentModel.ISupportInitialize) (this.nudRevision)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
