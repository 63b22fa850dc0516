/*
 * Modal dialog that lets the user pick one icon extracted from a file. Loading the form opens the
 * file picker at once, and the icons found fill a tiled list view. OK or a double-click stores the
 * chosen icon in ResourceIcon. The list view items, the image list and the extracted icon list
 * share the same indices, which is how a selection is mapped back to an icon.
 */
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using TelvoVex.Common;
using static TelvoVex.UI.Interop.FileDialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TelvoVex.UI.Icons
{
    public partial class FormIconBrowser : Form
    {
        public ResourceIcon ResourceIcon
        {
            get { return _resultIcon; }
        }

        public FormIconBrowser()
        {
            _alResourceIcons = new List<ResourceIcon>();
            _resultIcon = null;

            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            // (It is a method in the file FormIconBrowser.Designer.cs)
            // 
            InitializeComponent();
            _UpdateButtonState();
            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.IconBrowser;
        }

        private void FormIconBrowser_Load(object sender, EventArgs e)
        {
            // Cancelling the file picker here closes the dialog before it is used.
            buttonXBrowse_Click(sender, e);
        }

        #region Events

        private void buttonXBrowse_Click(object sender, EventArgs e)
        {
            string path = OpenFile.Invoke(null, "Select Icon File", Resources.IconFilesFilter, null);
            if (string.IsNullOrEmpty(path))
            {
                Close();
                return;
            }

            textBoxXIconPath.Text = path;
            var icons = ResourceIcon.ExtractAllIcons(path);
            // When nothing is extracted, the previously loaded icons stay listed and selectable.
            if (icons.Count == 0)
            {
                MessageBox.Show(this, Messages.NoIconsError, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Warning);  //Could not extract icons from the specified file/folder. Please try another one.
                return;
            }

            _alResourceIcons = icons;
            imageListIcons.Images.Clear();
            listViewIcons.Items.Clear();

            for (var i = 0; i < _alResourceIcons.Count; i++)
            {
                imageListIcons.Images.Add(_alResourceIcons[i].GetBitmap());
                // Item text is the index, and image index i points at the bitmap just added. This
                // keeps item i, image i and _alResourceIcons[i] aligned.
                listViewIcons.Items.Add(new ListViewItem(i.ToString(), i));
            }

            _UpdateButtonState();
        }

        private void _UpdateButtonState()
        {
            // OK is enabled with an empty list, so confirming after Clear, or before any icons are
            // loaded, leaves ResourceIcon null. While icons are listed, a selection is required.
            buttonXOK.Enabled = (listViewIcons.Items.Count == 0 || listViewIcons.SelectedItems.Count > 0);
        }

        private void listViewIcons_SelectedIndexChanged(object sender, EventArgs e)
        {
            _UpdateButtonState();
        }

        private void buttonXClear_Click(object sender, EventArgs e)
        {
            textBoxXIconPath.Text = string.Empty;
            listViewIcons.Items.Clear();

            _UpdateButtonState();
        }

        private void buttonXOK_Click(object sender, EventArgs e)
        {
            _resultIcon = (listViewIcons.SelectedItems.Count > 0 ? _alResourceIcons[listViewIcons.SelectedIndices[0]] : null);
        }

        private void listViewIcons_DoubleClick(object sender, EventArgs e)
        {
            _resultIcon = (listViewIcons.SelectedItems.Count > 0 ? _alResourceIcons[listViewIcons.SelectedIndices[0]] : null);
            // Setting DialogResult closes a modal form. A double-click with no selection leaves
            // the form open.
            if (_resultIcon != null)
                DialogResult = DialogResult.OK;
        }

        #endregion

        #region Data Members

        private List<ResourceIcon> _alResourceIcons;
        private ResourceIcon _resultIcon;

        #endregion
    }
}
