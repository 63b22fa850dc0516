using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    /// <summary>
    /// Adds a file extension to the active layer: its name (given a leading dot), the ProgID it
    /// opens with and its MIME type. The extension is added only on OK, and a name the layer
    /// already holds is refused.
    /// </summary>
    public class ExtensionForm : Form
    {
        private readonly IConfigApp _configApp;
        private readonly TextBox _textBoxName;
        private readonly ComboBox _comboProgId;
        private readonly TextBox _textBoxMimeType;
        private readonly Button _buttonOK;

        public Extension Extension { get; private set; }

        public ExtensionForm(IConfigApp configApp)
        {
            _configApp = configApp;

            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.MsiAddExtensionTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 132);

            _textBoxName = new TextBox { Location = new Point(96, 12), Width = 252 };
            _comboProgId = new ComboBox { Location = new Point(96, 40), Width = 252 };
            _comboProgId.Items.AddRange(configApp.Config.Layers.ActiveLayer.ProgIds.Select(p => (object)p.Name).ToArray());
            _textBoxMimeType = new TextBox { Location = new Point(96, 68), Width = 252 };
            _buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 98), Enabled = false };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 98) };
            Controls.AddRange(new Control[] {
                new Label { Text = "Extension:", Location = new Point(12, 15), AutoSize = true }, _textBoxName,
                new Label { Text = "ProgID:", Location = new Point(12, 43), AutoSize = true }, _comboProgId,
                new Label { Text = "MIME type:", Location = new Point(12, 71), AutoSize = true }, _textBoxMimeType,
                _buttonOK, buttonCancel });
            AcceptButton = _buttonOK;
            CancelButton = buttonCancel;

            // A lone "." is no extension.
            _textBoxName.TextChanged += (s, e) => _buttonOK.Enabled = _textBoxName.Text.Trim().Trim('.').Trim().Length > 0;
            FormClosing += ExtensionForm_FormClosing;
        }

        private void ExtensionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
                return;

            var name = _textBoxName.Text.Trim();
            if (!name.StartsWith("."))
                name = "." + name;
            var layer = _configApp.Config.Layers.ActiveLayer;
            if (layer.Extensions.Any(x => x.Name == name))
            {
                MessageBox.Show(this, "The extension name is already in use.", CommonSettings.ProductNameFlavored,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }
            Extension = new Extension(layer) { Name = name, ProgId = _comboProgId.Text.Trim(), MimeType = _textBoxMimeType.Text.Trim() };
            layer.Extensions.Add(Extension);
        }
    }
}
