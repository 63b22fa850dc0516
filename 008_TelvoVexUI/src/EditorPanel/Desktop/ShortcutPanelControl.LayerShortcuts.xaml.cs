/*
 * Edits the children of one shortcut folder in a data grid and keeps the folder's tree item in
 * step. RefreshSettings stores the folder, sets its tree icon and rebuilds the grid from fresh
 * ShortcutDataGridItem wrappers. The button handlers read _shortcutItem, which stays null until
 * RefreshSettings has run. Each add, edit, rename or delete changes the folder's Children,
 * rebuilds the grid and calls RefreshTitle on the shared IConfigApp. Changes that touch folders
 * also call RefreshChildren so the tree shows them. Selection changes decide which buttons are
 * enabled.
 */
namespace TelvoVex.UI.EditorPanel.Desktop {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	using TelvoVex.Common;
	using TelvoVex.UI.EditorPanel.Desktop;
	using PelvaZa.Config;

	/// <summary>
	/// Interaction logic for ShortcutPanelControl.LayerShortcuts.xaml
	/// </summary>
	public partial class ShortcutPanelControl : UserControl {
		/// <summary>
		/// Shared application object. Every change made through this control ends with a
		/// RefreshTitle call on it.
		/// </summary>
		private IConfigApp           _configApp;
		/// <summary>
		/// The folder whose children the grid lists. It is null until RefreshSettings supplies one,
		/// and every handler below dereferences it.
		/// </summary>
		private DesktopPanelControl.ShortcutTreeViewItem _shortcutItem = null;

		/// <summary>
		/// Icons loaded once from the control's resources. The grid rows get the file and folder
		/// icons, and ChangeShortcutTreeViewIconIf gives the tree item one of the four folder
		/// icons.
		/// </summary>
		private readonly ImageSource _defaultIcon;
		private readonly ImageSource _folderIcon;
		private readonly ImageSource _folderRootIcon;
		private readonly ImageSource _folderIconEmpty;
		private readonly ImageSource _folderRootIconEmpty;

		public ShortcutPanelControl(IConfigApp configApp) {
			this.InitializeComponent();

			_configApp = configApp;
			_defaultIcon     = (ImageSource)this.Resources["icon-file-regular"];
			_folderIcon      = (ImageSource)this.Resources["icon-folder-open-solid"];
			_folderRootIcon  = (ImageSource)this.Resources["icon-folder-open-regular"];
			_folderIconEmpty = (ImageSource)this.Resources["icon-folder-closed-solid"];
			_folderRootIconEmpty = (ImageSource)this.Resources["icon-folder-closed-regular"];
			// Nothing is selected yet, so edit and remove start disabled until
			// DataGrid_SelectedCellsChanged turns them on.
			this.buttonEditShortcut.IsEnabled = false;
			this.buttonRemove.IsEnabled       = false;

			// Sets the first images of the two always-present buttons. The IsEnabledChanged
			// handlers reapply these patterns later, with {0} left as a placeholder for Helper.
			Helper.SetActionButtonImage(this, this.buttonAddShortcuts, "icon-file-add-solid{0}");
			Helper.SetActionButtonImage(this, this.buttonAddFolder,    "icon-folder-plus-solid{0}");

			// The Delete key in the grid removes the selected rows through the same path as the
			// remove button.
			this.dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
		}

		/// <summary>
		/// Replaces the grid's whole item list with new wrappers, so any earlier wrapper and its
		/// cached icon are dropped. Handlers call this after each change instead of updating single
		/// rows.
		/// </summary>
		public void RefreshSettings(DesktopPanelControl.ShortcutTreeViewItem shortcutItem) {
			_shortcutItem = shortcutItem;
			this.ChangeShortcutTreeViewIconIf(_shortcutItem);
			this.dataGrid.ItemsSource = _shortcutItem.Shortcut.Children.Select(c => new ShortcutDataGridItem(_configApp, c, shortcutItem, _defaultIcon, _folderIcon, _folderIconEmpty)).ToList();
		}

