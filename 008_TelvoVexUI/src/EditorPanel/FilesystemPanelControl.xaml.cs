/*
 * A WPF editor panel for the active layer's virtual filesystem. Regenerate builds a fixed tree of
 * well-known roots, picked from the filesystem's Roots by placeholder key and shaped by the target
 * architecture, then adds drive roots and the config's own folders. Files and folders come from
 * dialogs or drag-drop and go through _AddFilesWithProgress. That method either records references
 * inline or, when the FileCopy setting is on and the config has a filename, copies sources into
 * the layer's files folder on a background delegate while a progress dialog runs. Deletions first
 * confirm when a referenced startup file is affected, then remove both the config node and its
 * tree item. The nested grid item class exposes per-node flags and the source path for data
 * binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelvaZa.Config;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.UI.EditorPanel.Desktop;
using TelvoVex.UI.Interop.FileDialogs;

namespace TelvoVex.UI.EditorPanel
{
	public partial class FilesystemPanelControl : SubsystemPanelControl
	{
		/// <summary>
		/// The icon lookups below rely on InitializeComponent having already loaded the XAML
		/// resources, so they must stay after it.
		/// </summary>
		public FilesystemPanelControl(IConfigApp configApp)
			: base(configApp)
		{
			this.InitializeComponent();
			this.Initialize();

			_folderIcon = (ImageSource)this.Resources["icon-folder-open-solid"];
			_folderRootIcon = (ImageSource)this.Resources["icon-folder-open-regular"];
		}

		/// <summary>
		/// _folderIcon is used for ordinary directory items; _folderRootIcon is used for the
		/// well-known roots, the drive roots and the synthetic top item.
		/// </summary>
		private readonly ImageSource _folderIcon;
		private readonly ImageSource _folderRootIcon;


		/// <summary>
		/// Reads the active layer on every call, so the panel always edits whichever layer is
		/// active right now; Regenerate casts the result to VirtualFilesystem.
		/// </summary>
		protected override VirtualSubsystem GetSubsystem()
		{
			return this.ConfigApp.Config.Layers.ActiveLayer.Filesystem;
		}

		/// <summary>
		/// These getters hand the XAML-named controls to the base class, which drives the shared
		/// tree, grid, remove, up-dir and search behaviour.
		/// </summary>
		protected override TreeView GetTreeView()
		{
			return this.treeview;
		}

		protected override DataGrid GetDataGrid()
		{
			return this.datagrid;
		}

		protected override Button GetRemoveButton()
		{
			return this.remove;
		}

		protected override Button GetUpDirButton()
		{
			return this.upDir;
		}

		protected override TextBox GetSearchBox()
		{
			return this.searchBox;
		}

		protected override FrameworkElement GetSearchButton()
		{
			return this.search;
		}

		/// <summary>
		/// Rebuilds the whole tree from scratch and replaces ItemsSource, so any expansion state
		/// from the previous tree is not carried over. With no active layer it returns and leaves
		/// the current tree untouched.
		/// </summary>
		public override void Regenerate()
		{
			if (this.ConfigApp.Config.Layers.ActiveLayer == null)
				return;

			// Any architecture other than x86, including AnyCpu, takes the 64-bit layout below.
			bool is64Bit = (this.ConfigApp.Config.VirtualMachine.TargetArchitecture != TargetArchitecture.x86);

			VirtualFilesystem filesys = (VirtualFilesystem)this.GetSubsystem();

			// The top item has a null config node. UpdateActionButtons and both context menus
			// treat a null ConfigNode as "cannot add here", so nothing can be added directly to
			// this item.
			VirtualNodeTreeViewItem baseItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemRootDir, null, null, _folderRootIcon);

			// Windows OS virtual drive
			new VirtualNodeTreeViewItem(Messages.VmFilesystemApplicationDir, (VirtualContainerNode)filesys.Roots["@APPDIR@"], baseItem, _folderRootIcon);
			// Each item attaches itself to the parent passed to its constructor; a reference is
			// kept only when later items nest under it. Every Roots lookup uses a placeholder key
			// and is cast to VirtualContainerNode.
			VirtualNodeTreeViewItem sysDriveItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemSysDriveDir, (VirtualContainerNode)filesys.Roots["@SYSDRIVE@"], baseItem, _folderRootIcon);
			VirtualNodeTreeViewItem osDriveItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemOSDir, (VirtualContainerNode)filesys.Roots["@WINDIR@"], sysDriveItem, _folderRootIcon);
			// On 64-bit, @SYSTEM@ appears under the system label and @SYSWOW64@ under its own
			// label. On x86 only @SYSWOW64@ is shown, under the system label. Both system items
			// start collapsed.
			if (is64Bit)
			{
				VirtualNodeTreeViewItem system64Item = new VirtualNodeTreeViewItem(Messages.VmFilesystemSystemDir, (VirtualContainerNode)filesys.Roots["@SYSTEM@"], osDriveItem, _folderRootIcon);
				system64Item.IsExpanded = false;
				VirtualNodeTreeViewItem system32Item = new VirtualNodeTreeViewItem(Messages.VmFilesystemSysWOW64Dir, (VirtualContainerNode)filesys.Roots["@SYSWOW64@"], osDriveItem, _folderRootIcon);
				system32Item.IsExpanded = false;
			}
			else
			{
				VirtualNodeTreeViewItem system32Item = new VirtualNodeTreeViewItem(Messages.VmFilesystemSystemDir, (VirtualContainerNode)filesys.Roots["@SYSWOW64@"], osDriveItem, _folderRootIcon);
				system32Item.IsExpanded = false;
			}

			// Same pattern for program files: 64-bit shows both the native and the X86 trees,
			// while x86 shows only the X86 roots under the plain program-files labels.
			if (is64Bit)
			{
				VirtualNodeTreeViewItem programFiles64Item = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesDir, (VirtualContainerNode)filesys.Roots["@PROGRAMFILES@"], baseItem, _folderRootIcon);
				new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesCommonDir, (VirtualContainerNode)filesys.Roots["@PROGRAMFILESCOMMON@"], programFiles64Item, _folderRootIcon);

				VirtualNodeTreeViewItem programFiles32Item = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesX86Dir, (VirtualContainerNode)filesys.Roots["@PROGRAMFILESX86@"], baseItem, _folderRootIcon);
				new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesCommonX86Dir, (VirtualContainerNode)filesys.Roots["@PROGRAMFILESCOMMONX86@"], programFiles32Item, _folderRootIcon);
			}
			else
			{
				VirtualNodeTreeViewItem programFiles32Item = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesDir, (VirtualContainerNode)filesys.Roots["@PROGRAMFILESX86@"], baseItem, _folderRootIcon);
				new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesCommonDir, (VirtualContainerNode)filesys.Roots["@PROGRAMFILESCOMMONX86@"], programFiles32Item, _folderRootIcon);
			}


			// User profile
			VirtualNodeTreeViewItem profileItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProfileDir, (VirtualContainerNode)filesys.Roots["@PROFILE@"], baseItem, _folderRootIcon);
			// The user-profile children all hang directly off profileItem. Start menu and the
			// three AppData roots are siblings of Documents, not nested inside one another.
			new VirtualNodeTreeViewItem(Messages.VmFilesystemDocumentsDir, (VirtualContainerNode)filesys.Roots["@DOCUMENTS@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemMusicDir, (VirtualContainerNode)filesys.Roots["@MUSIC@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemPicturesDir, (VirtualContainerNode)filesys.Roots["@PICTURES@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFileSystemVideosDir, (VirtualContainerNode)filesys.Roots["@VIDEOS@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemFavoritesDir, (VirtualContainerNode)filesys.Roots["@FAVORITES@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemTemplatesDir, (VirtualContainerNode)filesys.Roots["@TEMPLATES@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemDesktopDir, (VirtualContainerNode)filesys.Roots["@DESKTOP@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemDownloadsDir, (VirtualContainerNode)filesys.Roots["@DOWNLOADS@"], profileItem, _folderRootIcon);
			// Start menu...
			VirtualNodeTreeViewItem startMenuItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemStartMenuDir, (VirtualContainerNode)filesys.Roots["@STARTMENU@"], profileItem, _folderRootIcon);
			// Programs nests under Start menu and Startup nests under Programs, giving a
			// three-level chain.
			VirtualNodeTreeViewItem startMenuProgramsItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramsDir, (VirtualContainerNode)filesys.Roots["@PROGRAMS@"], startMenuItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemStartupDir, (VirtualContainerNode)filesys.Roots["@STARTUP@"], startMenuProgramsItem, _folderRootIcon);
			// AppData
			new VirtualNodeTreeViewItem(Messages.VmFilesystemAppDataDir, (VirtualContainerNode)filesys.Roots["@APPDATA@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemLocalAppDataDir, (VirtualContainerNode)filesys.Roots["@APPDATALOCAL@"], profileItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemLocalLowAppDataDir, (VirtualContainerNode)filesys.Roots["@APPDATALOCALLOW@"], profileItem, _folderRootIcon);

			// All Users profile
			VirtualNodeTreeViewItem profileCommonItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProfileCommonDir, (VirtualContainerNode)filesys.Roots["@PROFILECOMMON@"], baseItem, _folderRootIcon);
			// The All Users branch mirrors the user profile but has no Videos, Downloads, local or
			// local-low AppData entries.
			new VirtualNodeTreeViewItem(Messages.VmFilesystemDocumentsCommonDir, (VirtualContainerNode)filesys.Roots["@DOCUMENTSCOMMON@"], profileCommonItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemMusicCommonDir, (VirtualContainerNode)filesys.Roots["@MUSICCOMMON@"], profileCommonItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemPicturesCommonDir, (VirtualContainerNode)filesys.Roots["@PICTURESCOMMON@"], profileCommonItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemFavoritesCommonDir, (VirtualContainerNode)filesys.Roots["@FAVORITESCOMMON@"], profileCommonItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemTemplatesCommonDir, (VirtualContainerNode)filesys.Roots["@TEMPLATESCOMMON@"], profileCommonItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemDesktopCommonDir, (VirtualContainerNode)filesys.Roots["@DESKTOPCOMMON@"], profileCommonItem, _folderRootIcon);
			// Start menu...
			VirtualNodeTreeViewItem startMenuCommonItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemStartMenuCommonDir, (VirtualContainerNode)filesys.Roots["@STARTMENUCOMMON@"], profileCommonItem, _folderRootIcon);
			VirtualNodeTreeViewItem startMenuProgramsCommonItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramsCommonDir, (VirtualContainerNode)filesys.Roots["@PROGRAMSCOMMON@"], startMenuCommonItem, _folderRootIcon);
			new VirtualNodeTreeViewItem(Messages.VmFilesystemStartupCommonDir, (VirtualContainerNode)filesys.Roots["@STARTUPCOMMON@"], startMenuProgramsCommonItem, _folderRootIcon);
			// AppData
			new VirtualNodeTreeViewItem(Messages.VmFilesystemAppDataCommonDir, (VirtualContainerNode)filesys.Roots["@APPDATACOMMON@"], profileCommonItem, _folderRootIcon);


			// Other virtual drives
			bool showVirtDrives = Persistence.GetBool("ShowVirtDrives", default(bool));
			// Drive roots are listed after the fixed roots. A root is shown only when its name
			// matches the drive pattern, and only if the persisted ShowVirtDrives setting (default
			// false) is on or the root has at least one descendant.
			foreach (VirtualRootDirNode root in filesys.Roots)
			{
				// Only show virtual drive roots
				Match m = s_regexVirtDrive.Match(root.Name);
				if (m.Success)
				{
					// Only show with content, unless "Virtual drives" setting is on
					if (showVirtDrives || root.AllChildrenCount > 0)
					{
						// Group 1 is the single drive letter, kept in its original case. For
						// example, a root named @DRIVE_e@ is shown as "e:\".
						new VirtualNodeTreeViewItem(string.Format(@"{0}:\", m.Groups[1].Value), root, baseItem, _folderRootIcon);
					}
				}
			}


			// Runs only after every fixed and drive item is attached, and passes the plain folder
			// icon for whatever it adds.
			baseItem.AddChildrenFromConfig(_folderIcon);

			// A one-element array makes the synthetic root the only top-level item. Selecting it
			// leaves the add actions disabled until the user picks a real folder.
			this.treeview.ItemsSource = new VirtualNodeTreeViewItem[] { baseItem };
			baseItem.IsSelected = true;
		}

		private static Regex s_regexVirtDrive = new Regex(@"@DRIVE_([a-z])@", RegexOptions.IgnoreCase | RegexOptions.Compiled);


		/// <summary>
		/// Rows created from plain nodes get no icon. Container rows built from tree items get the
		/// root icon for virtual roots and the folder icon otherwise.
		/// </summary>
		protected override VirtualNodeDataGridItem CreateDataGridItem(VirtualNode node)
		{
			return new VirtualFilesystemNodeDataGridItem(this.ConfigApp, node, null);
		}

		protected override VirtualNodeDataGridItem CreateDataGridContainerItem(VirtualNodeTreeViewItem treeItem)
		{
			return new VirtualFilesystemNodeDataGridItem(this.ConfigApp, treeItem, treeItem.IsVirtualRootNode ? _folderRootIcon : _folderIcon);
		}

		/// <summary>
		/// After the base update, the three add buttons are enabled only when the selected tree
		/// item has a config node. No selection, or the synthetic top item, disables them.
		/// </summary>
		protected override void UpdateActionButtons()
		{
			base.UpdateActionButtons();

			var item = this.treeview.SelectedItem as VirtualNodeTreeViewItem;
			if (item == null || item.ConfigNode == null)
			{
				this.addFiles.IsEnabled = false;
				this.addFolder.IsEnabled = false;
				this.newFolder.IsEnabled = false;
				return;
			}
			this.addFiles.IsEnabled = true;
			this.addFolder.IsEnabled = true;
			this.newFolder.IsEnabled = true;
		}


		/// <summary>
		/// Grid-row wrapper for filesystem nodes. Each property reads or writes the underlying
		/// config node, setters raise a notification only when the value actually changes, and the
		/// Is*Available flags tell the grid which kind of node a column applies to.
		/// </summary>
		private class VirtualFilesystemNodeDataGridItem : VirtualNodeDataGridItem
		{
			public bool Hidden
			{
				get
				{
					return this.ConfigNode.Hide;
				}
				set
				{
					if (this.ConfigNode.Hide != value)
					{
						this.ConfigNode.Hide = value;
						this.NotifyPropertyChanged("Hidden");
					}
				}
			}
			/// <summary>
			/// Nodes without a parent (the top-level roots) cannot be hidden.
			/// </summary>
			public bool IsHiddenAvailable
			{
				get
				{
					return (this.ConfigNode.Parent != null);
				}
			}
			/// <summary>
			/// Only container nodes carry NoSync. Other nodes read as false, and writes to them are
			/// ignored.
			/// </summary>
			public bool NoSync
			{
				get
				{
					VirtualContainerNode vcn = this.ConfigNode as VirtualContainerNode;
					return (vcn != null && vcn.NoSync);
				}
				set
				{
					VirtualContainerNode vcn = this.ConfigNode as VirtualContainerNode;
					if (vcn != null)
						if (vcn.NoSync != value)
						{
							vcn.NoSync = value;
							this.NotifyPropertyChanged("NoSync");
						}
				}
			}
			public bool IsNoSyncAvailable
			{
				get
				{
					return (this.ConfigNode is VirtualContainerNode);
				}
			}
			/// <summary>
			/// ReadOnly applies only to file nodes; directories read false and ignore writes.
			/// </summary>
			public bool ReadOnly
			{
				get
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					return (vf != null && vf.ReadOnly);
				}
				set
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					if (vf != null)
						if (vf.ReadOnly != value)
						{
							vf.ReadOnly = value;
							this.NotifyPropertyChanged("ReadOnly");
						}
				}
			}
			public bool IsReadOnlyAvailable
			{
				get
				{
					return (this.ConfigNode is VirtualFileNode);
				}
			}
			/// <summary>
			/// Stored inverted: setting NoUpgrade to true writes Upgradeable = false, and the
			/// notification is raised under the NoUpgrade name.
			/// </summary>
			public bool NoUpgrade
			{
				get
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					return (vf != null && !vf.Upgradeable);
				}
				set
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					if (vf != null)
					{
						bool v = !value;
						if (vf.Upgradeable != v)
						{
							vf.Upgradeable = v;
							this.NotifyPropertyChanged("NoUpgrade");
						}
					}
				}
			}
			public bool IsNoUpgradeAvailable
			{
				get
				{
					return (this.ConfigNode is VirtualFileNode);
				}
			}
			/// <summary>
			/// Null for directories and for FromServer files, so the size cell stays blank for
			/// them.
			/// </summary>
			public long? FileSize
			{
				get
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					if (vf != null && vf.Isolation != VirtualNodeIsolation.FromServer)
						return vf.FileSize;
					return null;
				}
			}
			/// <summary>
			/// Converted through the config's GetRelativePath; null under the same conditions as
			/// FileSize.
			/// </summary>
			public string RelativeSourcePath
			{
				get
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					if (vf != null && vf.Isolation != VirtualNodeIsolation.FromServer)
						return this.ConfigNode.Config.GetRelativePath(vf.SourcePath);
					return null;
				}
			}
			public string SourcePath
			{
				get
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					if (vf != null && vf.Isolation != VirtualNodeIsolation.FromServer)
						return vf.SourcePath;
					return null;
				}
				// The setter does not check isolation. It replaces the source path, marks the
				// config as changed, and notifies RelativeSourcePath and FileSize as well, because
				// both are derived from this value.
				set
				{
					VirtualFileNode vf = this.ConfigNode as VirtualFileNode;
					if (vf != null)
						if (vf.SourcePath != value)
						{
							vf.SetSourcePath(value, null, null);
							vf.Config.MarkChanged();
							this.NotifyPropertyChanged("SourcePath");
							this.NotifyPropertyChanged("RelativeSourcePath");
							this.NotifyPropertyChanged("FileSize");
						}
				}
			}
			/// <summary>
			/// Uses Hidden rather than Collapsed, so the button keeps its layout space in every
			/// row.
			/// </summary>
			public Visibility SetSourcePathButtonVisibility
			{
				get
				{
					return (this.ConfigNode is VirtualFileNode && this.ConfigNode.Isolation != VirtualNodeIsolation.FromServer) ?
						Visibility.Visible :
						Visibility.Hidden;
				}
			}

			/// <summary>
			/// Each get returns a fresh command object for file nodes and null otherwise, so
			/// directory rows have no command bound.
			/// </summary>
			public ICommand SetSourcePathButtonCommand
			{
				get { return (this.ConfigNode is VirtualFileNode) ? new SetSourcePathButtonCommandObj() : (ICommand)null; }
			}
			private class SetSourcePathButtonCommandObj : ICommand
			{
				/// <summary>
				/// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on
				/// its usual triggers; CanExecute itself is always true.
				/// </summary>
				public event EventHandler CanExecuteChanged
				{
					add	{ CommandManager.RequerySuggested += value; }
					remove { CommandManager.RequerySuggested -= value; }
				}

				public bool CanExecute(object parameter)
				{
					return true;
				}

				/// <summary>
				/// The command parameter must be the row item itself. The dialog opens at the
				/// current source path; a null or empty result (cancel) leaves the path unchanged,
				/// otherwise the SourcePath setter marks the config changed and refreshes the
				/// dependent columns.
				/// </summary>
				public void Execute(object parameter)
				{
					var item = (VirtualFilesystemNodeDataGridItem)parameter;
					string path = OpenFile.Invoke(null, TelvoVex.UI.Resources.AllFilesFilter, item.SourcePath);
					if (!String.IsNullOrEmpty(path))
						item.SourcePath = path;
				}
			}



			/// <summary>
			/// Both constructors funnel into _Init, so a row for an unsupported node type fails at
			/// construction time.
			/// </summary>
			public VirtualFilesystemNodeDataGridItem(IConfigApp configApp, VirtualNode configNode, ImageSource icon)
				: base(configApp, configNode, icon)
			{
				this._Init();
			}
			public VirtualFilesystemNodeDataGridItem(IConfigApp configApp, VirtualNodeTreeViewItem treeItem, ImageSource icon)
				: base(configApp, treeItem, icon)
			{
				this._Init();
			}
			/// <summary>
			/// Accepts only directory and file nodes and throws for anything else. A change to
			/// Isolation re-notifies the four properties whose values depend on it, so toggling
			/// FromServer hides or shows the path, size and button.
			/// </summary>
			private void _Init()
			{
				if (this.ConfigNode is VirtualDirNode || this.ConfigNode is VirtualFileNode)
				{
					this.RegisterDependentPropertyForNotification("Isolation", "SetSourcePathButtonVisibility");
					this.RegisterDependentPropertyForNotification("Isolation", "SourcePath");
					this.RegisterDependentPropertyForNotification("Isolation", "RelativeSourcePath");
					this.RegisterDependentPropertyForNotification("Isolation", "FileSize");
				}
				else
					throw new InvalidOperationException("VirtualFilesystemNodeDataGridItem is only valid for filesystem subsystem");
			}


			/// <summary>
			/// After the base check, rejects null, empty or whitespace names and any character from
			/// Path.GetInvalidFileNameChars; on Windows, "a/b" or "x:y" would be refused.
			/// </summary>
			protected override void ThrowIfInvalidName(string name)
			{
				base.ThrowIfInvalidName(name);
				if (String.IsNullOrWhiteSpace(name))
					throw new ArgumentException("The name must be specified");
				foreach (char c in System.IO.Path.GetInvalidFileNameChars())
					if (name.Contains(c))
						throw new ArgumentException("The name contains invalid characters");
			}
		}



		/// <summary>
		/// With no tree selection, Handled = true stops the menu from opening. The synthetic top
		/// item gets every entry disabled, and virtual roots may receive additions but cannot be
		/// deleted.
		/// </summary>
		private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			var item = this.treeview.SelectedItem as VirtualNodeTreeViewItem;
			if (item == null)
			{
				e.Handled = true;
				return;
			}
			else if (item.ConfigNode == null)
			{
				this.treeAddFilesMenuItem.IsEnabled = false;
				this.treeAddFolderMenuItem.IsEnabled = false;
				this.treeNewFolderMenuItem.IsEnabled = false;
				this.treeDeleteMenuItem.IsEnabled = false;
			}
			else
			{
				this.treeAddFilesMenuItem.IsEnabled = true;
				this.treeAddFolderMenuItem.IsEnabled = true;
				this.treeNewFolderMenuItem.IsEnabled = true;
				this.treeDeleteMenuItem.IsEnabled = !item.IsVirtualRootNode;
			}
		}
		/// <summary>
		/// The add entries follow the tree selection, because new items go under the selected
		/// folder; the remaining entries follow the grid's selected rows.
		/// </summary>
		private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			// Add menu items are tree view dependent
			var item = this.treeview.SelectedItem as VirtualNodeTreeViewItem;
			if (item == null)
			{
				this.listAddFilesMenuItem.IsEnabled = false;
				this.listAddFolderMenuItem.IsEnabled = false;
				this.listNewFolderMenuItem.IsEnabled = false;
			}
			else if (item.ConfigNode == null)
			{
				this.listAddFilesMenuItem.IsEnabled = false;
				this.listAddFolderMenuItem.IsEnabled = false;
				this.listNewFolderMenuItem.IsEnabled = false;
			}
			else
			{
				this.listAddFilesMenuItem.IsEnabled = true;
				this.listAddFolderMenuItem.IsEnabled = true;
				this.listNewFolderMenuItem.IsEnabled = true;
			}

			// The rest are all selected item dependent
			if (this.datagrid.SelectedItems.Count == 0)
			{
				this.listIsolationMenuItem.IsEnabled = false;
				this.listDeleteMenuItem.IsEnabled = false;
				this.listSetStartupMenuItem.IsEnabled = false;
				this.listAddStartupMenuItem.IsEnabled = false;
			}
			else
			{
				this.listIsolationMenuItem.IsEnabled = true;
				this.listDeleteMenuItem.IsEnabled = true;
				// Set-startup requires exactly one selected row and at most one existing startup
				// file. Add-startup requires multiple rows or at least one existing startup file.
				// One row with no startup files enables only Set; one row with two startup files
				// enables only Add.
				this.listSetStartupMenuItem.IsEnabled = (this.datagrid.SelectedItems.Count == 1 && this.ConfigApp.Config.StartupFiles.Count <= 1);
				this.listAddStartupMenuItem.IsEnabled = (this.datagrid.SelectedItems.Count > 1 || this.ConfigApp.Config.StartupFiles.Any());
				// One non-container row disables Isolation, one container row disables both
				// startup entries, and one parentless row disables Delete. A mixed file-and-folder
				// selection therefore disables all three.
				foreach (VirtualNodeDataGridItem ni in this.datagrid.SelectedItems)
				{
					if (!(ni.ConfigNode is VirtualContainerNode))
						this.listIsolationMenuItem.IsEnabled = false;
					else
					{
						this.listSetStartupMenuItem.IsEnabled = false;
						this.listAddStartupMenuItem.IsEnabled = false;
					}
					if (ni.ConfigNode.Parent == null)
						// Undeletable node
						this.listDeleteMenuItem.IsEnabled = false;
				}
			}
		}
		/// <summary>
		/// Only file drops are accepted, and they are shown as a link effect.
		/// </summary>
		private void DataGrid_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effects = DragDropEffects.Link;
			else
				e.Effects = DragDropEffects.None;
		}
		/// <summary>
		/// Dropped paths go under the folder selected in the tree, not under the row being hovered.
		/// Drops with non-file data, or with no config-backed tree selection, are ignored.
		/// </summary>
		private void DataGrid_DragDrop(object sender, DragEventArgs e)
		{
			string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (paths == null)
				return;
			var parent = (VirtualNodeTreeViewItem)this.treeview.SelectedItem;
			if (parent == null || parent.ConfigNode == null)
				return;

			this._AddFilesWithProgress(parent, paths);

			this.RefreshDataGrid(true);

			this.UpdateActionButtons();
			this.ConfigApp.RefreshTitle();
		}




		/// <summary>
		/// Raised after adds from the file and folder dialogs and after deletions.
		/// </summary>
		public event Action FileListChanged;

		/// <summary>
		/// The null check covers the case where nothing has subscribed yet.
		/// </summary>
		private void _OnListChanged()
		{
			if (this.FileListChanged != null)
				this.FileListChanged();
		}


		/// <summary>
		/// The first loop shows at most one prompt: a refusal aborts the whole deletion, and an
		/// accepted prompt ends the loop without checking the remaining rows. The second loop skips
		/// parentless nodes silently and removes the matching tree item too, so the tree stays in
		/// step with the grid.
		/// </summary>
		protected override void DoDeleteFromList()
		{
			if (datagrid.SelectedItems.Count == 0)
				return;

			// Verify removal of startup file -- return nothing
			foreach (VirtualNodeDataGridItem ni in datagrid.SelectedItems)
			{
				bool asked;
				if (!this._ConfirmStartupFileDeleteIf(ni.ConfigNode, out asked))
				{
					return;
				}
				if (asked)
					break;
			}

			// Perform deletion
			foreach (VirtualNodeDataGridItem ni in this.datagrid.SelectedItems)
			{
				if (ni.ConfigNode.Parent != null)
				{
					ni.ConfigNode.RemoveSelf();
					if (ni.TreeItem != null)
						ni.TreeItem.RemoveSelf();
				}
			}

			this.RefreshDataGrid(true);

			this.UpdateActionButtons();
			this.ConfigApp.RefreshTitle();
			this._OnListChanged();
		}
		/// <summary>
		/// Uses the same confirmation as the list path but for one node. The asked flag is not
		/// needed here because there is only one node to check.
		/// </summary>
		protected override void DoDeleteFromTree(VirtualNodeTreeViewItem treeItem)
		{
			// Verify removal of startup file -- nested call returns nothing
			bool asked = false;
			if (!this._ConfirmStartupFileDeleteIf(treeItem.ConfigNode, out asked))
			{
				return;
			}

			// Perform deletion
			treeItem.ConfigNode.RemoveSelf();
			treeItem.RemoveSelf();

			this.RefreshDataGrid(true);

			this.UpdateActionButtons();
			this.ConfigApp.RefreshTitle();
			this._OnListChanged();
		}

		/// <summary>
		/// Public entry point for outside callers to reload the grid for the current tree
		/// selection.
		/// </summary>
		public void RefreshSelectedItem()
		{
			this.RefreshDataGrid(true);
		}



		/// <summary>
		/// Returns true only when the persisted FileCopy setting (default
		/// CommonSettings.FileCopyDefault) is on and the config has a filename. When copying is on
		/// but the config is unsaved, it warns and returns false, so the add still goes ahead by
		/// reference.
		/// </summary>
		private bool _CopySourcesWarnIf()
		{
			if (!Persistence.GetBool("FileCopy", CommonSettings.FileCopyDefault))
				return false;

			if (String.IsNullOrEmpty(this.ConfigApp.Config.Filename))
			{
				MessageBox.Show(Application.Current.MainWindow, Messages.FilesystemControl_NoConfigLoaded, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}

			return true;
		}



		/// <summary>
		/// In copy mode this is the delegate target running off the UI thread, which is why
		/// _AddFileItem marshals its UI work through the Dispatcher. Top-level paths ask before
		/// overwriting; the recursion inside _AddFileItem passes false.
		/// </summary>
		private void _AddFiles(VirtualNodeTreeViewItem treeviewItemParent, IEnumerable<string> paths, bool copySource, Braretro.Common.Utility.Progress progress)
		{
			foreach (string path in paths)
				_AddFileItem(path, copySource, true, treeviewItemParent, progress);
		}
		/// <summary>
		/// Compares full paths. A target inside the source (source C:\a, target C:\a\b\a) throws a
		/// circular-reference error, and an identical path returns true without copying. Returning
		/// false means the user chose No and the item should be skipped; Cancel throws
		/// UserCancelledException.
		/// </summary>
		private bool _CopySource(bool isFolder, string sourcePath, string targetPath, bool askToOverwrite)
		{
			string fsp = LongFile.GetFullPath(sourcePath);
			string ftp = LongFile.GetFullPath(targetPath);

			if (ftp.StartsWith(fsp + @"\", StringComparison.CurrentCultureIgnoreCase))
				throw new Exception(Messages.FilesystemControl_CircularReference);
			else if (fsp.Equals(ftp, StringComparison.OrdinalIgnoreCase))
				return true;

			if (isFolder)
			{
				// Copy source directory to config source directory
				if (askToOverwrite && LongFile.DirectoryExists(targetPath))
				{
					// res starts at Cancel. The dialog runs on the UI thread through
					// Dispatcher.Invoke, which is synchronous, so res is set before it is read
					// below.
					MessageBoxResult res = MessageBoxResult.Cancel;
					this.Dispatcher.Invoke(new Action(() =>
						{
							res = MessageBox.Show(Application.Current.MainWindow, String.Format(Messages.FilesystemControl_OverwriteFolder, targetPath, sourcePath), CommonSettings.ProductNameFlavored, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
						}));
					if (res == MessageBoxResult.Cancel)
						throw new UserCancelledException();
					else if (res == MessageBoxResult.No)
						return false;
				}
				// For folders only the directory is created here; the caller's recursion copies
				// the contents one by one.
				LongFile.CreateDirectory(targetPath);
			}
			else
			{
				// Copy source file to config source directory
				if (askToOverwrite && LongFile.FileExists(targetPath))
				{
					MessageBoxResult res = MessageBoxResult.Cancel;
					this.Dispatcher.Invoke(new Action(() =>
						{
							res = MessageBox.Show(Application.Current.MainWindow, String.Format(Messages.FilesystemControl_OverwriteFileFormat, targetPath), CommonSettings.ProductNameFlavored, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
						}));
					if (res == MessageBoxResult.Cancel)
						throw new UserCancelledException();
					else if (res == MessageBoxResult.No)
						return false;
				}
				// The parent directory is created first, then the copy overwrites any existing
				// target file.
				LongFile.CreateDirectory(LongFile.GetDirectoryName(targetPath));
				LongFile.CopyFile(sourcePath, targetPath, true);
			}
			return true;
		}
		/// <summary>
		/// Paths that are neither a file nor a directory are skipped. The parent's config node is
		/// expected to be a VirtualDirNode, and progress text and the abort check are updated for
		/// every file and folder, nested ones included.
		/// </summary>
		private void _AddFileItem(string path, bool copySource, bool askToOverwrite, VirtualNodeTreeViewItem treeviewItemParent, Braretro.Common.Utility.Progress progress)
		{
			try
			{
				bool isFile = LongFile.FileExists(path);
				if (!isFile && !LongFile.DirectoryExists(path))
					return;	// Don't know what this path is, just skip

				VirtualDirNode cnParent = treeviewItemParent.ConfigNode as VirtualDirNode;

				string name = LongFile.GetFileName(path);

				string sourcePath = path;
				string fsSourcePath = path;

				progress.CurrentAction = name;
				progress.CheckAbort();

				// When copying, the target is the layer's files folder combined with the parent's
				// virtual path and the item name. An unsaved config is rejected with
				// ArgumentException.
				if (copySource)
				{
					if (String.IsNullOrEmpty(this.ConfigApp.Config.Filename))
						throw new ArgumentException("Cannot copy sources on a config with no filename.", "copySource");
					// Calculate source path relative to config
					fsSourcePath = System.IO.Path.Combine(
						this.ConfigApp.Config.GetFilesPathForLayer(this.ConfigApp.Config.Layers.ActiveLayer.Name),
						cnParent.GetFullPath(),
						name);
					// A false result (No to overwrite) skips this item and, for folders,
					// everything beneath it.
					if (!_CopySource(!isFile, sourcePath, fsSourcePath, askToOverwrite))
						return;
				}
				
				// GetFile with true reuses an existing node of the same name. Its source path
				// becomes the copied location when copying, or the original path otherwise.
				if (isFile)
				{
					// Add file node to config (get or add node, copy path but not data, then add to treeview)
					cnParent.GetFile(name, true).SetSourcePath(fsSourcePath, null, null);
				}
				else
				{
					// Add directory node to config (get or add node, isolation is FromClient)
					VirtualDirNode newcn = cnParent.GetDir(name, true, null);
					// Folders start as FromClient but inherit the parent's isolation unless the
					// parent is a virtual root; _DoNewFolder follows the same rule.
					newcn.Isolation = VirtualNodeIsolation.FromClient;

					// If non-standard container directory, inherit it's parent's isolation
					if (!(cnParent is VirtualRootDirNode))
						newcn.Isolation = cnParent.Isolation;

					// Create UI item
					VirtualNodeTreeViewItem newTreeItem = null;
					// The tree item must be built on the UI thread. Invoke is synchronous, so
					// newTreeItem is assigned before the recursion below uses it as a parent.
					this.Dispatcher.Invoke(new Action(() =>
						{
							// Add to treeview UI
							treeviewItemParent.IsExpanded = true;
							newTreeItem = new VirtualNodeTreeViewItem(newcn, treeviewItemParent, _folderIcon);
						}));

					// Files are added first, then subdirectories. Children are always read from
					// the original sourcePath, even when copying, and nested calls pass false so
					// overwrite prompts appear only for top-level items.
					foreach (string path2 in LongFile.GetFiles(sourcePath))
						this._AddFileItem(path2, copySource, false, newTreeItem, progress);
					foreach (string path2 in LongFile.GetDirectories(sourcePath))
						this._AddFileItem(path2, copySource, false, newTreeItem, progress);
				}
			}
			catch (UserCancelledException)
			{
				throw;
			}
			catch (ArgumentException)
			{
				throw;
			}
			catch (AddFileException)
			{
				throw;
			}
			catch (Exception e)
			{
				// Cancellation, argument errors and already-wrapped AddFileExceptions pass through
				// unchanged above. Any other error is wrapped here once with the failing path as a
				// prefix, so nested failures are not wrapped again at every level.
				throw new AddFileException(String.Format(Messages.FilesystemControl_OverwriteFilePrefixFormat, path) + e.Message, e);
			}
		}
		private delegate void _AddFilesDelegate(VirtualNodeTreeViewItem treeviewItemParent, IEnumerable<string> paths, bool copySources, Braretro.Common.Utility.Progress progress);
		/// <summary>
		/// A Progress object is always created because _AddFileItem writes to it even in
		/// reference-only mode. That mode runs synchronously on the UI thread.
		/// </summary>
		private void _AddFilesWithProgress(VirtualNodeTreeViewItem treeviewItemParent, params string[] paths)
		{
			var progress = new Braretro.Common.Utility.Progress();
			if (!_CopySourcesWarnIf())
			{
				// Without copying there is no progress dialog; an add failure is shown in an
				// error dialog.
				try
				{
					this._AddFiles(treeviewItemParent, paths, false, progress);
				}
				catch (AddFileException e)
				{
					ErrorDialog.ShowMessage(WindowUtil.GetCurrentWin32Window(), e, System.Windows.Forms.MessageBoxIcon.Error);
				}
			}
			else
			{
				// In copy mode the delegate runs on a pool thread while the modal progress dialog
				// is shown. EndInvoke rethrows any exception from that run, which is how
				// AddFileException and UserCancelledException reach the catch blocks.
				_AddFilesDelegate del = new _AddFilesDelegate(this._AddFiles);

				progress.StartMarqueePhase(Messages.FilesystemControl_CopyPrep);

				System.Windows.Forms.IWin32Window window = WindowUtil.GetCurrentWin32Window();
				try
				{
					using (var doneDialog = new FormProgressSimple(Messages.FilesystemControl_CopyHeading, Messages.FilesystemControl_CopyDescription, TelvoVex.UI.Resources.Image_Copy, progress, false))
					{
						IAsyncResult ar = del.BeginInvoke(treeviewItemParent, paths, true, progress, null, null);
						doneDialog.AsyncResult = ar;
						doneDialog.ShowDialog(window);
						del.EndInvoke(ar);
					}
				}
				catch (AddFileException e)
				{
					ErrorDialog.ShowMessage(window, e, System.Windows.Forms.MessageBoxIcon.Error);
				}
				catch (UserCancelledException)
				{
				}
			}
		}




		/// <summary>
		/// Casts the selected tree item directly, which depends on the buttons and menu entries
		/// being disabled when no config-backed folder is selected. A null or empty dialog result
		/// does nothing.
		/// </summary>
		private void _DoAddFile()
		{
			string[] paths = OpenMultiFile.Invoke(null, TelvoVex.UI.Resources.AllFilesFilter);
			if (paths != null && paths.Length > 0)
			{
				this._AddFilesWithProgress((VirtualNodeTreeViewItem)treeview.SelectedItem, paths);

				this.RefreshDataGrid(true);

				this.UpdateActionButtons();
				this.ConfigApp.RefreshTitle();
				this._OnListChanged();
			}
		}
		/// <summary>
		/// Same flow as _DoAddFile, but for a single folder picked from a folder dialog.
		/// </summary>
		private void _DoAddFolder()
		{
			string path = OpenFolder.Invoke(null, null);
			if (!String.IsNullOrEmpty(path))
			{
				this._AddFilesWithProgress((VirtualNodeTreeViewItem)treeview.SelectedItem, new string[] { path });

				this.RefreshDataGrid(true);

				this.UpdateActionButtons();
				this.ConfigApp.RefreshTitle();
				this._OnListChanged();
			}
		}
		/// <summary>
		/// Finds a free name by appending a number that starts at 2. With base name N, if N and N2
		/// already exist, the new folder is named N3.
		/// </summary>
		private void _DoNewFolder()
		{
			VirtualNodeTreeViewItem item = (VirtualNodeTreeViewItem)this.treeview.SelectedItem;
			VirtualDirNode parent = (VirtualDirNode)item.ConfigNode;
			string name = TelvoVex.UI.Resources.VmFilesystemNewFolder;
			int i = 1;
			while (ItemExists(parent, name, true))
				name = TelvoVex.UI.Resources.VmFilesystemNewFolder + (++i);

			VirtualNodeIsolation isolation = VirtualNodeIsolation.FromClient;
			if (!item.IsVirtualRootNode)
				isolation = parent.Isolation;

			new VirtualNodeTreeViewItem(parent.GetDir(name, true, isolation), item, _folderIcon);

			item.IsExpanded = true;

			this.RefreshDataGrid(true);

			this.UpdateActionButtons();
			this.ConfigApp.RefreshTitle();
		}
		/// <summary>
		/// Displays a prompt if removal of this file will affect an existing MSI.
		/// </summary>
		/// <param name="node"></param>
		/// <returns>False if displaying prompt and cancel, true if node was NOT startup file, OR if removal approved</returns>
		private bool _ConfirmStartupFileDeleteIf(VirtualNode node, out bool asked)
		{
			asked = false;

			// The startup file is looked up by the node's full virtual path, and the prompt
			// appears only when it has references. The asked flag tells callers whether a prompt
			// was shown, so a multi-row delete asks only once.
			var existingChangedMsi = ConfigApp.Config.StartupFiles.GetStartupFileFromPath(node.GetFullPath());
			if (existingChangedMsi != null && existingChangedMsi.HasReferences)
			{
				asked = true;
				return MsiChangeQuestion.Ask(null);
			}

			return true;
		}


		/// <summary>
		/// Buttons and context-menu entries all forward to the same _Do methods, so they behave
		/// identically.
		/// </summary>
		private void AddFiles_Click(object sender, RoutedEventArgs e)
		{
			this._DoAddFile();
		}
		private void AddFolder_Click(object sender, RoutedEventArgs e)
		{
			this._DoAddFolder();
		}
		private void NewFolder_Click(object sender, RoutedEventArgs e)
		{
			this._DoNewFolder();
		}
		private void AddFilesMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this._DoAddFile();
		}
		private void AddFolderMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this._DoAddFolder();
		}
		private void NewFolderMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this._DoNewFolder();
		}
		/// <summary>
		/// Uses the single SelectedItem, relying on the menu being enabled only for a one-row
		/// selection. SetStartupFile is given the node's full virtual path.
		/// </summary>
		private void SetStartupMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var item = this.datagrid.SelectedItem as VirtualNodeDataGridItem;
			ConfigApp.Config.StartupFiles.SetStartupFile(item.ConfigNode.GetFullPath());
			ConfigApp.RefreshGuiState();
		}
		/// <summary>
		/// Each selected row becomes a new AnyCpu startup file whose name is the upper-cased file
		/// name without its extension; "Setup.exe" becomes "SETUP".
		/// </summary>
		private void AddStartupMenuItem_Click(object sender, RoutedEventArgs e)
		{
			foreach (VirtualNodeDataGridItem item in this.datagrid.SelectedItems)
			{
				StartupFile sf = new StartupFile(ConfigApp.Config, item.ConfigNode.GetFullPath(), System.IO.Path.GetFileNameWithoutExtension(item.ConfigNode.Name.ToUpper()), null, false, TargetArchitecture.AnyCpu);
				ConfigApp.Config.StartupFiles.Add(sf);
			}
			ConfigApp.RefreshGuiState();
		}


		/// <summary>
		/// Re-runs on every enabled-state change and passes a resource-key pattern with a {0} slot,
		/// so the helper can choose the button image for the new state.
		/// </summary>
		private void AddFiles_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, this.addFiles, "icon-file-import-solid{0}");
		}

		private void AddFolder_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, this.addFolder, "icon-folder-open-solid{0}");
		}

		private void NewFolder_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, this.newFolder, "icon-folder-plus-solid{0}");
		}
	}
}
