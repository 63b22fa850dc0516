using System;
using System.Drawing;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// Edits the configuration's custom metadata as property/value rows. Rows are copies until OK,
    /// which rebuilds the collection; a row without a property name is dropped.
    /// </summary>
    public class FormCustomMetadata : Form
    {
        private readonly CustomMetadataCollection _metadata;
        private readonly DataGridView _grid;

        public FormCustomMetadata(CustomMetadataCollection metadata)
        {
            _metadata = metadata;

            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.CustomMetadata;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(480, 300);

            _grid = new DataGridView
            {
                Location = new Point(12, 12), Size = new Size(456, 244),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            _grid.Columns.Add("Property", "Property");
            _grid.Columns.Add("Value", "Value");
            foreach (CustomMetadataItem item in _metadata)
                _grid.Rows.Add(item.Property, item.Value);

            var buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(312, 266),
                                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(393, 266),
                                            Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            buttonOK.Click += buttonOK_Click;
            Controls.AddRange(new Control[] { _grid, buttonOK, buttonCancel });
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            _grid.EndEdit();
            _metadata.Clear();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var property = row.Cells[0].Value as string;
                if (row.IsNewRow || string.IsNullOrEmpty(property))
                    continue;
                _metadata.Add(new CustomMetadataItem(property.Trim(), row.Cells[1].Value as string ?? string.Empty));
            }
        }
    }
}