		/// <summary>
		/// Chooses between root (IsDefaultFolder) and ordinary folder icons, open when the folder
		/// has children and closed when it is empty. For example, a non-root folder that just lost
		/// its last child gets _folderIconEmpty.
		/// </summary>
		public void ChangeShortcutTreeViewIconIf(DesktopPanelControl.ShortcutTreeViewItem shortcutItem) {
			if(shortcutItem.Shortcut.Children.Count > 0) {
				shortcutItem.IconSource = shortcutItem.IsDefaultFolder ? _folderRootIcon : _folderIcon;
			} else {
				shortcutItem.IconSource = shortcutItem.IsDefaultFolder ? _folderRootIconEmpty : _folderIconEmpty;
			}
		}

		/// <summary>
		/// Row model for one child Shortcut. It exposes read-only column strings, an editable Name
		/// and an icon computed per row.
		/// </summary>
		private class ShortcutDataGridItem {
			private IConfigApp                          _configApp;
			private DesktopPanelControl.ShortcutTreeViewItem _treeItemParent;
			private ImageSource                         _icon;
			private readonly ImageSource                _defaultIcon;
			private readonly ImageSource                _folderIcon;
			private readonly ImageSource                _folderIconEmpty;

			public Shortcut Shortcut {
				get; private set;
			}

			public string Name {
				get {
					return this.Shortcut.Filename;
				}
				// The comparison uses the untrimmed value, so " a " against "a" still passes and
				// stores "a". A trimmed name with a character invalid in file names throws
				// ArgumentException before anything changes. After a rename, the parent tree item
				// reloads its children and the title is refreshed.
				set {
					if(this.Shortcut.Filename != value) {
						string trimmedValue = value.Trim();
						if(trimmedValue.IndexOfAny(global::System.IO.Path.GetInvalidFileNameChars()) >= 0) {
							throw new ArgumentException("Filename contains invalid characters");
						}
						this.Shortcut.Filename = trimmedValue;
						_treeItemParent.RefreshChildren();
						_configApp.RefreshTitle();
					}
				}
			}

			public string Target {
				get {
					// Folder rows show an empty Target, and likewise empty Arguments and
					// Description below.
					if(this.Shortcut.Folder) {
						return string.Empty;
					}
					if(this.Shortcut == null) {
						return "?";
					}
					return this.Shortcut.Target.ToString();
				}
			}

			public string Arguments {
				get {
					if(this.Shortcut.Folder) {
						return string.Empty;
					}
					return this.Shortcut.Arguments;
				}
			}

			public string Description {
				get {
					if(this.Shortcut.Folder) {
						return string.Empty;
					}
					return this.Shortcut.Description;
				}
			}

			/// <summary>
			/// Folder rows use the open or closed folder icon by child count. A shortcut without
			/// ResourceIcon uses the default file icon. Otherwise its small bitmap is converted
			/// once and cached in _icon for later reads.
			/// </summary>
			public ImageSource IconSource {
				get {
					if(this.Shortcut.Folder) {
						if(this.Shortcut.Children.Count > 0) {
							return _folderIcon;
						}
						return _folderIconEmpty;
					}
					if(Shortcut.ResourceIcon == null) {
						return _defaultIcon;
					}
					if(this._icon == null) {
						// The GDI bitmap goes through PNG in memory. CacheOption OnLoad makes
						// BitmapImage read the whole stream during EndInit, so the image survives
						// the stream being disposed at the end of the using block.
						using(global::System.IO.MemoryStream stream = new global::System.IO.MemoryStream()) {
							this.Shortcut.ResourceIcon.GetSmallBitmap().Save(stream, global::System.Drawing.Imaging.ImageFormat.Png);
							// Rewinds after Save so decoding starts at the first byte rather than
							// at the end.
							stream.Position = 0;
							global::System.Windows.Media.Imaging.BitmapImage result = new global::System.Windows.Media.Imaging.BitmapImage();
							result.BeginInit();
							result.StreamSource = stream;
							result.CacheOption  = global::System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
							result.EndInit();

							this._icon = result;
						}
					}
					return this._icon;
				}
			}

			public ShortcutDataGridItem(IConfigApp configApp, Shortcut shortcut, DesktopPanelControl.ShortcutTreeViewItem treeItemParent, ImageSource defaultIcon, ImageSource folderIcon, ImageSource folderIconEmpty) {
				_configApp       = configApp;
				this.Shortcut    = shortcut;
				_treeItemParent  = treeItemParent;
				_defaultIcon     = defaultIcon;
				_folderIcon      = folderIcon;
				_folderIconEmpty = folderIconEmpty;
			}
		}

