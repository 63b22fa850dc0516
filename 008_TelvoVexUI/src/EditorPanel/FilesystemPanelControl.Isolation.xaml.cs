/*
 * Builds and edits the filesystem view of the active configuration layer: a tree of fixed
 * special-folder roots and virtual drives, a grid listing the selected folder's entries, and
 * actions to add files or folders, create folders, delete entries, mark startup files and change
 * isolation. Adding runs from a dialog or a drop through _AddFilesWithProgress into _AddFiles and
 * the recursive _AddFileItem, which may copy sources with _CopySource. When copying, that work
 * runs on a background delegate behind a modal progress form, so dialogs and tree items are
 * created through Dispatcher.Invoke. Isolation changes come through the grid item's Isolation
 * setter or ApplyIsolation, and both ask before converting Defaulted children or a Full parent.
 * Deletes confirm startup-file entries first, then remove the config node and its tree item and
 * refresh the grid, buttons and title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using PelvaZa.Config;
using IOPath = System.IO.Path;

namespace TelvoVex.UI.EditorPanel
{
    public partial class FilesystemPanelControl : SubsystemPanelControl
    {
        /// <summary>
        /// Grid row for one directory or file node; _Init rejects any other node kind. Source-path
        /// and size columns return null while the node's isolation is Hide, and flags that only
        /// apply to containers or files read as false and ignore writes on other nodes.
        /// </summary>
        private class VirtualFilesystemNodeDataGridItem : VirtualNodeDataGridItem
        {
            /// <summary>
            /// Command behind the per-row source-path button. It receives the row itself as its
            /// parameter.
            /// </summary>
            private class SetSourcePathButtonCommandObj : ICommand
            {
                /// <summary>
                /// Forwards to CommandManager.RequerySuggested so WPF re-queries CanExecute on its
                /// usual triggers, although CanExecute here always returns true.
                /// </summary>
                public event EventHandler CanExecuteChanged
                {
                    add
                    {
                        CommandManager.RequerySuggested += value;
                    }
                    remove
                    {
                        CommandManager.RequerySuggested -= value;
                    }
                }

                public bool CanExecute(object parameter)
                {
                    return true;
                }

                /// <summary>
                /// Opens a file dialog positioned on the row's current source path. A cancelled
                /// dialog returns null or empty, and then the source path is left as it was.
                /// </summary>
                public void Execute(object parameter)
                {
                    VirtualFilesystemNodeDataGridItem dataitem = (VirtualFilesystemNodeDataGridItem)parameter;
                    string sourcePath = Interop.FileDialogs.OpenFile.Invoke(null, null, UI.Resources.AllFilesFilter, dataitem.SourcePath);
                    if (!string.IsNullOrEmpty(sourcePath))
                    {
                        dataitem.SourcePath = sourcePath;
                    }
                }
            }

            /// <summary>
            /// Writes go through ApplyIsolationToNode, which may ask the user and then leave the
            /// node unchanged. The change notification is still raised, so the bound editor
            /// re-reads the value the node actually holds.
            /// </summary>
            public override VirtualNodeIsolation Isolation
            {
                get => ConfigNode.Isolation;
                set
                {
                    if (ConfigNode.Isolation != value)
                    {
                        FilesystemPanelControl.ApplyIsolationToNode(ConfigNode, value);
                        NotifyPropertyChanged(nameof(Isolation));
                    }
                }
            }
            /// <summary>
            /// Mirrors the node's Hide flag; the notification fires only on a real change.
            /// </summary>
            public bool Hidden
            {
                get => ConfigNode.Hide;
                set
                {
                    if (ConfigNode.Hide != value)
                    {
                        ConfigNode.Hide = value;
                        NotifyPropertyChanged(nameof(Hidden));
                    }
                }
            }
            /// <summary>
            /// Root nodes have no parent, so hiding is offered only below a root.
            /// </summary>
            public bool IsHiddenAvailable => ConfigNode.Parent != null;
            /// <summary>
            /// Only container nodes carry NoSync; for other nodes it reads false and writes are
            /// dropped.
            /// </summary>
            public bool NoSync
            {
                get => ConfigNode is VirtualContainerNode container && container.NoSync;
                set
                {
                    if (ConfigNode is VirtualContainerNode container)
                    {
                        if (container.NoSync != value)
                        {
                            container.NoSync = value;
                            NotifyPropertyChanged(nameof(NoSync));
                        }
                    }
                }
            }
            public bool IsNoSyncAvailable => ConfigNode is VirtualContainerNode;
            /// <summary>
            /// Only file nodes carry ReadOnly; directories read false and ignore writes.
            /// </summary>
            public bool ReadOnly
            {
                get => ConfigNode is VirtualFileNode file && file.ReadOnly;
                set
                {
                    if (ConfigNode is VirtualFileNode file)
                    {
                        if (file.ReadOnly != value)
                        {
                            file.ReadOnly = value;
                            NotifyPropertyChanged(nameof(ReadOnly));
                        }
                    }
                }
            }
            public bool IsReadOnlyAvailable => ConfigNode is VirtualFileNode;
            /// <summary>
            /// Inverse of the file's Upgradeable flag: setting NoUpgrade to true stores Upgradeable
            /// = false. Directories read false.
            /// </summary>
            public bool NoUpgrade
            {
                get => ConfigNode is VirtualFileNode file && !file.Upgradeable;
                set
                {
                    if (ConfigNode is VirtualFileNode file)
                    {
                        var upgradeable = !value;
                        if (file.Upgradeable != upgradeable)
                        {
                            file.Upgradeable = upgradeable;
                            NotifyPropertyChanged(nameof(NoUpgrade));
                        }
                    }
                }
            }
            public bool IsNoUpgradeAvailable => ConfigNode is VirtualFileNode;
            /// <summary>
            /// Null for directories and for files whose isolation is Hide, which leaves the size
            /// cell empty.
            /// </summary>
            public long? FileSize => ConfigNode is VirtualFileNode file && file.Isolation != VirtualNodeIsolation.Hide ? file.FileSize : default(long?);
            /// <summary>
            /// Derived from SourcePath through the layer's config, so it is re-notified whenever
            /// SourcePath changes. Null under the same conditions as SourcePath.
            /// </summary>
            public string RelativeSourcePath => ConfigNode is VirtualFileNode file && file.Isolation != VirtualNodeIsolation.Hide ? ConfigNode.Layer.Config.GetRelativePath(file.SourcePath) : default(string);
            public string SourcePath
            {
                get => ConfigNode is VirtualFileNode file && file.Isolation != VirtualNodeIsolation.Hide ? file.SourcePath : default(string);
                set
                {
                    // The comparison uses the raw stored path, so the setter still works while the
                    // getter returns null for a hidden file.
                    if (ConfigNode is VirtualFileNode file && file.SourcePath != value)
                    {
                        // Setting the path marks the config as changed. RelativeSourcePath and
                        // FileSize are both derived from it, so they are re-notified here as well.
                        file.SetSourcePath(value);
                        file.Layer.Config.MarkChanged();
                        NotifyPropertyChanged(nameof(SourcePath));
                        NotifyPropertyChanged(nameof(RelativeSourcePath));
                        NotifyPropertyChanged(nameof(FileSize));
                    }
                }
            }
            /// <summary>
            /// Hidden rather than Collapsed, so the button keeps its space and rows stay aligned.
            /// </summary>
            public Visibility SetSourcePathButtonVisibility => ConfigNode is VirtualFileNode && ConfigNode.Isolation != VirtualNodeIsolation.Hide ? Visibility.Visible : Visibility.Hidden;
            /// <summary>
            /// A new command instance is created on each read. Directories get null, which leaves
            /// the button unbound.
            /// </summary>
            public ICommand SetSourcePathButtonCommand => ConfigNode is VirtualFileNode ? new SetSourcePathButtonCommandObj() : null;

            /// <summary>
            /// Builds a row for a plain node; the icon may be null.
            /// </summary>
            public VirtualFilesystemNodeDataGridItem(IConfigApp configApp, VirtualNode configNode, ImageSource icon) :
                base(configApp, configNode, icon)
            {
                _Init();
            }
            /// <summary>
            /// Builds a row from a tree item, which supplies both the node and its icon.
            /// </summary>
            public VirtualFilesystemNodeDataGridItem(IConfigApp configApp, VirtualNodeTreeViewItem treeItem, ImageSource icon) :
                base(configApp, treeItem, icon)
            {
                _Init();
            }

            /// <summary>
            /// Guards the node kind, then ties the source-path button, both path columns and the
            /// size column to Isolation, since each of their getters checks for Hide.
            /// </summary>
            private void _Init()
            {
                if (!(ConfigNode is VirtualDirNode) && !(ConfigNode is VirtualFileNode))
                {
                    throw new InvalidOperationException("VirtualFilesystemNodeDataGridItem is only valid for filesystem subsystem");
                }
                RegisterDependentPropertyForNotification(nameof(Isolation), nameof(SetSourcePathButtonVisibility));
                RegisterDependentPropertyForNotification(nameof(Isolation), nameof(SourcePath));
                RegisterDependentPropertyForNotification(nameof(Isolation), nameof(RelativeSourcePath));
                RegisterDependentPropertyForNotification(nameof(Isolation), nameof(FileSize));
            }

            /// <summary>
            /// Adds filesystem rules to the base name check: a blank or whitespace name is
            /// rejected, and so is any character from GetInvalidFileNameChars; for example "a:b"
            /// fails because ':' is in that set.
            /// </summary>
            protected override void ThrowIfInvalidName(string name)
            {
                base.ThrowIfInvalidName(name);
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException("The name must be specified");
                }

                foreach (var c in IOPath.GetInvalidFileNameChars())
                {
                    if (name.Contains(c)) throw new ArgumentException("The name contains invalid characters");
                }
            }
        }

        /// <summary>
        /// Combo boxes that just got a new DataContext. The first SelectionChanged that follows is
        /// treated as binding noise and swallowed (see IsolationComboBox_SelectionChanged).
        /// </summary>
        private HashSet<ComboBox> _comboboxesInitialized = new HashSet<ComboBox>();
        /// <summary>
        /// Raised after adds and deletes that change the file list; drag-and-drop adds and new
        /// folders do not raise it.
        /// </summary>
        public event Action FileListChanged;
        private static Regex s_regexVirtDrive = new Regex(@"@DRIVE_([a-z])@", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Signature of _AddFiles, so it can be started asynchronously with BeginInvoke and
        /// finished with EndInvoke.
        /// </summary>
        private delegate void _AddFilesDelegate(VirtualNodeTreeViewItem treeviewItemParent, IEnumerable<string> paths, bool copySources, Progress progress);

        /// <summary>
        /// The icons come from the control's XAML resources, so they are only read after
        /// InitializeComponent has loaded them.
        /// </summary>
        public FilesystemPanelControl(IConfigApp configApp)
            : base(configApp)
        {
            InitializeComponent();
            Initialize();
            _folderIcon = (ImageSource)Resources["icon-folder-open-solid"];
            _folderRootIcon = (ImageSource)Resources["icon-folder-open-regular"];
            _folderIconEmpty = (ImageSource)Resources["icon-folder-closed-solid"];
            _folderRootIconEmpty = (ImageSource)Resources["icon-folder-closed-regular"];
        }

        /// <summary>
        /// Always the filesystem of the currently active layer, so the panel follows layer switches
        /// when it regenerates.
        /// </summary>
        protected override VirtualSubsystem GetSubsystem()
        {
            return ConfigApp.Config.Layers.ActiveLayer.Filesystem;
        }
        /// <summary>
        /// These overrides hand the base panel the XAML-named controls it drives.
        /// </summary>
        protected override TreeView GetTreeView()
        {
            return treeview;
        }
        protected override DataGrid GetDataGrid()
        {
            return datagrid;
        }
        protected override Button GetRemoveButton()
        {
            return remove;
        }
        protected override Button GetUpDirButton()
        {
            return upDir;
        }
        protected override TextBox GetSearchBox()
        {
            return searchBox;
        }
        protected override FrameworkElement GetSearchButton()
        {
            return search;
        }

        /// <summary>
        /// Rebuilds the whole tree from scratch. Without an active layer it does nothing and the
        /// old tree stays in place.
        /// </summary>
        public override void Regenerate()
        {
            if (ConfigApp.Config.Layers.ActiveLayer == null)
            {
                return;
            }

            // Any architecture value other than the zero enum value is treated as 64-bit here.
            var target64Bit = ConfigApp.Config.VirtualMachine.TargetArchitecture != (TargetArchitecture)0;
            var subsystemFilesystem = (VirtualFilesystem)GetSubsystem();
            // The top item has no config node. The add, new-folder and delete actions check for
            // that and stay disabled while it is selected.
            var rootItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemRootDir, null, null, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemApplicationDir, subsystemFilesystem.Roots["@APPDIR@"], rootItem, _folderRootIconEmpty);
            var sysDriveDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemSysDriveDir, subsystemFilesystem.Roots["@SYSDRIVE@"], rootItem, _folderRootIconEmpty);
            var osDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemOSDir, subsystemFilesystem.Roots["@WINDIR@"], sysDriveDirItem, _folderRootIconEmpty);
            // A 64-bit target shows System and SysWOW64 as separate children of the OS folder.
            if (target64Bit)
            {
                new VirtualNodeTreeViewItem(Messages.VmFilesystemSystemDir, subsystemFilesystem.Roots["@SYSTEM@"], osDirItem, _folderRootIconEmpty)
                {
                    IsExpanded = false
                };
                new VirtualNodeTreeViewItem(Messages.VmFilesystemSysWOW64Dir, subsystemFilesystem.Roots["@SYSWOW64@"], osDirItem, _folderRootIconEmpty)
                {
                    IsExpanded = false
                };
            }
            else
            {
                // A 32-bit target shows one System folder, but it is backed by the @SYSWOW64@
                // root.
                new VirtualNodeTreeViewItem(Messages.VmFilesystemSystemDir, subsystemFilesystem.Roots["@SYSWOW64@"], osDirItem, _folderRootIconEmpty)
                {
                    IsExpanded = false
                };
            }
            new VirtualNodeTreeViewItem(Messages.VmFilesystemAppDataCommonDir, subsystemFilesystem.Roots["@APPDATACOMMON@"], rootItem, _folderRootIcon);
            VirtualNodeTreeViewItem programFilesDirItem, programFilesX86DirItem;
            // Program Files follows the same pattern: 64-bit targets get both the native and x86
            // trees, while 32-bit targets show a single Program Files backed by the x86 roots.
            if (target64Bit)
            {
                programFilesDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesDir, subsystemFilesystem.Roots["@PROGRAMFILES@"], rootItem, _folderRootIconEmpty);
                new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesCommonDir, subsystemFilesystem.Roots["@PROGRAMFILESCOMMON@"], programFilesDirItem, _folderRootIconEmpty);
                programFilesX86DirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesX86Dir, subsystemFilesystem.Roots["@PROGRAMFILESX86@"], rootItem, _folderRootIconEmpty);
                new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesCommonX86Dir, subsystemFilesystem.Roots["@PROGRAMFILESCOMMONX86@"], programFilesX86DirItem, _folderRootIconEmpty);
            }
            else
            {
                var programFilesX86DirItem32Bit = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesDir, subsystemFilesystem.Roots["@PROGRAMFILESX86@"], rootItem, _folderRootIconEmpty);
                new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramFilesCommonDir, subsystemFilesystem.Roots["@PROGRAMFILESCOMMONX86@"], programFilesX86DirItem32Bit, _folderRootIconEmpty);
            }
            var profileDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProfileDir, subsystemFilesystem.Roots["@PROFILE@"], rootItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemDocumentsDir, subsystemFilesystem.Roots["@DOCUMENTS@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemMusicDir, subsystemFilesystem.Roots["@MUSIC@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemPicturesDir, subsystemFilesystem.Roots["@PICTURES@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFileSystemVideosDir, subsystemFilesystem.Roots["@VIDEOS@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemFavoritesDir, subsystemFilesystem.Roots["@FAVORITES@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemTemplatesDir, subsystemFilesystem.Roots["@TEMPLATES@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemDesktopDir, subsystemFilesystem.Roots["@DESKTOP@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemDownloadsDir, subsystemFilesystem.Roots["@DOWNLOADS@"], profileDirItem, _folderRootIconEmpty);
            var startMenuDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemStartMenuDir, subsystemFilesystem.Roots["@STARTMENU@"], profileDirItem, _folderRootIconEmpty);
            var programsDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramsDir, subsystemFilesystem.Roots["@PROGRAMS@"], startMenuDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemStartupDir, subsystemFilesystem.Roots["@STARTUP@"], programsDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemAppDataDir, subsystemFilesystem.Roots["@APPDATA@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemLocalAppDataDir, subsystemFilesystem.Roots["@APPDATALOCAL@"], profileDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemLocalLowAppDataDir, subsystemFilesystem.Roots["@APPDATALOCALLOW@"], profileDirItem, _folderRootIconEmpty);
            var profileCommonDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProfileCommonDir, subsystemFilesystem.Roots["@PROFILECOMMON@"], rootItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemDocumentsCommonDir, subsystemFilesystem.Roots["@DOCUMENTSCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemMusicCommonDir, subsystemFilesystem.Roots["@MUSICCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemPicturesCommonDir, subsystemFilesystem.Roots["@PICTURESCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemFavoritesCommonDir, subsystemFilesystem.Roots["@FAVORITESCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemTemplatesCommonDir, subsystemFilesystem.Roots["@TEMPLATESCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemDesktopCommonDir, subsystemFilesystem.Roots["@DESKTOPCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            var startMenuCommonDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemStartMenuCommonDir, subsystemFilesystem.Roots["@STARTMENUCOMMON@"], profileCommonDirItem, _folderRootIconEmpty);
            var programsCommonDirItem = new VirtualNodeTreeViewItem(Messages.VmFilesystemProgramsCommonDir, subsystemFilesystem.Roots["@PROGRAMSCOMMON@"], startMenuCommonDirItem, _folderRootIconEmpty);
            new VirtualNodeTreeViewItem(Messages.VmFilesystemStartupCommonDir, subsystemFilesystem.Roots["@STARTUPCOMMON@"], programsCommonDirItem, _folderRootIconEmpty);

            // Virtual drive roots appear only when the ShowVirtDrives setting is on or the drive
            // already has content. Empty drives stay hidden otherwise.
            var showVirtDrives = Persistence.GetBool("ShowVirtDrives", false);
            foreach (var root in subsystemFilesystem.Roots)
            {
                var match = s_regexVirtDrive.Match(root.Name);
                if (match.Success)
                {
                    if (showVirtDrives || root.AllChildrenCount > 0)
                    {
                        new VirtualNodeTreeViewItem(string.Format("{0}:\\", match.Groups[1].Value), root, rootItem,
                            _folderRootIconEmpty);
                    }
                }
            }

            // Fills in the config's own directories under the fixed roots built above.
            AddTreeViewChildrenFromConfig(rootItem);

            // The single top item becomes the tree's only source element and is selected right
            // away.
            treeview.ItemsSource = new VirtualNodeTreeViewItem[] { rootItem };
            rootItem.IsSelected = true;
        }

        /// <summary>
        /// Grid rows for plain entries get no icon.
        /// </summary>
        protected override VirtualNodeDataGridItem CreateDataGridItem(VirtualNode node)
        {
            return new VirtualFilesystemNodeDataGridItem(ConfigApp, node, null);
        }
        /// <summary>
        /// Folder rows reuse their tree item's icon.
        /// </summary>
        protected override VirtualNodeDataGridItem CreateDataGridContainerItem(VirtualNodeTreeViewItem treeItem)
        {
            return new VirtualFilesystemNodeDataGridItem(ConfigApp, treeItem, treeItem.IconSource);
        }

        /// <summary>
        /// Add and new-folder buttons need a selected tree item with a config node. Nothing
        /// selected and the top item both disable all three.
        /// </summary>
        protected override void UpdateActionButtons()
        {
            base.UpdateActionButtons();

            var treeItem = treeview.SelectedItem as VirtualNodeTreeViewItem;
            if (treeItem == null)
            {
                addFiles.IsEnabled = false;
                addFolder.IsEnabled = false;
                newFolder.IsEnabled = false;
                return;
            }

            if (treeItem.ConfigNode == null)
            {
                addFiles.IsEnabled = false;
                addFolder.IsEnabled = false;
                newFolder.IsEnabled = false;
                return;
            }

            addFiles.IsEnabled = true;
            addFolder.IsEnabled = true;
            newFolder.IsEnabled = true;
        }

        /// <summary>
        /// Deletion runs in two passes. First every selected node is checked for startup-file
        /// entries, and any refusal aborts the whole delete before anything is removed. Then the
        /// nodes are removed.
        /// </summary>
        protected override void DoDeleteFromList()
        {
            if (datagrid.SelectedItems.Count == 0)
            {
                return;
            }
            foreach (VirtualNodeDataGridItem dataitem in datagrid.SelectedItems)
            {
                bool isStartupFileChecked;
                if (!_ConfirmStartupFileDeleteIf(dataitem.ConfigNode, out isStartupFileChecked))
                    return;
                // Once one item has gone through the startup-file prompts, the rest are not
                // checked, so the prompts run for at most one selected item per delete.
                if (isStartupFileChecked)
                    break;
            }
            foreach (VirtualNodeDataGridItem dataitem in datagrid.SelectedItems)
            {
                // Root nodes have no parent and are skipped. The context menu already disables
                // delete for them.
                if (dataitem.ConfigNode.Parent != null)
                {
                    dataitem.ConfigNode.RemoveSelf();
                    // Plain file rows have no tree item; only folder rows must also leave the
                    // tree.
                    if (dataitem.TreeItem != null)
                    {
                        dataitem.TreeItem.RemoveSelf();
                    }
                }
            }
            RefreshDataGrid(true);
            UpdateActionButtons();
            ConfigApp.RefreshTitle();
            _OnListChanged();
        }

        /// <summary>
        /// Deletes a folder from the tree after the same startup-file confirmation, removing both
        /// the config node and its tree item.
        /// </summary>
        protected override void DoDeleteFromTree(VirtualNodeTreeViewItem treeItem)
        {
            bool isStartupFileChecked;
            if (!_ConfirmStartupFileDeleteIf(treeItem.ConfigNode, out isStartupFileChecked))
                return;
            treeItem.ConfigNode.RemoveSelf();
            treeItem.RemoveSelf();
            RefreshDataGrid(true);
            UpdateActionButtons();
            ConfigApp.RefreshTitle();
            _OnListChanged();
        }

        /// <summary>
        /// Re-reads the grid contents for the currently selected tree item.
        /// </summary>
        public void RefreshSelectedItem()
        {
            RefreshDataGrid(true);
        }

        /// <summary>
        /// With nothing selected the menu is suppressed entirely. Items without a config node keep
        /// the menu but disable every action. Delete is also disabled on virtual root nodes.
        /// </summary>
        private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var treeItem = treeview.SelectedItem as VirtualNodeTreeViewItem;
            if (treeItem == null)
            {
                e.Handled = true;
                return;
            }

            if (treeItem.ConfigNode == null)
            {
                treeAddFilesMenuItem.IsEnabled = false;
                treeAddFolderMenuItem.IsEnabled = false;
                treeNewFolderMenuItem.IsEnabled = false;
                treeDeleteMenuItem.IsEnabled = false;
            }
            else
            {
                treeAddFilesMenuItem.IsEnabled = true;
                treeAddFolderMenuItem.IsEnabled = true;
                treeNewFolderMenuItem.IsEnabled = true;
                treeDeleteMenuItem.IsEnabled = !treeItem.IsVirtualRootNode;
            }
        }

        /// <summary>
        /// Two independent rules: the add and new-folder entries follow the tree selection, and the
        /// isolation, delete and startup entries follow the grid selection.
        /// </summary>
        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var treeItem = treeview.SelectedItem as VirtualNodeTreeViewItem;
            if (treeItem == null)
            {
                listAddFilesMenuItem.IsEnabled = false;
                listAddFolderMenuItem.IsEnabled = false;
                listNewFolderMenuItem.IsEnabled = false;
            }
            else if (treeItem.ConfigNode == null)
            {
                listAddFilesMenuItem.IsEnabled = false;
                listAddFolderMenuItem.IsEnabled = false;
                listNewFolderMenuItem.IsEnabled = false;
            }
            else
            {
                listAddFilesMenuItem.IsEnabled = true;
                listAddFolderMenuItem.IsEnabled = true;
                listNewFolderMenuItem.IsEnabled = true;
            }

            if (datagrid.SelectedItems.Count == 0)
            {
                listIsolationMenuItem.IsEnabled = false;
                listDeleteMenuItem.IsEnabled = false;
                listSetStartupMenuItem.IsEnabled = false;
                listAddStartupMenuItem.IsEnabled = false;
            }
            else
            {
                listIsolationMenuItem.IsEnabled = true;
                listDeleteMenuItem.IsEnabled = true;
                // Set is offered for exactly one selected item while at most one startup file
                // exists; Add is offered for several items or when any startup file already
                // exists. For example, one item with no startup files enables only Set.
                listSetStartupMenuItem.IsEnabled = datagrid.SelectedItems.Count == 1 && ConfigApp.Config.StartupFiles.Count <= 1;
                listAddStartupMenuItem.IsEnabled = datagrid.SelectedItems.Count > 1 || ConfigApp.Config.StartupFiles.Any();

                // Each selected row can only narrow these: any non-container disables isolation,
                // any container disables both startup entries, and any root disables delete.
                foreach (VirtualNodeDataGridItem dataitem in datagrid.SelectedItems)
                {
                    if (!(dataitem.ConfigNode is VirtualContainerNode))
                    {
                        listIsolationMenuItem.IsEnabled = false;
                    }
                    else
                    {
                        listSetStartupMenuItem.IsEnabled = false;
                        listAddStartupMenuItem.IsEnabled = false;
                    }

                    if (dataitem.ConfigNode.Parent == null)
                    {
                        listDeleteMenuItem.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only dropped files or folders are accepted, and the link cursor shows them being
        /// referenced into the config.
        /// </summary>
        private void DataGrid_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Link;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// A drop needs a tree selection with a config node; otherwise it is ignored.
        /// </summary>
        private void DataGrid_DragDrop(object sender, DragEventArgs e)
        {
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null)
            {
                return;
            }
            var treeviewItemParent = treeview.SelectedItem as VirtualNodeTreeViewItem;
            if (treeviewItemParent == null || treeviewItemParent.ConfigNode == null)
            {
                return;
            }
            _AddFilesWithProgress(treeviewItemParent, paths);
            RefreshDataGrid(true);
            UpdateActionButtons();
            ConfigApp.RefreshTitle();
        }

        /// <summary>
        /// Copies the event to a local first, so the null check and the call see the same handlers.
        /// </summary>
        private void _OnListChanged()
        {
            if (FileListChanged != null) FileListChanged();
        }

        /// <summary>
        /// Returns true only when the FileCopy setting is on and the config has a filename. With
        /// copying on but no filename, it warns and returns false, so files are referenced in place
        /// instead.
        /// </summary>
        private bool _CopySourcesWarnIf()
        {
            if (!Persistence.GetBool("FileCopy", CommonSettings.FileCopyDefault))
            {
                return false;
            }
            if (string.IsNullOrEmpty(ConfigApp.Config.Filename))
            {
                System.Windows.MessageBox.Show(Application.Current.MainWindow, Messages.FilesystemControl_NoConfigLoaded, CommonSettings.ProductNameFlavored,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each top-level path is added with askToOverwrite set, so only these paths can trigger
        /// the overwrite prompts.
        /// </summary>
        private void _AddFiles(VirtualNodeTreeViewItem treeviewItemParent, IEnumerable<string> paths, bool copySource, Progress progress)
        {
            foreach (var path in paths)
            {
                _AddFileItem(path, copySource, true, treeviewItemParent, progress);
            }
        }

        /// <summary>
        /// Returns false when the user declines to overwrite, so the caller skips the item. Cancel
        /// throws UserCancelledException, which stops the whole add.
        /// </summary>
        private bool _CopySource(bool isFolder, string sourcePath, string targetPath, bool askToOverwrite)
        {
            var sourceFullPath = LongFile.GetFullPath(sourcePath);
            var targetFullPath = LongFile.GetFullPath(targetPath);
            // Copying a folder into itself is rejected: source C:\A with target C:\A\B throws. The
            // trailing backslash keeps C:\AB from counting as inside C:\A.
            if (targetFullPath.StartsWith(sourceFullPath + '\\', StringComparison.CurrentCultureIgnoreCase))
            {
                throw new Exception(Messages.FilesystemControl_CircularReference);
            }
            // When source and target resolve to the same path, nothing is copied and the caller
            // proceeds as if it were.
            if (sourceFullPath.Equals(targetFullPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Folders are created here but their contents are not copied. The caller recurses over
            // the files and subfolders and copies each one in turn.
            if (isFolder)
            {
                if (askToOverwrite && LongFile.DirectoryExists(targetPath))
                {
                    var res = MessageBoxResult.Cancel;
                    // Copying runs on a background delegate, so the prompt is shown through the
                    // dispatcher on the UI thread. The result is read back after Invoke returns.
                    Dispatcher.Invoke((Action)delegate
                    {
                        res = System.Windows.MessageBox.Show(Application.Current.MainWindow,
                            string.Format(Messages.FilesystemControl_OverwriteFolder, targetPath, sourcePath),
                            CommonSettings.ProductNameFlavored, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    });
                    if (res == MessageBoxResult.Cancel)
                    {
                        throw new UserCancelledException();
                    }
                    else if (res == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
                // The folder is created even if it already exists and the user chose Yes.
                LongFile.CreateDirectory(targetPath);
            }
            else
            {
                if (askToOverwrite && LongFile.FileExists(targetPath))
                {
                    var res = MessageBoxResult.Cancel;
                    Dispatcher.Invoke((Action)delegate
                    {
                        res = System.Windows.MessageBox.Show(Application.Current.MainWindow,
                            string.Format(Messages.FilesystemControl_OverwriteFileFormat, targetPath),
                            CommonSettings.ProductNameFlavored, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    });
                    if (res == MessageBoxResult.Cancel)
                    {
                        throw new UserCancelledException();
                    }
                    else if (res == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
                // The file's directory is created first so that the copy cannot fail on a missing
                // folder, and the copy overwrites an existing target.
                LongFile.CreateDirectory(LongFile.GetDirectoryName(targetPath));
                LongFile.CopyFile(sourcePath, targetPath, true);
            }
            return true;
        }

        /// <summary>
        /// Adds one path under the tree item's directory node. Files become file nodes. Folders
        /// become directory nodes and tree items, then their files and subfolders are added
        /// recursively. Paths that no longer exist are skipped silently.
        /// </summary>
        private void _AddFileItem(string path, bool copySource, bool askToOverwrite, VirtualNodeTreeViewItem treeviewItemParent, Progress progress)
        {
            try
            {
                bool isFile = LongFile.FileExists(path);
                if (!isFile && !LongFile.DirectoryExists(path))
                {
                    return;
                }

                VirtualDirNode configNodeParent = treeviewItemParent.ConfigNode as VirtualDirNode;
                var name = LongFile.GetFileName(path);
                var sourcePath = path;
                // Without copying, the node points at the original path. With copying, targetPath
                // is replaced by the location inside the layer's files folder.
                var targetPath = path;

                // Shows the current name on the progress form and lets a requested abort stop the
                // add before this item is processed.
                progress.CurrentAction = name;
                progress.CheckAbort();

                if (copySource)
                {
                    if (string.IsNullOrEmpty(ConfigApp.Config.Filename))
                    {
                        throw new ArgumentException("Cannot copy sources on a config with no filename.", nameof(copySource));
                    }
                    // The copy goes into the active layer's files folder, under the parent node's
                    // full path, then the item name, so the stored layout mirrors the virtual
                    // tree.
                    targetPath = IOPath.Combine(ConfigApp.Config.GetFilesPathForLayer(ConfigApp.Config.Layers.ActiveLayer.Name), configNodeParent.GetFullPath(), name);
                    if (!_CopySource(!isFile, sourcePath, targetPath, askToOverwrite))
                    {
                        return;
                    }
                }

                // An existing file node with the same name is reused and just repointed at the new
                // path.
                if (isFile)
                {
                    configNodeParent.GetFile(name, true).SetSourcePath(targetPath);
                    return;
                }

                var newNode = configNodeParent.GetDir(name, true);
                // A new folder defaults to Full isolation. Below a virtual root directory it keeps
                // Full; deeper down it takes the parent's isolation instead.
                newNode.Isolation = VirtualNodeIsolation.Full;
                if (!(configNodeParent is VirtualRootDirNode))
                {
                    newNode.Isolation = configNodeParent.Isolation;
                }
                VirtualNodeTreeViewItem newTreeItem = null;
                // Tree items are created on the UI thread, because this method can be running on
                // the copy worker.
                Dispatcher.Invoke((Action)delegate
                {
                    treeviewItemParent.IsExpanded = true;
                    newTreeItem = new VirtualNodeTreeViewItem(newNode, treeviewItemParent, _folderIcon);
                });
                // Children pass askToOverwrite = false, so once a top-level item is accepted, its
                // contents are overwritten without further prompts.
                foreach (var file in LongFile.GetFiles(sourcePath))
                {
                    _AddFileItem(file, copySource, false, newTreeItem, progress);
                }
                foreach (var dir in LongFile.GetDirectories(sourcePath))
                {
                    _AddFileItem(dir, copySource, false, newTreeItem, progress);
                }
            }
            catch (UserCancelledException) { throw; }
            catch (ArgumentException) { throw; }
            catch (AddFileException) { throw; }
            catch (Exception ex)
            {
                // Cancellation, argument errors and already-wrapped add errors pass through
                // unchanged, so a failure deep in recursion gets the path prefix only once.
                // Everything else is wrapped with the failing path.
                throw new AddFileException(string.Format(Messages.FilesystemControl_OverwriteFilePrefixFormat, path) + ex.Message, ex);
            }
        }

        /// <summary>
        /// Two modes. Referencing runs synchronously on the UI thread and reports add errors in a
        /// dialog. Copying runs _AddFiles in the background while a modal progress form waits on
        /// the async result.
        /// </summary>
        private void _AddFilesWithProgress(VirtualNodeTreeViewItem treeviewItemParent, params string[] paths)
        {
            var progress = new Progress();
            // The progress object is still passed in synchronous mode, so CheckAbort and
            // CurrentAction work the same way without a form.
            if (!_CopySourcesWarnIf())
            {
                try
                {
                    _AddFiles(treeviewItemParent, paths, false, progress);
                }
                catch (AddFileException ex)
                {
                    ErrorDialog.ShowMessage(WindowUtil.GetCurrentWin32Window(), ex, System.Windows.Forms.MessageBoxIcon.Error);
                }
                return;
            }
            var del = new _AddFilesDelegate(_AddFiles);
            progress.StartMarqueePhase(Messages.FilesystemControl_CopyPrep);
            var win32Window = WindowUtil.GetCurrentWin32Window();
            try
            {
                using (var progressForm = new FormProgressSimple(Messages.FilesystemControl_CopyHeading, Messages.FilesystemControl_CopyDescription, UI.Resources.Image_Copy, progress, false))
                {
                    // The worker gets copySource = true. ShowDialog blocks until the form closes
                    // on completion or abort.
                    var result = del.BeginInvoke(treeviewItemParent, paths, true, progress, null, null);
                    progressForm.AsyncResult = result;
                    progressForm.ShowDialog(win32Window);
                    // EndInvoke rethrows any exception from the worker here, so AddFileException
                    // and a user cancel from the background thread reach the handlers below. A
                    // cancel ends the add silently and keeps the items already added.
                    del.EndInvoke(result);
                }
            }
            catch (AddFileException ex)
            {
                ErrorDialog.ShowMessage(win32Window, ex, System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch (UserCancelledException) { }
        }

        /// <summary>
        /// Adds files picked in a multi-select dialog that starts in the user's documents folder,
        /// then refreshes the grid, buttons and title and raises FileListChanged. An empty or
        /// cancelled pick does nothing.
        /// </summary>
        private void _DoAddFile()
        {
            var filenames = UI.Interop.FileDialogs.OpenMultiFile.Invoke(null, null, UI.Resources.AllFilesFilter,
                Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            if (filenames == null || filenames.Length == 0)
            {
                return;
            }
            _AddFilesWithProgress((VirtualNodeTreeViewItem)treeview.SelectedItem, filenames);
            RefreshDataGrid(true);
            UpdateActionButtons();
            ConfigApp.RefreshTitle();
            _OnListChanged();
        }

        /// <summary>
        /// Same flow as adding files, but for one folder, which is then added recursively.
        /// </summary>
        private void _DoAddFolder()
        {
            var folderPath = UI.Interop.FileDialogs.OpenFolder.Invoke(null, null, null);
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }
            _AddFilesWithProgress((VirtualNodeTreeViewItem)treeview.SelectedItem, folderPath);
            RefreshDataGrid(true);
            UpdateActionButtons();
            ConfigApp.RefreshTitle();
            _OnListChanged();
        }

        /// <summary>
        /// Creates a new empty folder under the selected tree item with a unique name and expands
        /// the parent so it shows.
        /// </summary>
        private void _DoNewFolder()
        {
            var treeItem = (VirtualNodeTreeViewItem)treeview.SelectedItem;
            var parentNode = (VirtualDirNode)treeItem.ConfigNode;
            var newDirNodeName = UI.Resources.VmFilesystemNewFolder;
            var newDirCounter = 1;
            // The counter is incremented before use, so the base name is tried first, then base +
            // "2", base + "3" and so on until no entry has that name.
            while (ItemExists(parentNode, newDirNodeName, true))
            {
                newDirNodeName = UI.Resources.VmFilesystemNewFolder + (++newDirCounter);
            }
            // Under a virtual root node the new folder gets Full isolation; elsewhere it inherits
            // the parent's isolation.
            var isolation = VirtualNodeIsolation.Full;
            if (!treeItem.IsVirtualRootNode)
            {
                isolation = parentNode.Isolation;
            }
            new VirtualNodeTreeViewItem(parentNode.GetDir(newDirNodeName, true, isolation), treeItem, _folderIconEmpty);
            treeItem.IsExpanded = true;
            RefreshDataGrid(true);
            UpdateActionButtons();
            ConfigApp.RefreshTitle();
        }

        /// <summary>
        /// Returns false when the delete should be aborted. asked reports whether the node matched
        /// a startup file, so callers know the prompts were shown.
        /// </summary>
        private bool _ConfirmStartupFileDeleteIf(VirtualNode node, out bool asked)
        {
            asked = false;

            // Matching is by the node's full path. Nodes with no startup entry pass straight
            // through.
            var startupFile = ConfigApp.Config.StartupFiles.GetStartupFileFromPath(node.GetFullPath());
            if (startupFile != null)
            {
                asked = true;
                // A startup entry with references needs an extra yes before the removal question
                // is asked.
                if (startupFile.HasReferences && !WindowBase.ShowMessageDialog(Window.GetWindow(this), Messages.StartupFileChangeQuestion, MessageBoxButton.YesNo))
                    return false;

                // The path is truncated in the middle to 60 characters for display.
                var res = EditorPanel.Desktop.RemoveStartupFileQuestion.Ask(null, Braretro.Common.Utility.Util.TruncMiddleIf(node.GetFullPath(), 60));
                if (res == System.Windows.Forms.DialogResult.Cancel)
                    return false;

                // Yes removes the startup entry too. No keeps the entry and still lets the node be
                // deleted.
                if (res == System.Windows.Forms.DialogResult.Yes)
                    ConfigApp.Config.StartupFiles.Remove(startupFile);
            }

            return true;
        }

        /// <summary>
        /// The toolbar buttons and the context-menu items below share the same three actions.
        /// </summary>
        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            _DoAddFile();
        }
        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            _DoAddFolder();
        }
        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            _DoNewFolder();
        }

        private void AddFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _DoAddFile();
        }
        private void AddFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _DoAddFolder();
        }
        private void NewFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _DoNewFolder();
        }

        /// <summary>
        /// Makes the single selected row the startup file, then refreshes the GUI state. The
        /// context menu only enables this for exactly one selected row.
        /// </summary>
        private void SetStartupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dataitem = datagrid.SelectedItem as VirtualNodeDataGridItem;
            ConfigApp.Config.StartupFiles.SetStartupFile(dataitem.ConfigNode.GetFullPath());
            ConfigApp.RefreshGuiState();
        }

        /// <summary>
        /// Appends one startup entry per selected row. The entry name is the node name upper-cased
        /// without its extension, for example "app.exe" becomes "APP".
        /// </summary>
        private void AddStartupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (VirtualNodeDataGridItem dataitem in datagrid.SelectedItems)
            {
                var startupFile = new StartupFile(ConfigApp.Config, dataitem.ConfigNode.GetFullPath(), IOPath.GetFileNameWithoutExtension((dataitem.ConfigNode.Name.ToUpper())), string.Empty, false);
                ConfigApp.Config.StartupFiles.Add(startupFile);
            }
            ConfigApp.RefreshGuiState();
        }

        /// <summary>
        /// Swaps the button image to match its enabled state, using the image key format passed to
        /// Helper.
        /// </summary>
        private void AddFiles_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, addFiles, @"icon-file-import-solid{0}");
        }

        private void AddFolder_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, addFolder, @"icon-folder-open-solid{0}");
        }

        private void NewFolder_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, newFolder, @"icon-folder-plus-solid{0}");
        }

        /// <summary>
        /// The first selection change after a DataContext change comes from binding the combo to a
        /// row, not from the user, so it is consumed here and does not refresh the grid.
        /// </summary>
        private void IsolationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_comboboxesInitialized.Remove(sender as ComboBox))
            {
                return;
            }
            // A real user change refreshes the grid, because an isolation change can alter other
            // rows (children or the parent) and the columns tied to Hide.
            if (e.RemovedItems.Count > 0)
            {
                RefreshDataGrid(true);
            }
        }

        /// <summary>
        /// Marks the combo so that its next SelectionChanged is skipped.
        /// </summary>
        private void IsolationComboBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _comboboxesInitialized.Add(sender as ComboBox);
        }

        /// <summary>
        /// Tree-level isolation change. When setting Full finds Defaulted files anywhere in scope
        /// (the whole subtree if recurse), the user is asked once, and a no cancels the change for
        /// every node. Items without a config node are ignored.
        /// </summary>
        protected override void ApplyIsolation(VirtualNodeTreeViewItem treeItem, VirtualNodeIsolation isolation, bool recurse)
        {
            if ((treeItem.ConfigNode == null) ||
                (isolation == VirtualNodeIsolation.Full && _DefaultedIsoFilesPresent(treeItem, recurse) &&
                     !_AskUserToConvertDefaultedFiles())
                 )
            {
                return;
            }
            _ApplyIsolation(treeItem, isolation, recurse);
        }

        /// <summary>
        /// Applies isolation without prompting, because the caller has already asked. With recurse
        /// it walks the tree items, so only nodes that have tree items (folders) are reached.
        /// </summary>
        private static void _ApplyIsolation(VirtualNodeTreeViewItem treeItem, VirtualNodeIsolation isolation, bool recurse)
        {
            if (treeItem.ConfigNode == null)
            {
                return;
            }
            _ApplyIsolationToNode(treeItem.ConfigNode, isolation);
            if (recurse)
            {
                foreach (VirtualNodeTreeViewItem child in treeItem.Items)
                {
                    _ApplyIsolation(child, isolation, recurse);
                }
            }
        }

        /// <summary>
        /// Single-node isolation change used by the grid row. It asks before Full converts
        /// Defaulted children, and before making a file Defaulted turns its Full parent into Merge.
        /// A no to either leaves the node unchanged.
        /// </summary>
        protected static void ApplyIsolationToNode(VirtualNode node, VirtualNodeIsolation isolation)
        {
            // The second check reads node.Parent, so the Defaulted-file case assumes the file has
            // a parent.
            if (node == null ||
                (isolation == VirtualNodeIsolation.Full && _NodeHasDefaultedIsoFiles(node) &&
                    !_AskUserToConvertDefaultedFiles()) ||
                 (isolation == VirtualNodeIsolation.Defaulted && node is VirtualFileNode && node.Parent.Isolation == VirtualNodeIsolation.Full && !_AskUserToConvertFullIsoDir()))
            {
                return;
            }
            _ApplyIsolationToNode(node, isolation);
        }

        /// <summary>
        /// Sets the isolation and applies the follow-on rule: a Full directory may not keep
        /// Defaulted children, and a Defaulted file may not stay under a Full directory.
        /// </summary>
        private static void _ApplyIsolationToNode(VirtualNode node, VirtualNodeIsolation isolation)
        {
            if (node == null)
            {
                return;
            }
            node.Isolation = isolation;
            // Only direct children are converted; deeper Defaulted entries are reached only when a
            // caller recurses.
            if (isolation == VirtualNodeIsolation.Full && node is VirtualDirNode)
            {
                foreach (VirtualNode child in ((VirtualDirNode)node).Items)
                {
                    if (child.Isolation == VirtualNodeIsolation.Defaulted)
                    {
                        child.Isolation = VirtualNodeIsolation.Full;
                    }
                }
            }
            // Example: setting a file to Defaulted inside a Full folder changes that folder to
            // Merge.
            if (isolation == VirtualNodeIsolation.Defaulted && node is VirtualFileNode && node.Parent.Isolation == VirtualNodeIsolation.Full)
            {
                node.Parent.Isolation = VirtualNodeIsolation.Merge;
            }
        }

        /// <summary>
        /// Checks the item's own node, and with recurse also the whole tree-item subtree. It stops
        /// at the first hit.
        /// </summary>
        private static bool _DefaultedIsoFilesPresent(VirtualNodeTreeViewItem treeItem, bool recurse)
        {
            if (_NodeHasDefaultedIsoFiles(treeItem.ConfigNode))
            {
                return true;
            }
            if (recurse)
            {
                foreach (VirtualNodeTreeViewItem child in treeItem.Items)
                {
                    if (_DefaultedIsoFilesPresent(child, recurse))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only for a directory node with at least one direct child whose isolation is
        /// Defaulted.
        /// </summary>
        private static bool _NodeHasDefaultedIsoFiles(VirtualNode node)
        {
            return node != null && node is VirtualDirNode &&
                   ((VirtualDirNode) node).Items.Where(x => x.Isolation == VirtualNodeIsolation.Defaulted).Count() > 0;
        }

        /// <summary>
        /// Yes/No question shown over the main window. Yes means convert the Defaulted files to
        /// Full.
        /// </summary>
        private static bool _AskUserToConvertDefaultedFiles()
        {
            return WindowBase.ShowMessageDialog(Application.Current.MainWindow, Messages.DefaultedIsoFileInFullIsoDir, MessageBoxButton.YesNo);
        }

        /// <summary>
        /// Yes/No question shown over the main window. Yes lets a file become Defaulted at the cost
        /// of switching its Full parent to Merge.
        /// </summary>
        private static bool _AskUserToConvertFullIsoDir()
        {
            return WindowBase.ShowMessageDialog(Application.Current.MainWindow, Messages.ChangeToDefaultedIsoFileInFullIsoDir, MessageBoxButton.YesNo);
        }
    }
}
