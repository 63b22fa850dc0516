/*
 * Lists the active layer's ProgIds in a data grid and lets the user add, edit and delete them.
 * Each row wraps a ProgId in ProgIdDataGridItem, which renames it in place and turns its resource
 * icon into a WPF image. After every change the grid's item list is rebuilt from
 * ActiveLayer.ProgIds, and the tree view and title are refreshed through callbacks. The Edit and
 * Remove buttons follow the selection, and the Delete key uses the same removal path as the Remove
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelvoVex.UI.Controls;
using TelvoVex.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel.Desktop {
	/// <summary>
	/// Interaction logic for ProgIdPanelControl.xaml
	/// </summary>
	public partial class ProgIdPanelControl : UserControl {
		private class ProgIdDataGridItem {
			private IConfigApp _configApp;
			private ImageSource _icon;
			private readonly ImageSource _defaultIcon;

			public ProgId ProgId { get; private set; }

			public string Name {
				get {
					return ProgId.Name;
				}
				set {
					if (ProgId.Name != value) {
						// The check compares the untrimmed value, so " x" against a stored "x"
						// still sets "x" and refreshes the title.
						ProgId.Name = value.Trim();
						_configApp.RefreshTitle();
					}
				}
			}

			public string Description {
				get {
					return ProgId.Description;
				}
			}

			public ImageSource IconSource {
				get {
					// Converts the icon's small bitmap to PNG once per row object and caches it in
					// _icon; with no resource icon, the shared default is used.
					if (ProgId.ResourceIcon != null) {
						if (_icon == null) {
							using (MemoryStream memory = new MemoryStream()) {
								ProgId.ResourceIcon.GetSmallBitmap().Save(memory, System.Drawing.Imaging.ImageFormat.Png);
								memory.Position = 0;
								var bitmapImage = new BitmapImage();
								bitmapImage.BeginInit();
								bitmapImage.StreamSource = memory;
								// OnLoad reads the whole stream during EndInit, so the image stays
								// usable after the using block disposes the stream.
								bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
								bitmapImage.EndInit();
								_icon = bitmapImage;
							}
						}
						return _icon;
					}

					return _defaultIcon;
				}
			}

			public ProgIdDataGridItem(IConfigApp configApp, ProgId progId, ImageSource defaultIcon) {
				_configApp = configApp;
				ProgId = progId;
				_defaultIcon = defaultIcon;
			}
		}

		private IConfigApp _configApp;
		private Action _refreshTreeView;
		private readonly ImageSource _defaultIcon;

		public ProgIdPanelControl(IConfigApp configApp, Action refreshTreeView) {
			InitializeComponent();

			_configApp = configApp;
			_refreshTreeView = refreshTreeView;
			_defaultIcon = (ImageSource)this.Resources["icon-file-regular"];
			buttonEdit.IsEnabled = false;
			buttonRemove.IsEnabled = false;
			Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");

			// Delete on the grid runs the same _DoDelete as the Remove button.
			this.dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
		}

		public void RefreshSettings() {
			// Makes new row objects every time, so cached icons are rebuilt after each refresh;
			// ToList keeps the grid's list separate from ProgIds.
			dataGrid.ItemsSource = _configApp.ActiveLayer.ProgIds.Select(p => new ProgIdDataGridItem(_configApp, p, _defaultIcon)).ToList();
		}

		private void ButtonAdd_Click(object sender, RoutedEventArgs e) {
			ProgId progId = new ProgId(_configApp.ActiveLayer);

			if (ProgIDWindow.ShowDialog(Application.Current.MainWindow, _configApp, progId)) {
				_configApp.ActiveLayer.ProgIds.Add(progId);
				RefreshSettings();
				_refreshTreeView();
				_configApp.RefreshTitle();
				// New ProgIds are added at the end, so the last row is the one just created.
				dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
			}
		}

		private void ButtonEdit_Click(object sender, RoutedEventArgs e) {
			if (dataGrid.SelectedItems.Count != 1) {
				return;
			}

			ProgIdDataGridItem item = dataGrid.SelectedItem as ProgIdDataGridItem;

			if (ProgIDWindow.ShowDialog(Application.Current.MainWindow, _configApp, item.ProgId)) {
				RefreshSettings();
				_refreshTreeView();
				_configApp.RefreshTitle();
			}
		}

		private void ButtonRemove_Click(object sender, RoutedEventArgs e) {
			_DoDelete();
		}

		private void _DoDelete() {
			// Always remove the lowest selected index
			int index = dataGrid.SelectedIndex;

			// Remove all selected items
			foreach (ProgIdDataGridItem item in dataGrid.SelectedItems) {
				// Removes from the ProgId's own layer list, not from the grid's list, so looping
				// over SelectedItems is not disturbed.
				item.ProgId.Layer.ProgIds.Remove(item.ProgId);
			}

			// Update the UI
			RefreshSettings();
			_refreshTreeView();
			_configApp.RefreshTitle();

			// Restore the selection
			if (index >= dataGrid.Items.Count) {
				// Moves the selection back when the end was deleted. For example, with 5 rows,
				// deleting row 4 leaves 4 rows, so index 3 is selected. Deleting every row gives
				// -1, which clears the selection.
				index = dataGrid.Items.Count - 1;
			}

			dataGrid.SelectedIndex = index;
		}

		private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) {
			// Edit needs exactly one row; Remove needs at least one.
			buttonEdit.IsEnabled = (dataGrid.SelectedItems.Count == 1);
			buttonRemove.IsEnabled = (dataGrid.SelectedItems.Count > 0);
		}

		/// <summary>
		/// These handlers re-apply each button's image whenever its enabled state changes.
		/// </summary>
		private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");
		}

		private void ButtonEdit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, buttonEdit, "icon-file-solid{0}");
		}

		private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, buttonRemove, "icon-trash-alt-solid{0}");
		}
	}
}
