/*
 * Read-only dialog showing two configuration paths, separated by a blank line, closed by its
 * single OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TelvoVex.UI
{
	public class FormFactorConfig : Form
	{
		private TextBox textbox;
		private Button buttonOK;
		private System.ComponentModel.Container components;

		public FormFactorConfig(string wrapperExeConfigPath, string dataConfigPath)
		{
			InitializeComponent();

			textbox.Text = wrapperExeConfigPath + "\r\n\r\n" + dataConfigPath;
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormFactorConfig));
			Label label = new Label();
			textbox = new TextBox();
			buttonOK = new Button();
			SuspendLayout();

			resources.ApplyResources(label, "label");
			label.Name = "label";

			resources.ApplyResources(textbox, "textbox");
			textbox.Name = "textbox";
			textbox.ReadOnly = true;

			resources.ApplyResources(buttonOK, "buttonOK");
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.Name = "buttonOK";

			resources.ApplyResources(this, "$this");
			BackColor = SystemColors.Control;
			ControlBox = false;
			Controls.Add(buttonOK);
			Controls.Add(textbox);
			Controls.Add(label);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FormFactorConfig";
			ShowInTaskbar = false;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
