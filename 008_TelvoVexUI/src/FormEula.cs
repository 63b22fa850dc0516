/*
 * License dialog. The constructor puts iEula.Eula into a read-only text box and formats the
 * publisher into the header. Each change of the accept check box sets whether OK is enabled. OK
 * sets DialogResult.OK and closes. Cancel, which Escape also triggers, returns
 * DialogResult.Cancel, and with the control box off there is no title-bar close button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI
{
	public class FormEula : Form
	{
		private System.Windows.Forms.Label labelEula;
		private System.Windows.Forms.TextBox textboxEula;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.CheckBox checkBoxAccept;
		private System.Windows.Forms.Panel panelBar;
		private System.ComponentModel.Container components;

		public FormEula(IEula iEula)
		{
			InitializeComponent();
			
			textboxEula.Text = iEula.Eula;
			labelEula.Text = string.Format(Resources.LicenseHeaderFormat, iEula.Publisher);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormEula));
			labelEula = new System.Windows.Forms.Label();
			textboxEula = new System.Windows.Forms.TextBox();
			buttonOK = new System.Windows.Forms.Button();
			buttonCancel = new System.Windows.Forms.Button();
			checkBoxAccept = new System.Windows.Forms.CheckBox();
			panelBar = new System.Windows.Forms.Panel();
			SuspendLayout();

			//
			// labelEula
			//
			resources.ApplyResources(labelEula, "labelEula");
			labelEula.Name = "labelEula";

			//
			// textboxEula
			//
			resources.ApplyResources(textboxEula, "textboxEula");
			textboxEula.Name = "textboxEula";
			textboxEula.ReadOnly = true;

			//
			// buttonOK
			//
			resources.ApplyResources(buttonOK, "buttonOK");
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.Name = "buttonOK";
			buttonOK.Click += new System.EventHandler(buttonOK_Click);

			//
			// buttonCancel
			//
			resources.ApplyResources(buttonCancel, "buttonCancel");
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Name = "buttonCancel";

			//
			// checkBoxAccept
			//
			resources.ApplyResources(checkBoxAccept, "checkBoxAccept");
			checkBoxAccept.Name = "checkBoxAccept";
			checkBoxAccept.UseVisualStyleBackColor = true;
			checkBoxAccept.CheckedChanged += new System.EventHandler(checkBoxAccept_CheckedChanged);

			//
			// panelBar
			//
			resources.ApplyResources(panelBar, "panelBar");
			panelBar.BackColor = Color.DarkGray;
			panelBar.Name = "panelBar";

			//
			// FormEula
			//
			resources.ApplyResources(this, "$this");
			BackColor = SystemColors.Control;
			CancelButton = buttonCancel;
			ControlBox = false;
			Controls.Add(panelBar);
			Controls.Add(checkBoxAccept);
			Controls.Add(buttonCancel);
			Controls.Add(buttonOK);
			Controls.Add(textboxEula);
			Controls.Add(labelEula);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FormEula";
			ShowInTaskbar = false;
			ResumeLayout(false);
			PerformLayout();
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void checkBoxAccept_CheckedChanged(object sender, EventArgs e)
		{
			buttonOK.Enabled = checkBoxAccept.Checked;
		}
	}
}
