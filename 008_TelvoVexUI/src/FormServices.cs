using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// Lists the layer's virtual services and edits how each starts and whether it is kept alive.
    /// The services themselves come from the virtual registry; only OK writes the edits back.
    /// </summary>
    public class FormServices : Form
    {
        private readonly ServiceCollection _services;
        private readonly DataGridView _grid;

        public FormServices(ServiceCollection services)
        {
            _services = services;

            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.VirtualServices;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(640, 320);

            _grid = new DataGridView
            {
                Location = new Point(12, 12), Size = new Size(616, 264),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Display name", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Command line", ReadOnly = true });
            var startColumn = new DataGridViewComboBoxColumn { HeaderText = "Start" };
            // Only the start types the virtual service manager handles are offered.
            startColumn.Items.AddRange(VirtualServiceStartType.All.Where(t => t.ManagedBySCM).Select(t => t.Name).ToArray());
            _grid.Columns.Add(startColumn);
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Keep alive" });
            foreach (Service service in _services)
            {
                int row = _grid.Rows.Add(service.Name, service.FriendlyName, service.CommandLine, null, service.KeepAlive);
                if (!startColumn.Items.Contains(service.Start.Name))
                    startColumn.Items.Add(service.Start.Name);
                _grid.Rows[row].Cells[3].Value = service.Start.Name;
                _grid.Rows[row].Tag = service;
            }

            var buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(472, 286),
                                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(553, 286),
                                            Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            buttonOK.Click += buttonOK_Click;
            Controls.AddRange(new Control[] { _grid, buttonOK, buttonCancel });
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            _grid.EndEdit();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var service = (Service)row.Tag;
                var startName = (string)row.Cells[3].Value;
                service.Start = VirtualServiceStartType.All.First(t => t.Name == startName);
                service.KeepAlive = (bool)row.Cells[4].Value;
            }
        }
    }
}
