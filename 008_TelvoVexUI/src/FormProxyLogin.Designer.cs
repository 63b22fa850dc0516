namespace TelvoVex.UI
{
	partial class FormProxyLogin
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormProxyLogin));
			this.labelUsername = new System.Windows.Forms.Label();
			this.textBoxXUsername = new System.Windows.Forms.TextBox();
			this.textBoxXPassword = new System.Windows.Forms.TextBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.textBoxXDomain = new System.Windows.Forms.TextBox();
			this.labelDomain = new System.Windows.Forms.Label();
			this.buttonXCancel = new System.Windows.Forms.Button();
			this.buttonXOK = new System.Windows.Forms.Button();
			this.pictureBoxBackground = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxBackground)).BeginInit();
			this.SuspendLayout();
			// 
			// labelUsername
			// 
			resources.ApplyResources(this.labelUsername, "labelUsername");
			this.labelUsername.BackColor = System.Drawing.Color.White;
			this.labelUsername.Name = "labelUsername";
			// 
			// textBoxXUsername
			// 
			resources.ApplyResources(this.textBoxXUsername, "textBoxXUsername");
			this.textBoxXUsername.Name = "textBoxXUsername";
			// 
			// textBoxXPassword
			// 
			resources.ApplyResources(this.textBoxXPassword, "textBoxXPassword");
			this.textBoxXPassword.Name = "textBoxXPassword";
			// 
			// labelPassword
			// 
			resources.ApplyResources(this.labelPassword, "labelPassword");
			this.labelPassword.BackColor = System.Drawing.Color.White;
			this.labelPassword.Name = "labelPassword";
			// 
			// textBoxXDomain
			// 
			resources.ApplyResources(this.textBoxXDomain, "textBoxXDomain");
			this.textBoxXDomain.Name = "textBoxXDomain";
			// 
			// labelDomain
			// 
			resources.ApplyResources(this.labelDomain, "labelDomain");
			this.labelDomain.BackColor = System.Drawing.Color.White;
			this.labelDomain.Name = "labelDomain";
			// 
			// buttonXCancel
			// 
			this.buttonXCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			resources.ApplyResources(this.buttonXCancel, "buttonXCancel");
			this.buttonXCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonXCancel.Name = "buttonXCancel";
			// 
			// buttonXOK
			// 
			this.buttonXOK.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			resources.ApplyResources(this.buttonXOK, "buttonXOK");
			this.buttonXOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonXOK.Name = "buttonXOK";
			// 
			// pictureBoxBackground
			// 
			resources.ApplyResources(this.pictureBoxBackground, "pictureBoxBackground");
			this.pictureBoxBackground.BackColor = System.Drawing.Color.White;
			this.pictureBoxBackground.Name = "pictureBoxBackground";
			this.pictureBoxBackground.TabStop = false;
			// 
			// FormProxyLogin
			// 
			this.AcceptButton = this.buttonXOK;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.BackColor = System.Drawing.SystemColors.Control;
			resources.ApplyResources(this, "$this");
			this.ControlBox = false;
			this.Controls.Add(this.buttonXOK);
			this.Controls.Add(this.buttonXCancel);
			this.Controls.Add(this.textBoxXDomain);
			this.Controls.Add(this.labelDomain);
			this.Controls.Add(this.textBoxXPassword);
			this.Controls.Add(this.labelPassword);
			this.Controls.Add(this.textBoxXUsername);
			this.Controls.Add(this.labelUsername);
			this.Controls.Add(this.pictureBoxBackground);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "FormProxyLogin";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxBackground)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label labelUsername;
		private System.Windows.Forms.TextBox textBoxXUsername;
		private System.Windows.Forms.TextBox textBoxXPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textBoxXDomain;
		private System.Windows.Forms.Label labelDomain;
		private System.Windows.Forms.Button buttonXCancel;
		private System.Windows.Forms.Button buttonXOK;
		private System.Windows.Forms.PictureBox pictureBoxBackground;
	}
}