		private void ButtonAddShortcuts_Click(object sender, RoutedEventArgs e) {
			// The new Shortcut gets the folder's Layer and the folder itself. It is added to
			// Children only if the dialog returns true, while the grid and title are refreshed
			// either way.
			var scNew = new Shortcut(_shortcutItem.Shortcut.Layer, _shortcutItem.Shortcut);
			if(EditShortcutWindow.ShowDialog(Application.Current.MainWindow, _configApp, scNew)) {
				this._shortcutItem.Shortcut.Children.Add(scNew);
			}
			this.RefreshSettings(this._shortcutItem);
			_configApp.RefreshTitle();
		}

		private void ButtonAddFolder_Click(object sender, RoutedEventArgs e) {
			this._shortcutItem.Shortcut.AddNewFolder();
			this.RefreshSettings(this._shortcutItem);
			this._shortcutItem.RefreshChildren();
			_configApp.RefreshTitle();
			// Selects the last grid row after the rebuild.
			this.dataGrid.SelectedIndex = this.dataGrid.Items.Count - 1;
		}

		private void ButtonRemove_Click(object sender, RoutedEventArgs e) {
			this._DoDelete();
		}

		/// <summary>
		/// Removes each selected row's Shortcut, then rebuilds the grid and clamps the old index to
		/// the new row count. For example, with five rows and row 4 selected and deleted, four rows
		/// remain and index 4 clamps to 3. If no rows remain, the index becomes -1, which means no
		/// selection.
		/// </summary>
		private void _DoDelete() {
			int  selectedIndex  = this.dataGrid.SelectedIndex;
			bool bFoldersDeleted = false;

			foreach(ShortcutDataGridItem item in this.dataGrid.SelectedItems) {
				_shortcutItem.Shortcut.Children.Remove(item.Shortcut);
				bFoldersDeleted |= item.Shortcut.Folder;
			}

			this.RefreshSettings(_shortcutItem);
			// The tree item reloads its children only when at least one removed Shortcut was a
			// folder.
			if(bFoldersDeleted) {
				this._shortcutItem.RefreshChildren();
			}
			_configApp.RefreshTitle();

			if(selectedIndex >= this.dataGrid.Items.Count) {
				selectedIndex = this.dataGrid.Items.Count - 1;
			}
			this.dataGrid.SelectedIndex = selectedIndex;
		}

		private void ButtonEditShortcut_Click(object sender, RoutedEventArgs e) {
			// This handler is reached only with exactly one non-folder row selected, per
			// DataGrid_SelectedCellsChanged. Its Shortcut is edited in place, and the grid and
			// title refresh whether or not the dialog was confirmed.
			Shortcut shortcut = (this.dataGrid.SelectedItem as ShortcutDataGridItem).Shortcut;
			if(EditShortcutWindow.ShowDialog(Application.Current.MainWindow, _configApp, shortcut)) {
				if(!_shortcutItem.Shortcut.Children.Any(sc => sc.Filename == shortcut.Filename)) {
					// Add only if it is a new shortcut (same filename => no new shortcut)
					this._shortcutItem.Shortcut.Children.Add(shortcut);
				}
			}

			this.RefreshSettings(this._shortcutItem);
			_configApp.RefreshTitle();
		}

		private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) {
			// Edit needs exactly one selected row that is not a folder, and remove needs at least
			// one. With no selection the && stops before SelectedItem is cast.
			this.buttonEditShortcut.IsEnabled = this.dataGrid.SelectedItems.Count == 1 && !(this.dataGrid.SelectedItem as ShortcutDataGridItem).Shortcut.Folder;
			this.buttonRemove.IsEnabled = this.dataGrid.SelectedItems.Count > 0;
		}

		/// <summary>
		/// Each IsEnabledChanged handler reapplies its button's image pattern whenever the enabled
		/// state flips.
		/// </summary>
		private void ButtonAddShortcuts_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonAddShortcuts, "icon-file-add-solid{0}");
		}

		private void ButtonEditShortcut_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonEditShortcut, "icon-file-solid{0}");
		}

		private void ButtonAddFolder_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonAddFolder, "icon-folder-plus-solid{0}");
		}

		private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonRemove, "icon-trash-alt-solid{0}");
		}
	}
}
