/*
 * Lists the active layer's ProgIds in a DataGrid and adds, edits or removes them. Each ProgId is
 * wrapped in a row object that exposes the name, the description and an icon converted lazily from
 * its resource icon. After any change the grid list is rebuilt, and the tree-view callback and
 * title refresh are run. Buttons enable by selection count, and the Delete key follows the same
 * removal path as the Remove button.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel.Desktop
{
	public partial class ProgIdPanelControl : UserControl
	{
		// Support binding to DataGrid.
		// Have to wrap object in another class to workaround WPF binding issue.
		private class ProgIdDataGridItem
		{
			private IConfigApp _configApp;
			/// <summary>
			/// Converted icon, cached on first read. RefreshSettings builds new wrappers, so a
			/// changed resource icon appears after the next refresh.
			/// </summary>
			private ImageSource _icon;
			private readonly ImageSource _defaultIcon;

			public ProgId ProgId { get; private set; }

			public string Name
			{
				get
				{
					return ProgId.Name;
				}
				set
				{
					// Compares against the raw value but stores it trimmed; for example, " abc "
					// is saved as "abc".
					if (ProgId.Name != value)
					{
						ProgId.Name = value.Trim();
						_configApp.RefreshTitle();
					}
				}
			}

			public string Description
			{
				get
				{
					return ProgId.Description;
				}
			}

			public ImageSource IconSource
			{
				get
				{
					if (ProgId.ResourceIcon != null)
					{
						if (_icon == null)
						{
							// The small bitmap is saved as PNG and the stream is rewound; OnLoad
							// makes the image read all of it before the stream is disposed.
							using (var ms = new MemoryStream())
							{
								ProgId.ResourceIcon.GetSmallBitmap().Save(ms, ImageFormat.Png);
								ms.Position = 0;

								var img = new BitmapImage();
								img.BeginInit();
								img.StreamSource = ms;
								img.CacheOption = BitmapCacheOption.OnLoad;
								img.EndInit();
								_icon = img;
							}
						}
						return _icon;
					}
					// Used when the ProgId has no resource icon.
					return _defaultIcon;
				}
			}

			public ProgIdDataGridItem(IConfigApp configApp, ProgId progId, ImageSource defaultIcon)
			{
				_configApp = configApp;
				ProgId = progId;
				_defaultIcon = defaultIcon;
			}
		}

		private IConfigApp _configApp;
		private Action _refreshTreeView;
		private readonly ImageSource _defaultIcon;

		public ProgIdPanelControl(IConfigApp configApp, Action refreshTreeView)
		{
			InitializeComponent();
			_configApp = configApp;
			_refreshTreeView = refreshTreeView;
			_defaultIcon = (ImageSource)Resources["icon-file-regular"];
			buttonEdit.IsEnabled = false;
			buttonRemove.IsEnabled = false;
			Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");

			// Delete in the grid runs the same removal as the Remove button.
			dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
		}

		public void RefreshSettings()
		{
			// Workaround the DataGrid issue with not updating the icon.
			dataGrid.ItemsSource = _configApp.Config.Layers.ActiveLayer.ProgIds.Select(p => new ProgIdDataGridItem(_configApp, p, _defaultIcon)).ToList();
		}

		private void ButtonAdd_Click(object sender, RoutedEventArgs e)
		{
			using (var form = new ProgIDForm(_configApp))
			{
				if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					RefreshSettings();
					_refreshTreeView();
					_configApp.RefreshTitle();
					// Selects the last row after adding.
					dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
				}
			}
		}

		private void ButtonEdit_Click(object sender, RoutedEventArgs e)
		{
			// Editing needs exactly one selected row, matching the Edit button's enabled rule.
			if (dataGrid.SelectedItems.Count != 1) return;
			var dgi = dataGrid.SelectedItem as ProgIdDataGridItem;
			using (var form = new ProgIDForm(_configApp, dgi.ProgId))
			{
				if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					RefreshSettings();
					_refreshTreeView();
					_configApp.RefreshTitle();
				}
			}
		}

		private void ButtonRemove_Click(object sender, RoutedEventArgs e)
		{
			_DoDelete();
		}

		private void _DoDelete()
		{
			// The index is kept so the selection lands near the removed rows. Example: with 3 rows
			// and row 2 deleted, 2 remain and the index is clamped to 1; if every row is deleted
			// it becomes -1, which clears the selection.
			var iIndex = dataGrid.SelectedIndex;
			foreach (ProgIdDataGridItem item in dataGrid.SelectedItems)
			{
				_configApp.Config.Layers.ActiveLayer.ProgIds.Remove(item.ProgId);
			}
			RefreshSettings();
			_refreshTreeView();
			_configApp.RefreshTitle();

			// Set the resulting index
			if (iIndex >= dataGrid.Items.Count)
			{
				iIndex = dataGrid.Items.Count - 1;
			}
			dataGrid.SelectedIndex = iIndex;
		}

		private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
			// Edit is enabled for exactly one selected row; Remove for one or more.
			buttonEdit.IsEnabled = dataGrid.SelectedItems.Count == 1;
			buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
		}

		private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Each button's image is reset whenever its enabled state changes, using its icon name
			// pattern.
			Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");
		}

		private void ButtonEdit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, buttonEdit, "icon-file-solid{0}");
		}

		private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, buttonRemove, "icon-trash-alt-solid{0}");
		}
	}
}
