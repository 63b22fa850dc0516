/*
 * Shows the active layer's file extensions in a data grid and lets the user add, edit and delete
 * them. Each row wraps one Extension, so edits in the grid write straight into the config and
 * refresh the title. Because the grid holds a copied list, every add or delete rebuilds it through
 * RefreshSettings and then restores a selection. Delete runs from the Remove button or the Delete
 * key and removes all selected rows.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    public partial class ExtensionsPanelControl : UserControl
    {
        private IConfigApp _configApp;
        private readonly ImageSource _icon;

        public ExtensionsPanelControl(IConfigApp configApp)
        {
            this.InitializeComponent();

            _configApp = configApp;
            _icon = (ImageSource)this.Resources["icon-file-regular"];

            // Starts disabled because nothing is selected yet; DataGrid_SelectedCellsChanged
            // enables it once rows are selected.
            buttonRemove.IsEnabled = false;

            Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");

            dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
        }

        public void RefreshSettings()
        {
            // ToList builds a fresh row list, so changes to the layer's list show only after this
            // runs again.
            dataGrid.ItemsSource = _configApp.ActiveLayer.Extensions.Select(e => new ExtensionsDataGridItem(_configApp, e, _icon)).ToList();
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            var ext = new PelvaZa.Config.Extension(_configApp.ActiveLayer);
            if (ExtensionWindow.ShowDialog(Application.Current.MainWindow, _configApp, ext))
            {
                ((PelvaZa.Config.ConfigList<PelvaZa.Config.Extension>)_configApp.ActiveLayer.Extensions).Add(ext);
                RefreshSettings();
                _configApp.RefreshTitle();
                // The new extension was appended to the end, so the last row is the one selected.
                dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
            }
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        private void _DoDelete()
        {
            var index = dataGrid.SelectedIndex;
            foreach (ExtensionsDataGridItem item in dataGrid.SelectedItems)
            {
                ((PelvaZa.Config.ConfigList<PelvaZa.Config.Extension>)item.Extension.Layer.Extensions).Remove(item.Extension);
            }
            RefreshSettings();
            _configApp.RefreshTitle();

            // Keeps the selection at the old row index, clamped to the shorter list: deleting the
            // last of 3 rows (index 2) selects index 1, and deleting every row gives -1, which
            // leaves nothing selected.
            if (index >= dataGrid.Items.Count)
            {
                index = dataGrid.Items.Count - 1;
            }
            dataGrid.SelectedIndex = index;
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
        }

        private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reapplies the button image whenever the enabled state changes, passing Helper the
            // key pattern with its {0} placeholder.
            Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");
        }

        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, buttonRemove, "icon-trash-alt-solid{0}");
        }

        private class ExtensionsDataGridItem
        {
            private IConfigApp _configApp;

            public PelvaZa.Config.Extension Extension { get; private set; }
            public string Name
            {
                get { return Extension.Name; }
                set 
                {
                    // The comparison uses the raw input, before any trimming.
                    if (Extension.Name != value)
                    {
                        // Whitespace and leading dots are stripped and exactly one dot is put
                        // back, so " ..txt " becomes ".txt"; input made only of dots or spaces
                        // throws.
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
                get { return Extension.ProgId; }
                // Unlike Name, ProgId and MimeType are stored exactly as given, with no check or
                // normalising.
                set { Extension.ProgId = value; _configApp.RefreshTitle(); }
            }
            public string MimeType
            {
                get { return Extension.MimeType; }
                set { Extension.MimeType = value; _configApp.RefreshTitle(); }
            }
            public ImageSource IconSource { get; private set; }

            public ExtensionsDataGridItem(IConfigApp configApp, PelvaZa.Config.Extension ext, ImageSource icon)
            {
                _configApp = configApp;
                Extension = ext;
                IconSource = icon;
            }
        }
    }
}
