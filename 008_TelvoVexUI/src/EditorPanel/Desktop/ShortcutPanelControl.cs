/*
 * Shows the children of one shortcut tree node as data grid rows and lets the user add, edit,
 * rename and delete them. Every handler works on the node stored by RefreshSettings, so that must
 * run before any button is used. Each model change is followed by a rebuild of the rows and a
 * RefreshTitle call on the config app. Rows are new wrappers on each rebuild, so per-row state
 * such as a cached icon lasts only until the next refresh. The tree node refreshes its children
 * after a folder is added or removed and after any rename in the grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using PelvaZa.Config;
using TelvoVex.UI.EditorPanel.Desktop.XamlResources;

namespace TelvoVex.UI.EditorPanel.Desktop
{
	public partial class ShortcutPanelControl : UserControl
	{
		#region Fields

		 /// <summary>
		 /// Receives RefreshTitle after every change; also handed to the edit form and to each row.
		 /// </summary>
		 private IConfigApp _configApp;
		 /// <summary>
		 /// Tree node whose shortcut children are listed; null until RefreshSettings first runs.
		 /// </summary>
		 private DesktopPanelControl.ShortcutTreeViewItem _shortcutItem;
		 /// <summary>
		 /// Shared icons from the control's resources: the file icon for shortcuts without a
		 /// resource icon, the folder icon for folder rows.
		 /// </summary>
		 private readonly ImageSource _defaultIcon;
		 private readonly ImageSource _folderIcon;
		 #endregion

		 #region Constructors

		 public ShortcutPanelControl(IConfigApp configApp)
		 {
			 InitializeComponent();
			 _configApp = configApp;
			 _defaultIcon = (ImageSource)Resources["icon-file-regular"];
			 _folderIcon = (ImageSource)Resources["icon-folder-open-regular"];
			 // Edit and Remove stay disabled until DataGrid_SelectedCellsChanged enables them for
			 // a selection.
			 buttonEditShortcut.IsEnabled = false;
			 buttonRemove.IsEnabled = false;

			 Helper.SetActionButtonImage(this, buttonAddShortcuts, "icon-file-add-solid{0}");
			 Helper.SetActionButtonImage(this, buttonAddFolder, "icon-folder-plus-solid{0}");
			 // The Delete key in the grid runs the same removal as the Remove button.
			 dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
		 }
		 
		 #endregion

		 #region Methods

		 public void RefreshSettings(DesktopPanelControl.ShortcutTreeViewItem shortcutItem)
		 {
			 _shortcutItem = shortcutItem;
			 // Rebuilds the rows from the current children; the ToList snapshot means later
			 // changes to Children are not shown until this runs again.
			 dataGrid.ItemsSource = _shortcutItem.Shortcut.Children.Select(c => new ShortcutDataGridItem(_configApp, c, shortcutItem, _defaultIcon, _folderIcon)).ToList();
		 }

		 #endregion

		 #region EventsHandlers

		 private void ButtonAddShortcuts_Click(object sender, RoutedEventArgs e)
		 {
			 using (var form = new EditShortcutForm(_configApp)) {
				 // The shortcut is built and added only on OK; cancelling leaves the model
				 // untouched.
				 if (System.Windows.Forms.DialogResult.OK == form.ShowDialog()) {
					 var newShortcut = new MsiShortcut(_shortcutItem.Shortcut.Config, _shortcutItem.Shortcut);
					 newShortcut.Filename = form.Filename;
					 newShortcut.Target = form.Target;
					 newShortcut.Arguments = form.Arguments;
					 newShortcut.ShowCmd = form.ShowCmd;
					 newShortcut.Description = form.Description;
					 newShortcut.ResourceIcon = form.ResourceIcon;
					 _shortcutItem.Shortcut.Children.Add(newShortcut);
					 RefreshSettings(_shortcutItem);
					 _configApp.RefreshTitle();
				 }
			 }
		 }

		 private void ButtonAddFolder_Click(object sender, RoutedEventArgs e)
		 {
			 this._shortcutItem.Shortcut.AddNewFolder();
			 this.RefreshSettings(this._shortcutItem);
			 this._shortcutItem.RefreshChildren();
			 _configApp.RefreshTitle();
			 // Selects the last row of the rebuilt grid.
			 dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
		 }

		 private void ButtonRemove_Click(object sender, RoutedEventArgs e)
		 {
			 _DoDelete();
		 }

		private void _DoDelete()
		{
			// Keeps the first selected position for after removal; with three rows and row 2
			// removed the clamp below moves it to row 1, and with every row removed it becomes -1,
			// which clears the selection.
			int newIndex = dataGrid.SelectedIndex;
			var removedFolder = false;
			// Removing from Children inside this loop works because the grid keeps showing the old
			// row list until RefreshSettings replaces it.
			foreach (ShortcutDataGridItem item in dataGrid.SelectedItems)
			{
				this._shortcutItem.Shortcut.Children.Remove(item.Shortcut);
				removedFolder |= item.Shortcut.Folder;
			}
			this.RefreshSettings(this._shortcutItem);
			// The tree node is refreshed only when a folder was among the removed rows.
			if (removedFolder)
			{
				this._shortcutItem.RefreshChildren();
			}
			_configApp.RefreshTitle();
			if (newIndex >= dataGrid.Items.Count)
				newIndex = dataGrid.Items.Count - 1;
			dataGrid.SelectedIndex = newIndex;
		}

		 private void ButtonEditShortcut_Click(object sender, RoutedEventArgs e)
		 {
			 // Reached only through the Edit button, which is enabled only when exactly one
			 // non-folder row is selected.
			 var shortcut = ((ShortcutDataGridItem)dataGrid.SelectedItem).Shortcut;
			 using (var form = new EditShortcutForm(_configApp)) {
				 form.Filename = shortcut.Filename;
				 form.Target = shortcut.Target;
				 form.Arguments = shortcut.Arguments;
				 form.ShowCmd = shortcut.ShowCmd;
				 form.Description = shortcut.Description;
				 form.ResourceIcon = shortcut.ResourceIcon;
				 // The shortcut is changed only on OK.
				 if (System.Windows.Forms.DialogResult.OK == form.ShowDialog()) {
					 shortcut.Filename = form.Filename;
					 shortcut.Target = form.Target;
					 shortcut.Arguments = form.Arguments;
					 shortcut.ShowCmd = form.ShowCmd;
					 shortcut.Description = form.Description;
					 shortcut.ResourceIcon = form.ResourceIcon;
					 RefreshSettings(_shortcutItem);
					 _configApp.RefreshTitle();
				 }
			 }
		 }

		private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
			 // The && keeps the folder check from running unless exactly one row is selected;
			 // folder rows are never opened in the shortcut form.
			 buttonEditShortcut.IsEnabled = ((dataGrid.SelectedItems.Count == 1) && !(dataGrid.SelectedItem as ShortcutDataGridItem).Shortcut.Folder);
			 buttonRemove.IsEnabled = (dataGrid.SelectedItems.Count > 0);
		 }
		 		
		 /// <summary>
		 /// These four handlers re-apply each button's image whenever its enabled state changes.
		 /// </summary>
		 private void ButtonAddShortcuts_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonAddShortcuts, "icon-file-add-solid{0}");
		 }

		 private void ButtonEditShortcut_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonEditShortcut, "icon-file-solid{0}");
		 }

		 private void ButtonAddFolder_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonAddFolder, "icon-folder-plus-solid{0}");
		 }

		 private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonRemove, "icon-trash-alt-solid{0}");
		 }

		#endregion		
		
		#region Private Members
		
		/// <summary>
		/// Grid row wrapping one shortcut; folder rows show empty Target, Parameters and
		/// Description and the folder icon.
		/// </summary>
		private class ShortcutDataGridItem
		{
			#region Fields

			private IConfigApp _configApp;
			private DesktopPanelControl.ShortcutTreeViewItem _treeItemParent;
			private ImageSource _icon;
			private readonly ImageSource _defaultIcon;
			private readonly ImageSource _folderIcon;

			#endregion

			#region Properties

			public MsiShortcut Shortcut { get; private set; }

			public string Name
			{
				get
				{
					return Shortcut.Filename;
				}
				set
				{
					if (Shortcut.Filename != value)
					{
						// The new name is trimmed and checked against the characters Path
						// disallows in file names; invalid input throws before the shortcut is
						// changed.
						var newValue = value.Trim();

						if (newValue.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
							throw new ArgumentException("Filename contains invalid characters");

						Shortcut.Filename = newValue;
						// A rename also refreshes the tree node, not only the title.
						this._treeItemParent.RefreshChildren();
						this._configApp.RefreshTitle();
					}
				}
			}

			public string Target
			{
				get
				{
					if (Shortcut.Folder)
						return String.Empty;
					if (Shortcut == null)
						return "?";
					return Shortcut.Target.ToString();
				}
			}

			public string Parameters
			{
				get
				{
					if (Shortcut.Folder)
						return String.Empty;
					return Shortcut.Arguments;
				}
			}

			public string Description
			{
				get
				{
					if (Shortcut.Folder)
						return String.Empty;
					return Shortcut.Description;
				}
			}

			public ImageSource IconSource
			{
				get
				{
					if (Shortcut.Folder)
						return _folderIcon;

					if (Shortcut.ResourceIcon == null)
						return _defaultIcon;

					// The small bitmap is written as PNG to a memory stream and decoded into a WPF
					// image; OnLoad finishes the decode in EndInit so the stream can be disposed
					// right after. The result is cached for this row.
					if (_icon == null)
					{
						using (var stream = new MemoryStream())
						{
							Shortcut.ResourceIcon.GetSmallBitmap().Save(stream, System.Drawing.Imaging.ImageFormat.Png);
							stream.Position = 0;
							var img = new System.Windows.Media.Imaging.BitmapImage();
							img.BeginInit();
							img.StreamSource = stream;
							img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
							img.EndInit();
							_icon = img;
						}
					}

					return _icon;
				}
			}

			#endregion

			#region Constructors

			public ShortcutDataGridItem(IConfigApp configApp, MsiShortcut shortcut, DesktopPanelControl.ShortcutTreeViewItem treeItemParent, ImageSource defaultIcon, ImageSource folderIcon)
			{
				_configApp = configApp;
				this.Shortcut = shortcut;
				_treeItemParent = treeItemParent;
				_defaultIcon = defaultIcon;
				_folderIcon = folderIcon;
			}

			#endregion
		}

		#endregion
	}
}
