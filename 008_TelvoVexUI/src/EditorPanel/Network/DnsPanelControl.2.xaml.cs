/*
 * Lets the user view, add and delete the config's DNS entries in a data grid. Each row wraps one
 * entry from `_configApp.Config.Dns`, so cell edits write straight into that entry. Adding and
 * deleting work the other way: they change the config list first and then rebuild the whole row
 * list from it. Every real change also refreshes the application title.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvoVex.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel.Network
{
  /// <summary>
  /// Interaction logic for DnsPanelControl.xaml
  /// </summary>
  public partial class DnsPanelControl : System.Windows.Controls.UserControl
  {
    private IConfigApp _configApp;

    public DnsPanelControl(IConfigApp configApp)
    {
      InitializeComponent();

      _configApp = configApp;

      // Remove stays disabled until the grid has a selection; DataGrid_SelectedCellsChanged
      // switches it on and off after that.
      buttonRemove.IsEnabled = false;

      Helper.SetActionButtonImage(this, buttonAdd, "icon-file-import-solid{0}");

      //this is required for the "delete" trigger
      dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
    }

    public void Reset()
    {
      dataGrid.ItemsSource = null;
    }

    public void RefreshSettings()
    {
      // Builds new wrapper objects on every call, so any selection or row object held from before
      // the call no longer belongs to the grid.
      dataGrid.ItemsSource = _configApp.Config.Dns.Select(d => new DnsPanelDataGridObject(_configApp, d)).ToList();
    }

    private void ButtonAdd_Click(object sender, RoutedEventArgs e)
    {
      _configApp.Config.Dns.Add(new DnsEntry("source", "target"));
      this.RefreshSettings();

      // Selects the last row of the rebuilt grid so the new placeholder entry is ready to edit.
      dataGrid.SelectedIndex = dataGrid.Items.Count - 1;

      _configApp.RefreshTitle();
    }

    private void ButtonRemove_Click(object sender, RoutedEventArgs e)
    {
      _DoDelete();
    }

    private void _DoDelete()
    {
      foreach (DnsPanelDataGridObject item in dataGrid.SelectedItems) {
        _configApp.Config.Dns.Remove(item.Dns);
      }

      // The old index is read before the rebuild and clamped after it. For example, with three
      // rows and index 2 deleted, two rows remain and the index becomes 1. Deleting the only row
      // gives -1, which clears the selection.
      int selectedOldIndex = dataGrid.SelectedIndex;
      this.RefreshSettings();
      
      _configApp.RefreshTitle();

      if (selectedOldIndex >= dataGrid.Items.Count)
        selectedOldIndex = dataGrid.Items.Count - 1;

      dataGrid.SelectedIndex = selectedOldIndex;
    }

    private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      Helper.SetActionButtonImage(this, sender as Button, "icon-file-import-solid{0}");
    }

    private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
    }

    private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
      buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
    }

    private class DnsPanelDataGridObject
    {
      /// <summary>
      /// Holds the underlying entry itself; the setters below refresh the title only when the value
      /// really changes.
      /// </summary>
      public DnsEntry Dns { get; private set; }

      public String Name
      {
        get
        {
          return Dns.Name;
        }
        set
        {
          if (Dns.Name != value) {
            Dns.Name = value;
            _configApp.RefreshTitle();
          }
        }
      }

      public String Redirect
      {
        get
        {
          return Dns.Redirect;
        }
        set
        {
          if (Dns.Redirect != value) {
            Dns.Redirect = value;
            _configApp.RefreshTitle();
          }
        }
      }

      private IConfigApp _configApp;

      public DnsPanelDataGridObject(IConfigApp configApp, DnsEntry dns)
      {
        _configApp = configApp;

        Dns = dns;
      }
    }

  }
}
