using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Network
{
    /// <summary>
    /// Interaction logic for DnsPanelControl.xaml
    /// </summary>
    public partial class DnsPanelControl : UserControl
    {
        /// <summary>
        /// Class used to encapsulate a DnsEntry for the DataGrid
        /// </summary>
        private class DnsPanelDataGridObject
        {
            /// <summary>
            /// Grid row wrapper. Cell edits are passed straight to the wrapped DnsEntry.
            /// </summary>
            private IConfigApp _configApp;

            /// <summary>
            /// Kept so deletion can remove this exact entry from Config.Dns.
            /// </summary>
            public DnsEntry Dns { get; private set; }

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            /// <value>
            /// The name.
            /// </value>
            public string Name
            {
                get
                {
                    return Dns.Name;
                }
                set
                {
                    // The columns update on every keystroke. The comparison skips RefreshTitle
                    // when a write changes nothing.
                    if (Dns.Name != value)
                    {
                        Dns.Name = value;
                        _configApp.RefreshTitle();
                    }
                }
            }

            /// <summary>
            /// Gets or sets the redirect.
            /// </summary>
            /// <value>
            /// The redirect.
            /// </value>
            public string Redirect
            {
                get
                {
                    return Dns.Redirect;
                }
                set
                {
                    if (Dns.Redirect != value)
                    {
                        Dns.Redirect = value;
                        _configApp.RefreshTitle();
                    }
                }
            }

            /// <summary>
            /// Initializes a new instance of the DnsPanelDataGridObject class.
            /// </summary>
            /// <param name="configApp">The config app.</param>
            /// <param name="dns">The DNS entry.</param>
            public DnsPanelDataGridObject(IConfigApp configApp, DnsEntry dns)
            {
                _configApp = configApp;
                Dns = dns;
            }
        }

        private IConfigApp _configApp;

        /// <summary>
        /// Initializes a new instance of the DnsPanelControl class.
        /// </summary>
        public DnsPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;

            // Changing from the default true fires IsEnabledChanged, which sets the remove image.
            // The add button stays enabled and gets no such event, so its image is set explicitly
            // below.
            buttonRemove.IsEnabled = false;
            Helper.SetActionButtonImage(this, buttonAdd, "icon-file-import-solid{0}");

            // The Delete key on the grid runs the same removal as the Remove button.
            dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            // This detaches the grid from config until RefreshSettings binds it again.
            dataGrid.ItemsSource = null;
        }

        /// <summary>
        /// Refreshes the settings.
        /// </summary>
        public void RefreshSettings()
        {
            // A new row list is built each time, so the grid's selection is lost and callers
            // restore it. The list is a snapshot: config changes show only after the next call.
            dataGrid.ItemsSource = _configApp.Config.Dns.Select(d =>
            {
                return new DnsPanelDataGridObject(_configApp, d);
            }).ToList();
        }

        #region private
        /// <summary>
        /// Handles the Click event of the buttonAdd control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            // Placeholder values for the user to edit.
            _configApp.Config.Dns.Add(new DnsEntry("source", "target"));
            RefreshSettings();
            // The new entry is last, so its row is selected.
            dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
            _configApp.RefreshTitle();
        }

        /// <summary>
        /// Handles the Click event of the buttonRemove control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        /// <summary>
        /// Deletes currently selected items
        /// </summary>
        private void _DoDelete()
        {
            // Every selected row is removed from config. The grid still shows the old list until
            // the refresh below.
            foreach (var item in dataGrid.SelectedItems.Cast<DnsPanelDataGridObject>().ToList())
            {
                _configApp.Config.Dns.Remove(item.Dns);
            }
            // This is read before the refresh, so it is the first selected row's index in the old
            // list.
            int selectedIndex = dataGrid.SelectedIndex;
            RefreshSettings();
            _configApp.RefreshTitle();
            // Example: with 3 rows and the last one (index 2) deleted, 2 remain and index 1 is
            // selected. When no rows remain, -1 clears the selection.
            if (selectedIndex >= dataGrid.Items.Count) selectedIndex = dataGrid.Items.Count - 1;
            dataGrid.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Handles the IsEnabledChanged event of the ButtonAdd control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This runs on each enabled-state change, so the image is set again for the new state.
            Helper.SetActionButtonImage(this, sender as Button, "icon-file-import-solid{0}");
        }

        /// <summary>
        /// Handles the IsEnabledChanged event of the ButtonRemove control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
        }

        /// <summary>
        /// Handles the SelectedCellsChanged event of the dataGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectedCellsChangedEventArgs"/> instance containing the event data.</param>
        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Remove is enabled only while at least one row is selected.
            buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
        }
        #endregion
    }
}
