namespace TelvoVex.UI.Wizard.PushToHub
{
    partial class PushSuccess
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PushSuccess));
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            this.image = new System.Windows.Forms.PictureBox();
            this.labelBody = new System.Windows.Forms.Label();
            this.successText = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.image)).BeginInit();
            this.SuspendLayout();
            // 
            // labelHeadingConfig
            // 
            this.labelHeadingConfig.AutoSize = true;
            this.labelHeadingConfig.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
            this.labelHeadingConfig.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelHeadingConfig.Location = new System.Drawing.Point(169, 22);
            this.labelHeadingConfig.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
            this.labelHeadingConfig.Name = "labelHeadingConfig";
            this.labelHeadingConfig.Size = new System.Drawing.Size(155, 28);
            this.labelHeadingConfig.TabIndex = 14;
            this.labelHeadingConfig.Text = "Push succeeded!";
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
            // successText
            // 
            this.successText.AutoSize = true;
            this.successText.LinkArea = new System.Windows.Forms.LinkArea(6, 4);
            this.successText.Location = new System.Drawing.Point(174, 65);
            this.successText.Name = "successText";
            this.successText.Size = new System.Drawing.Size(244, 21);
            this.successText.TabIndex = 16;
            this.successText.TabStop = true;
            this.successText.Text = "Click here to view and manage your images.";
            this.successText.UseCompatibleTextRendering = true;
            this.successText.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.successText_LinkClicked);
            // 
            // PushSuccess
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.successText);
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.image);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "PushSuccess";
            this.Size = new System.Drawing.Size(833, 425);
            ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelHeadingConfig;
        private System.Windows.Forms.PictureBox image;
        private System.Windows.Forms.Label labelBody;
        private System.Windows.Forms.LinkLabel successText;
    }
}
