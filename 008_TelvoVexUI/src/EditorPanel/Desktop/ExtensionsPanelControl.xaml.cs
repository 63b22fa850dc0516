/*
 * Lists the active layer's file extensions in an editable grid and lets the user add one through a
 * dialog or delete selected rows with a button or the Delete key. Each row wraps an Extension in
 * ExtensionsDataGridItem, whose setters write straight into the config object and call
 * RefreshTitle. After every add or delete, RefreshSettings rebuilds all rows from the config
 * rather than editing the existing rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    public partial class ExtensionsPanelControl
    {
        public ExtensionsPanelControl(IConfigApp configApp)
        {
            InitializeComponent();

            this._configApp = configApp;

            _icon = (ImageSource)Resources["icon-file-regular"];

            // Remove starts disabled; DataGrid_SelectedCellsChanged enables it once rows are
            // selected.
            buttonRemove.IsEnabled = false;

            Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");

            // Params to bind Del key
            var ctx = new ActionCommand(_DoDelete);
            // The binding sits on the grid, so Delete runs _DoDelete only while keyboard input
            // goes to the grid.
            var kb  = new System.Windows.Input.KeyBinding(ctx, System.Windows.Input.Key.Delete, System.Windows.Input.ModifierKeys.None);
            dataGrid.InputBindings.Add(kb);
        }

        public void RefreshSettings()
        {
            // Each call wraps the extensions in new row objects, replacing the previous rows.
            dataGrid.ItemsSource = _configApp.Config.Layers.ActiveLayer.Extensions.Select(e => new ExtensionsDataGridItem(_configApp, e, _icon)).ToList();
        }
    }

    public partial class ExtensionsPanelControl
    {
        /// <summary>
        /// Grid row wrapper: edits go directly into the wrapped Extension and refresh the window
        /// title.
        /// </summary>
        private class ExtensionsDataGridItem
        {
            private IConfigApp _configApp;

            public Extension Extension { get; private set; }
            public string Name
            {
                get
                {
                    return Extension.Name;
                }

                set
                {
                    // The check runs before normalizing: " ..txt " becomes "txt" and is stored as
                    // ".txt", while setting "txt" over ".txt" still writes and refreshes. Input
                    // that trims to nothing throws and leaves Name unchanged.
                    if (Extension.Name != value)
                    {
                        value = value.Trim().TrimStart('.');

                        if (string.IsNullOrEmpty(value))
                        {
                            throw new System.ArgumentException("The file extension cannot be empty");
                        }

                        Extension.Name = "." + value;
                        _configApp.RefreshTitle();
                    }
                }
            }
            public string ProgId
            {
                get
                {
                    return Extension.ProgId;
                }

                set
                {
                    // ProgId and MimeType are stored exactly as given, with no trimming or checks.
                    Extension.ProgId = value;
                    _configApp.RefreshTitle();
                }
            }
            public string MimeType
            {
                get
                {
                    return Extension.MimeType;
                }
                set
                {
                    Extension.MimeType = value;
                    _configApp.RefreshTitle();
                }
            }
            public ImageSource IconSource { get; private set; }

            public ExtensionsDataGridItem(IConfigApp configApp, Extension ext, ImageSource icon)
            {
                this._configApp = configApp;

                this.Extension  = ext;
                this.IconSource = icon;
            }
        }

        private IConfigApp _configApp;

        private readonly ImageSource _icon;

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new ExtensionForm(_configApp))
            {
                if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
                {
                    RefreshSettings();
                    _configApp.RefreshTitle();

                    // Selects the last row after the reload; with an empty grid this is -1,
                    // meaning no selection.
                    dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
                }
            }
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        private void _DoDelete()
        {
            // Keeps the first selected index so selection stays at the same position after the
            // reload.
            var selectionIndex = dataGrid.SelectedIndex;
            // SelectedItems is read before RefreshSettings replaces the rows; each wrapped
            // Extension is removed from the layer's list.
            foreach (ExtensionsDataGridItem item in dataGrid.SelectedItems)
            {
                _configApp.Config.Layers.ActiveLayer.Extensions.Remove(item.Extension);
            }

            RefreshSettings();
            _configApp.RefreshTitle();

            // Clamps the index, e.g. deleting the last of three rows at index 2 moves selection to
            // index 1; deleting every row gives -1.
            if (selectionIndex >= dataGrid.Items.Count)
            {
                selectionIndex = (dataGrid.Items.Count - 1);
            }

            dataGrid.SelectedIndex = selectionIndex;
        }

        private void DataGrid_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            buttonRemove.IsEnabled = (dataGrid.SelectedItems.Count > 0);
        }

        /// <summary>
        /// The button image is reapplied whenever the enabled state changes, so it matches that
        /// state.
        /// </summary>
        private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");
        }

        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, buttonRemove, "icon-trash-alt-solid{0}");
        }
    }
}
