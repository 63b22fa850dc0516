using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel
{
    /// <summary>
    /// Asks for the isolation to give the selected folders or keys, and whether it also goes to
    /// everything below them.
    /// </summary>
    public class FormIsolation : Form
    {
        private readonly ComboBox _comboIsolation;
        private readonly CheckBox _checkRecurse;
        private readonly Button _buttonOK;

        /// <summary>
        /// The isolations a node may hold, as the configuration stores them: containers take every
        /// mode but the internal Defaulted; a file is Full, Hide or Defaulted (its folder's mode);
        /// other items (registry values) are Full or Hide.
        /// </summary>
        public static IEnumerable<VirtualNodeIsolation> GetIsolations(bool isContainer, bool isFile)
        {
            if (isContainer)
                return new[] { VirtualNodeIsolation.Full, VirtualNodeIsolation.Merge, VirtualNodeIsolation.WriteCopy,
                               VirtualNodeIsolation.Snapshot, VirtualNodeIsolation.Hide };
            if (isFile)
                return new[] { VirtualNodeIsolation.Full, VirtualNodeIsolation.Hide, VirtualNodeIsolation.Defaulted };
            return new[] { VirtualNodeIsolation.Full, VirtualNodeIsolation.Hide };
        }

        public FormIsolation(bool isFilesystem, VirtualNodeIsolation? startingIsolation)
        {
            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + "Isolation";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 120);

            var label = new Label { Text = isFilesystem ? "Isolation of the selected folders:" : "Isolation of the selected keys:",
                                    Location = new Point(12, 12), AutoSize = true };
            _comboIsolation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 32), Width = 296 };
            foreach (var iso in GetIsolations(true, false))
                _comboIsolation.Items.Add(iso);
            // A mixed selection starts with nothing chosen, and OK waits for a choice.
            if (startingIsolation.HasValue && _comboIsolation.Items.Contains(startingIsolation.Value))
                _comboIsolation.SelectedItem = startingIsolation.Value;
            _checkRecurse = new CheckBox { Text = isFilesystem ? "Apply to subfolders" : "Apply to subkeys",
                                           Location = new Point(12, 60), AutoSize = true };
            _buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 88),
                                     Enabled = _comboIsolation.SelectedIndex >= 0 };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 88) };
            _comboIsolation.SelectedIndexChanged += (s, e) => _buttonOK.Enabled = _comboIsolation.SelectedIndex >= 0;

            Controls.AddRange(new Control[] { label, _comboIsolation, _checkRecurse, _buttonOK, buttonCancel });
            AcceptButton = _buttonOK;
            CancelButton = buttonCancel;
        }

        public VirtualNodeIsolation Isolation => (VirtualNodeIsolation)_comboIsolation.SelectedItem;

        public bool Recurse => _checkRecurse.Checked;

        /// <summary>
        /// Shows the dialog; on OK gives the chosen isolation and whether it applies below the
        /// selection, and returns true.
        /// </summary>
        public static bool Show(bool isFilesystem, VirtualNodeIsolation? startingIsolation, out VirtualNodeIsolation isolation, out bool recurse)
        {
            using (var form = new FormIsolation(isFilesystem, startingIsolation))
            {
                var ok = form.ShowDialog(WindowUtil.GetCurrentWin32Window()) == DialogResult.OK;
                isolation = ok ? form.Isolation : default(VirtualNodeIsolation);
                recurse = ok && form.Recurse;
                return ok;
            }
        }
    }
}
