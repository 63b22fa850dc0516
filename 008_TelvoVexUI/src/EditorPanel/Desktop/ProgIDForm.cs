using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using TelvoVex.Common;
using TelvoVex.UI.Icons;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    /// <summary>
    /// Adds a ProgID to the active layer, or edits one. Nothing changes before OK; a new ProgID is
    /// added to the layer only then, and a name another ProgID of the layer holds is refused.
    /// </summary>
    public class ProgIDForm : Form
    {
        private readonly IConfigApp _configApp;
        private ProgId _progId;
        private ResourceIcon _resourceIcon;
        private readonly TextBox _textBoxName;
        private readonly TextBox _textBoxDescription;
        private readonly PictureBox _pictureIcon;
        private readonly Button _buttonOK;

        public ProgId ProgId => _progId;

        /// <summary>
        /// Create a new ProgID.
        /// </summary>
        public ProgIDForm(IConfigApp configApp) : this(configApp, null)
        {
        }

        /// <summary>
        /// Edit an existing ProgID.
        /// </summary>
        public ProgIDForm(IConfigApp configApp, ProgId progId)
        {
            _configApp = configApp;
            _progId = progId;

            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator +
                   (progId == null ? Resources.MsiAddProgIdTitle : Resources.MsiEditProgIdTitle);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 168);

            _textBoxName = new TextBox { Location = new Point(96, 12), Width = 252, Text = progId?.Name ?? "" };
            _textBoxDescription = new TextBox { Location = new Point(96, 40), Width = 252, Text = progId?.Description ?? "" };
            _pictureIcon = new PictureBox { Location = new Point(96, 70), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.CenterImage };
            var buttonBrowse = new Button { Text = "Browse...", Location = new Point(140, 74) };
            var buttonClear = new Button { Text = "Clear", Location = new Point(221, 74) };
            _buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 134) };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 134) };
            Controls.AddRange(new Control[] {
                new Label { Text = "ProgID:", Location = new Point(12, 15), AutoSize = true }, _textBoxName,
                new Label { Text = "Description:", Location = new Point(12, 43), AutoSize = true }, _textBoxDescription,
                new Label { Text = "Icon:", Location = new Point(12, 78), AutoSize = true }, _pictureIcon,
                buttonBrowse, buttonClear, _buttonOK, buttonCancel });
            AcceptButton = _buttonOK;
            CancelButton = buttonCancel;

            _SetIcon(progId?.ResourceIcon);
            _textBoxName.TextChanged += (s, e) => _UpdateOK();
            buttonBrowse.Click += buttonBrowse_Click;
            buttonClear.Click += (s, e) => _SetIcon(null);
            FormClosing += ProgIDForm_FormClosing;
            _UpdateOK();
        }

        private void _SetIcon(ResourceIcon icon)
        {
            _resourceIcon = icon;
            _pictureIcon.Image = icon?.GetBitmap();
        }

        private void _UpdateOK()
        {
            // A name made only of whitespace is no name.
            _buttonOK.Enabled = _textBoxName.Text.Trim().Length > 0;
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            using (var browser = new FormIconBrowser())
            {
                if (browser.ShowDialog(this) == DialogResult.OK)
                    _SetIcon(browser.ResourceIcon);
            }
        }

        private void ProgIDForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
                return;

            var layer = _configApp.Config.Layers.ActiveLayer;
            var name = _textBoxName.Text.Trim();
            if (layer.ProgIds.Any(p => p.Name == name && p != _progId))
            {
                MessageBox.Show(this, "The ProgID name is already in use.", CommonSettings.ProductNameFlavored,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }
            if (_progId == null)
            {
                _progId = new ProgId(layer);
                layer.ProgIds.Add(_progId);
            }
            _progId.Name = name;
            _progId.Description = _textBoxDescription.Text;
            _progId.ResourceIcon = _resourceIcon;
        }
    }
}
