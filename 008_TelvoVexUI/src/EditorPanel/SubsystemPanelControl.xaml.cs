/*
 * Provides a base WPF panel that pairs a tree of container nodes with a data grid listing the
 * selected container's sub-containers and items. It also offers delete, move-up, search,
 * copy-path, expand/collapse and isolation actions. Derived panels supply the concrete controls,
 * subsystem and row factories through the abstract members, and must call Initialize to wire the
 * event handlers. Changing the tree selection rebuilds the grid, and both tree and grid changes
 * re-run UpdateActionButtons to enable or disable the controls. A search runs _NextSearch through
 * a delegate BeginInvoke while a modal progress form is shown. It walks depth-first from the
 * current selection, wraps to the first root, and stops at a match, on cancel, or on returning to
 * its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;

using PelvaZa.Config;
using Braretro.Common.Utility;
using TelvoVex.Common;
using static TelvoVex.UI.EditorPanel.FormIsolation;

namespace TelvoVex.UI.EditorPanel {
    public abstract class SubsystemPanelControl : UserControl {
        /// <summary>
        /// Tree item whose children the grid currently shows. A non-forced refresh compares against
        /// it to skip rebuilding when the selection has not changed.
        /// </summary>
        private VirtualNodeTreeViewItem _datagridParentTreeItem = null;

        /// <summary>
        /// These icons are read by ChangeTreeViewIconIf and AddTreeViewChildrenFromConfig but are
        /// not assigned in this class. The root variants go to virtual root items, and the empty
        /// variants go to items whose config node has no children.
        /// </summary>
        protected ImageSource _folderIcon;
        protected ImageSource _folderRootIcon;
        protected ImageSource _folderIconEmpty;
        protected ImageSource _folderRootIconEmpty;

        protected IConfigApp ConfigApp { get; private set; }

        /// <summary>
        /// Initialize attaches handlers to the instances these getters return, and later code calls
        /// them again, so each getter should keep returning the same control.
        /// </summary>
        protected abstract VirtualSubsystem GetSubsystem();
        protected abstract TreeView GetTreeView();
        protected abstract DataGrid GetDataGrid();
        protected abstract Button GetRemoveButton();
        protected abstract Button GetUpDirButton();
        protected abstract TextBox GetSearchBox();
        protected abstract FrameworkElement GetSearchButton();

        public SubsystemPanelControl(IConfigApp configApp) {
            ConfigApp = configApp;
            // Runs once the control is loaded, so the buttons start in the state that matches the
            // current (usually empty) tree selection.
            Loaded += SubsystemPanelControl_Loaded;
        }

        public abstract void Regenerate();

        /// <summary>
        /// Derived classes call this after their controls exist. Until then no tree, grid, button
        /// or search handler is attached; only the Loaded handler is. The Delete key binding on the
        /// grid routes to the same DoDeleteFromList as the Remove button.
        /// </summary>
        protected void Initialize() {
            GetTreeView().SelectedItemChanged += Treeview_SelectedItemChanged;
            GetTreeView().KeyDown += Treeview_KeyDown;
            GetTreeView().PreviewMouseRightButtonDown += TreeView_PreviewMouseRightButtonDown;
            GetDataGrid().MouseDoubleClick += DataGrid_MouseDoubleClick;
            GetDataGrid().SelectionChanged += DataGrid_SelectionChanged;
            GetDataGrid().InputBindings.Add(new KeyBinding(new ActionCommand(DoDeleteFromList), Key.Delete, ModifierKeys.None));
            GetRemoveButton().Click += Remove_Click;
            GetRemoveButton().IsEnabledChanged += Remove_IsEnabledChanged;
            GetUpDirButton().Click += UpDir_Click;
            GetUpDirButton().IsEnabledChanged += UpDir_IsEnabledChanged;
            GetSearchBox().KeyDown += SearchBox_KeyDown;
            GetSearchBox().TextChanged += SearchBox_TextChanged;
            GetSearchButton().MouseDown += Search_MouseDown;
        }

        void SubsystemPanelControl_Loaded(object sender, RoutedEventArgs e) {
            UpdateActionButtons();
        }

        #region Methods...

        protected abstract VirtualNodeDataGridItem CreateDataGridItem(VirtualNode node);

        protected abstract VirtualNodeDataGridItem CreateDataGridContainerItem(VirtualNodeTreeViewItem treeItem);

        /// <summary>
        /// Picks one of three states: nothing selected, a folder tree item with no config node, or
        /// a config-backed container. Each state sets all four controls.
        /// </summary>
        protected virtual void UpdateActionButtons() {
            var selectedTreeItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;

            // With no tree item selected, even the search box is disabled. This keeps _NextSearch
            // from ever starting without a tree item.
            if (selectedTreeItem == null) {
                GetRemoveButton().IsEnabled = false;
                GetUpDirButton().IsEnabled = false;
                GetSearchButton().IsEnabled = false;
                GetSearchBox().IsEnabled = false;
                return;
            }

            // A folder item has nothing of its own to delete and no Up target is offered, but
            // searching from it is allowed.
            if (selectedTreeItem.ConfigNode == null) {
                GetRemoveButton().IsEnabled = false;
                GetUpDirButton().IsEnabled = false;
                GetSearchButton().IsEnabled = !string.IsNullOrEmpty(GetSearchBox().Text);
                GetSearchBox().IsEnabled = true;
                return;
            }

            // Remove is enabled only when at least one row is selected and none of the selected
            // rows is a config root. Example: selecting a root row together with two items leaves
            // Remove disabled.
            bool canBeDeleted = false;
            if (GetDataGrid().SelectedItems.Count > 0) {
                canBeDeleted = true;
                
                foreach (VirtualNodeDataGridItem item in GetDataGrid().SelectedItems) {
                    if (item.ConfigNode.Parent == null) {
                        //virtual root node..not deletable
                        canBeDeleted = false;
                        break;
                    }
                }
            }
            GetRemoveButton().IsEnabled = canBeDeleted;
            // Up is available whenever the tree item has a parent, including when that parent is a
            // folder item.
            GetUpDirButton().IsEnabled = selectedTreeItem.Parent != null;
            GetSearchButton().IsEnabled = !string.IsNullOrEmpty(GetSearchBox().Text);
            GetSearchBox().IsEnabled = true;
        }

        protected void RefreshDataGrid(bool force = true) {
            _RefreshDataGrid(GetTreeView().SelectedItem as VirtualNodeTreeViewItem, force);
        }

        /// <summary>
        /// A null selection clears the grid but is still recorded, so a later non-forced refresh
        /// with null does nothing.
        /// </summary>
        private void _RefreshDataGrid(VirtualNodeTreeViewItem selectedTreeItem, bool force = true) {
            if (!force && selectedTreeItem == _datagridParentTreeItem) {
                return;
            }

            _datagridParentTreeItem = selectedTreeItem;

            if (selectedTreeItem == null) {
                GetDataGrid().ItemsSource = null;
                return;
            }

            // The icon is refreshed here because the container may have gained or lost children
            // since it was last shown.
            ChangeTreeViewIconIf(selectedTreeItem);

            // Sub-container rows come first, built from the child tree items; leaf items of the
            // config node are appended after them. Folder items contribute only sub-container
            // rows.
            IEnumerable<VirtualNodeDataGridItem> items = selectedTreeItem.Items.Select(c => CreateDataGridContainerItem(c as VirtualNodeTreeViewItem));
            if (selectedTreeItem.ConfigNode != null) {
                items = items.Concat(selectedTreeItem.ConfigNode.Items.Select(i => CreateDataGridItem(i)));
            }

            GetDataGrid().ItemsSource = null;
            // ToList runs the Create*Item factories once here, so the grid binds to a fixed list
            // instead of re-running the lazy query.
            GetDataGrid().ItemsSource = items.ToList();
        }

        protected abstract void DoDeleteFromTree(VirtualNodeTreeViewItem treeItem);

        protected abstract void DoDeleteFromList();

        /// <summary>
        /// Creates a tree item for each config sub-container, then recurses into every child.
        /// Because the recursion includes the items just created, the whole container hierarchy
        /// below item is built in one call.
        /// </summary>
        protected void AddTreeViewChildrenFromConfig(VirtualNodeTreeViewItem item) {
            if (item.ConfigNode != null) {
                foreach (VirtualContainerNode container in item.ConfigNode.Containers) {
                    // The result is not stored because the constructor attaches the new item to
                    // its parent through AddChild.
                    new VirtualNodeTreeViewItem(container, item, _folderIconEmpty);
                }
                ChangeTreeViewIconIf(item);
            }
            foreach (VirtualNodeTreeViewItem child in item.Items) {
                AddTreeViewChildrenFromConfig(child);
            }
        }

        /// <summary>
        /// The filled icon is used when the config node has any children at all; otherwise the
        /// empty icon is used. Folder items have no config node, count as virtual roots, and so
        /// always get _folderRootIconEmpty.
        /// </summary>
        protected void ChangeTreeViewIconIf(VirtualNodeTreeViewItem treeViewItem) {
            if (treeViewItem.ConfigNode != null && treeViewItem.ConfigNode.AllChildrenCount > 0) {
                treeViewItem.IconSource = treeViewItem.IsVirtualRootNode ? _folderRootIcon : _folderIcon;
                return;
            }
            treeViewItem.IconSource = treeViewItem.IsVirtualRootNode ? _folderRootIconEmpty : _folderIconEmpty;
        }

        #endregion Methods...

        #region Events...

        void Treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            // force is false so that re-selecting the item already shown does not rebuild the
            // grid.
            RefreshDataGrid(force: false);
            UpdateActionButtons();
        }

        /// <summary>
        /// Delete removes the selected tree item unless it is a virtual root. The key is marked
        /// handled either way, so it is not processed further.
        /// </summary>
        void Treeview_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Delete) {
                var treeItem = (VirtualNodeTreeViewItem)GetTreeView().SelectedItem;
                if (treeItem != null && !treeItem.IsVirtualRootNode) {
                    DoDeleteFromTree(treeItem);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its enclosing TreeViewItem and
        /// selects it, so the context menu acts on the item under the mouse. A click on empty space
        /// clears the current selection instead.
        /// </summary>
        void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            DependencyObject dep = e.OriginalSource as DependencyObject;
            while (dep != null && !(dep is TreeViewItem)) {
                dep = VisualTreeHelper.GetParent(dep);
            }

            TreeViewItem item = dep as TreeViewItem;
            if (item == null) {
                var selectedTreeItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
                if (selectedTreeItem != null) {
                    selectedTreeItem.IsSelected = false;
                }
            }
            else {
                item.IsSelected = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Double-clicking a sub-container row navigates the tree to it: the parent and the item
        /// are expanded, and the item is selected and scrolled into view. Leaf rows have no
        /// TreeItem and are ignored.
        /// </summary>
        void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            var item = GetDataGrid().SelectedItem as VirtualNodeDataGridItem;
            if (item != null && item.TreeItem != null) {
                item.TreeItem.Parent.IsExpanded = true;
                item.TreeItem.IsExpanded = true;
                item.TreeItem.IsSelected = true;
                GetTreeView().GetContainerForItem(item.TreeItem).BringIntoView();
            }
        }

        void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            //this fires a lot!
            UpdateActionButtons();
        }

        private void Remove_Click(object sender, RoutedEventArgs e) {
            DoDeleteFromList();
        }

        /// <summary>
        /// Refreshes the button image whenever its enabled state changes, passing the icon name
        /// pattern to Helper.
        /// </summary>
        private void Remove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
            Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
        }

        /// <summary>
        /// Moves the selection to the parent tree item. The forced refresh rebuilds the grid even
        /// when the non-forced refresh triggered by the selection change has already run.
        /// </summary>
        private void UpDir_Click(object sender, RoutedEventArgs e) {
            if (GetTreeView().SelectedItem is VirtualNodeTreeViewItem selectedTreeItem && selectedTreeItem.Parent != null) {
                selectedTreeItem = (VirtualNodeTreeViewItem)selectedTreeItem.Parent;
                selectedTreeItem.IsSelected = true;
                RefreshDataGrid(force: true);
                UpdateActionButtons();
            }
        }

        private void UpDir_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
            Helper.SetActionButtonImage(this, sender as Button, "icon-arrow-up-solid{0}");
        }

        /// <summary>
        /// Context-menu counterpart of the Delete key on the tree; virtual roots are likewise
        /// protected.
        /// </summary>
        protected void DeleteTreeViewMenuItem_Click(object sender, RoutedEventArgs e) {
            var selectedTreeItem = (VirtualNodeTreeViewItem)GetTreeView().SelectedItem;
            if (selectedTreeItem != null && !selectedTreeItem.IsVirtualRootNode) {
                DoDeleteFromTree(selectedTreeItem);
            }
        }

        protected void DeleteListViewMenuItem_Click(object sender, RoutedEventArgs e) {
            DoDeleteFromList();
        }

        private void Search_MouseDown(object sender, MouseButtonEventArgs e) {
            _DoSearch();
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                _DoSearch();
            }
        }

        /// <summary>
        /// Keeps the search button in step with UpdateActionButtons, which uses the same non-empty
        /// rule.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) {
            GetSearchButton().IsEnabled = !string.IsNullOrEmpty(GetSearchBox().Text);
        }

        private void _DoSearch() {
            string searchTerm = GetSearchBox().Text;
            // An empty term never starts a search, whether it is triggered by Enter or by the
            // button.
            if (string.IsNullOrEmpty(searchTerm)) {
                return;
            }

            Progress progress = new Progress();
            string searchString = GetSubsystem() is VirtualFilesystem ? "Searching the filesystem..." : "Searching the registry...";
            progress.StartMarqueePhase(searchString);

            CancellationTokenSource cancelSource = new CancellationTokenSource();
            // The search runs on a thread-pool thread through the delegate's BeginInvoke, while
            // the modal dialog keeps the UI thread waiting.
            Func<string, VirtualNodeTreeViewItem, VirtualNodeDataGridItem, CancellationToken, SearchResult> searchFunc = _NextSearch;
            IAsyncResult asyncResult = null;
            //the progress window will block here...it is shown and closed within the using block
            using (FormProgressMini form = new FormProgressMini(progress, false, true, false)) {
                form.Cancel += () => {
                    cancelSource.Cancel();
                };
                // The current tree and grid selections are read on the UI thread and passed in as
                // the search start position.
                asyncResult = searchFunc.BeginInvoke(searchTerm, GetTreeView().SelectedItem as VirtualNodeTreeViewItem, GetDataGrid().SelectedItem as VirtualNodeDataGridItem, cancelSource.Token, null, null);
                form.AsyncResult = asyncResult;
                form.ShowDialog(WindowUtil.GetCurrentWin32Window());
            }
            // EndInvoke returns the search result once the dialog has closed, and it rethrows any
            // exception raised by _NextSearch.
            SearchResult result = searchFunc.EndInvoke(asyncResult);
            // A null result means the walk came back to its start without a match.
            if (result == null) {
                string noResultString = GetSubsystem() is VirtualFilesystem ? "No results found in the filesystem" : "No results found in the registry";
                MessageBox.Show(Application.Current.MainWindow, noResultString, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (!result.IsCancelled) {
                // For a successful search, the container is selected and the grid is force-rebuilt
                // for it. The row whose ConfigNode equals result.Item is then selected and
                // scrolled to. For a matched sub-container this is its container row, because
                // those rows take their ConfigNode from the tree item.
                GetTreeView().GetContainerForItem(result.Container).BringIntoView();
                result.Container.IsSelected = true;
                _RefreshDataGrid(result.Container, force: true);
                foreach (VirtualNodeDataGridItem dataGridItem in GetDataGrid().Items) {
                    if (dataGridItem.ConfigNode == result.Item) {
                        GetDataGrid().SelectedItem = dataGridItem;
                        GetDataGrid().ScrollIntoView(dataGridItem);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A position is a pair (tree item, node), where a null node stands for the container
        /// itself. Starting points are: a sub-container row starts at that container; a leaf row
        /// starts at that item in the selected container; no row starts at the selected container.
        /// </summary>
        private SearchResult _NextSearch(string searchTerm, VirtualNodeTreeViewItem selectedContainer, VirtualNodeDataGridItem selectedItem, CancellationToken cancelToken) {

            VirtualNodeTreeViewItem currentTreeItem = selectedContainer;
            VirtualNode currentNode = null;
            if (selectedItem != null) {
                if (selectedItem.TreeItem != null) {
                    currentTreeItem = selectedItem.TreeItem;
                }
                else {
                    currentNode = selectedItem.ConfigNode;
                }
            }

            // The start position is kept so that a full wrap-around can be detected; it is never
            // tested as a match itself.
            VirtualNodeTreeViewItem firstTreeItem = currentTreeItem;
            VirtualNode firstNode = currentNode;

            do {
                // Step order: next item in the same container, then the first child container,
                // then the next sibling, climbing ancestors as needed. Example: in A = items [x,
                // y] and child B, starting at (A, x) gives (A, y), then (B, null), then (B, first
                // item of B).
                currentNode = _GetNextItem(currentTreeItem, currentNode);
                if (currentNode == null) {
                    if (currentTreeItem.Items.Any()) {
                        currentTreeItem = (VirtualNodeTreeViewItem)currentTreeItem.Items.First();
                    }
                    else {
                        //next sibling or next sibling of first ancestor with sibling or first root node
                        VirtualNodeTreeViewItem nextTreeItem = _GetNextTreeSibling(currentTreeItem);
                        while (nextTreeItem == null) {
                            //go to ancestor
                            currentTreeItem = (VirtualNodeTreeViewItem)currentTreeItem.Parent;
                            if (currentTreeItem == null) {
                                //wrapped around to root 
                                nextTreeItem = (VirtualNodeTreeViewItem)GetTreeView().Items[0];
                            }
                            else {
                                nextTreeItem = _GetNextTreeSibling(currentTreeItem);
                            }
                        }
                        currentTreeItem = nextTreeItem;
                    }
                }
                // Cancellation is checked once per step, so a cancel takes effect before the next
                // match test.
                if (cancelToken.IsCancellationRequested) {
                    return new SearchResult(isCancelled: true);
                }

                // The walk has wrapped back to where it started, so there is no match anywhere.
                if (currentTreeItem == firstTreeItem && currentNode == firstNode) {
                    return null;
                }
            }
            while (currentTreeItem.Parent == null || !_SearchMatch(currentTreeItem, currentNode, searchTerm));

            VirtualNodeTreeViewItem resultTreeItem = currentTreeItem;
            VirtualNode resultNode = currentNode;
            // When a container matched, the result names its parent as the container and the
            // container's node as the item, so the grid shows the parent with the matching row
            // selected.
            if (currentNode == null) {
                resultTreeItem = (VirtualNodeTreeViewItem)currentTreeItem.Parent;
                resultNode = currentTreeItem.ConfigNode;
            }

            return new SearchResult(resultTreeItem, resultNode);
        }

        /// <summary>
        /// Returns the item after currentNode in the container's items, the first item when
        /// currentNode is null, and null at the end or for folder items.
        /// </summary>
        private VirtualNode _GetNextItem(VirtualNodeTreeViewItem treeItem, VirtualNode currentNode) {
            if (treeItem.ConfigNode == null) {
                return null;
            }

            if (currentNode == null) {
                return treeItem.ConfigNode.Items.FirstOrDefault();
            }
            else {
                //http://stackoverflow.com/questions/1184477/c-sharp-foreach-and-delegates
                bool foundCurrent = false;
                // The captured flag makes the predicate true for the element just after the
                // current one. Example: for [a, b, c] with current b, it visits a (false), b (sets
                // the flag, false), then c (true) and returns c. With current c it returns null.
                return treeItem.ConfigNode.Items.FirstOrDefault(c => {
                    if (foundCurrent) {
                        return true;
                    }
                    if (c == currentNode) {
                        foundCurrent = true;
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Uses the same one-past-current predicate on the parent's items. Top-level items return
        /// null, which makes _NextSearch climb or wrap.
        /// </summary>
        private VirtualNodeTreeViewItem _GetNextTreeSibling(VirtualNodeTreeViewItem currentNode) {
            if (currentNode.Parent == null) {
                return null;
            }
            bool foundCurrent = false;
            return (VirtualNodeTreeViewItem)currentNode.Parent.Items.FirstOrDefault(c => {
                if (foundCurrent) {
                    return true;
                }
                if (c == currentNode) {
                    foundCurrent = true;
                }
                return false;
            });
        }

        /// <summary>
        /// A match is a case-insensitive substring of the name. Otherwise the decision falls to
        /// SearchMatch, which derived panels can override to test other fields.
        /// </summary>
        private bool _SearchMatch(VirtualNodeTreeViewItem treeItem, VirtualNode itemNode, string searchTerm) {
            if (itemNode != null) {
                if (itemNode.Name.IndexOf(searchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0) {
                    return true;
                }
                return SearchMatch(itemNode, searchTerm);
            }
            else {
                if (treeItem.Name.IndexOf(searchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0) {
                    return true;
                }
                return SearchMatch(treeItem.ConfigNode, searchTerm);
            }
        }

        /// <summary>
        /// The base implementation matches on names only.
        /// </summary>
        protected virtual bool SearchMatch(VirtualNode node, string searchTerm) {
            return false;
        }

        protected void CollapseMenuItem_Click(object sender, RoutedEventArgs e) {
            _ExpandCollapseSubTree(GetTreeView().SelectedItem as VirtualNodeTreeViewItem, expand: false);
        }

        protected void ExpandMenuItem_Click(object sender, RoutedEventArgs e) {
            _ExpandCollapseSubTree(GetTreeView().SelectedItem as VirtualNodeTreeViewItem, expand: true);
        }

        /// <summary>
        /// Sets IsExpanded on the item and, recursively, on every descendant tree item. A null
        /// selection does nothing.
        /// </summary>
        private void _ExpandCollapseSubTree(VirtualNodeTreeViewItem item, bool expand) {
            if (item == null) {
                return;
            }
            item.IsExpanded = expand;
            foreach (VirtualNodeTreeViewItem child in item.Items) {
                _ExpandCollapseSubTree(child, expand);
            }
        }

        protected void CopyPathTreeViewMenuItem_Click(object sender, RoutedEventArgs e) {

            var item = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
            // Folder items have no config node and therefore no path to copy.
            if (item == null || item.ConfigNode == null) {
                return;
            }

            System.Windows.Clipboard.SetText(item.ConfigNode.GetFullPath());
        }

        protected void CopyPathDataGridMenuItem_Click(object sender, RoutedEventArgs e) {

            //multiple selection possible in list for copying paths
            StringBuilder sb = new StringBuilder();
            foreach (VirtualNodeDataGridItem dataGridItem in GetDataGrid().SelectedItems) {
                if (sb.Length > 0) {
                    sb.AppendLine();
                }

                sb.Append(dataGridItem.ConfigNode.GetFullPath());
            }
            // Paths are joined one per line; Trim removes the surrounding whitespace from the
            // joined text.
            System.Windows.Clipboard.SetText(sb.ToString().Trim());
        }

        protected void IsolationTreeViewMenuItem_Click(object sender, RoutedEventArgs e) {

            var treeItems = new List<VirtualNodeTreeViewItem>();
            var selectedTreeItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
            if (selectedTreeItem == null) {
                return;
            }
            // A folder item itself is not changed; its direct child tree items are updated
            // instead.
            if (selectedTreeItem.ConfigNode == null) {
                //a folder..only children get updates for iso
                treeItems.AddRange(selectedTreeItem.Items.Select(i => (VirtualNodeTreeViewItem)i));
            }
            else {
                treeItems.Add(selectedTreeItem);
            }

            _DisplayIsolationForm(treeItems);
        }

        protected void IsolationListViewMenuItem_Click(object sender, RoutedEventArgs e) {
            var treeItems = new List<VirtualNodeTreeViewItem>();
            // Only sub-container rows are collected, so leaf rows in the selection do not take
            // part in isolation changes.
            foreach (VirtualNodeDataGridItem dataGridItem in GetDataGrid().SelectedItems) {
                if (dataGridItem.TreeItem != null) {
                    treeItems.Add(dataGridItem.TreeItem);
                }
            }

            _DisplayIsolationForm(treeItems);
        }

        /// <summary>
        /// Does nothing for an empty list. The dialog is pre-set to the shared isolation value, or
        /// to null when any item differs from the first.
        /// </summary>
        private void _DisplayIsolationForm(List<VirtualNodeTreeViewItem> items) {
            if (!items.Any()) {
                return;
            }

            VirtualNodeIsolation? startingIso = items[0].ConfigNode.Isolation;
            for (int i = 1; i < items.Count; i++) {
                if (items[i].ConfigNode.Isolation != startingIso) {
                    startingIso = null;
                    break;
                }
            }

            // The first argument is true when this panel's subsystem is the active layer's
            // filesystem. Changes are applied only when Show returns true, after which the grid
            // and the application title are refreshed.
            if (FormIsolation.Show(GetSubsystem() == ConfigApp.Config.Layers.ActiveLayer.Filesystem, startingIso, out VirtualNodeIsolation iso, out bool recurse)) {
                foreach (VirtualNodeTreeViewItem item in items) {
                    ApplyIsolation(item, iso, recurse);
                }
                RefreshDataGrid(force: true);
                ConfigApp.RefreshTitle();
            }
        }

        /// <summary>
        /// Recursion follows child tree items only, so it reaches sub-containers but not leaf
        /// items. An item without a config node is skipped together with its subtree.
        /// </summary>
        protected virtual void ApplyIsolation(VirtualNodeTreeViewItem treeItem, VirtualNodeIsolation isolation, bool recurse) {
            if (treeItem.ConfigNode == null) {
                return;
            }

            treeItem.ConfigNode.Isolation = isolation;
            if (recurse) {
                foreach (VirtualNodeTreeViewItem item in treeItem.Items) {
                    ApplyIsolation(item, isolation, recurse);
                }
            }
        }

        /// <summary>
        /// Compares names with ==, which is case-sensitive, and only against children of the same
        /// kind. A folder and a non-folder can therefore share a name.
        /// </summary>
        public static bool ItemExists(VirtualContainerNode nodeParent, string name, bool isFolder) {
            return nodeParent.GetAllChildren().Any(n => n.Name == name && (n is VirtualContainerNode) == isFolder);
        }

        #endregion Events...

        #region Related...

        /// <summary>
        /// Row model for the grid, wrapping either a leaf config node or a sub-container tree item.
        /// Edits write straight to the config node and then raise change notifications.
        /// </summary>
        protected abstract class VirtualNodeDataGridItem : INotifyPropertyChanged {

            private IConfigApp _configApp;
            /// <summary>
            /// Computed once and shared by all rows; IsolationOptions picks a list according to the
            /// kind of node.
            /// </summary>
            private static readonly IEnumerable<VirtualNodeIsolation> _itemIsoOptions = GetIsolations(false, false);
            private static readonly IEnumerable<VirtualNodeIsolation> _itemIsoOptionsFiles = GetIsolations(false, true);
            private static readonly IEnumerable<VirtualNodeIsolation> _containerIsoOptions = GetIsolations(true, false);

            /// <summary>
            /// Maps a property name to the names raised after it, filled in through
            /// RegisterDependentPropertyForNotification.
            /// </summary>
            private Dictionary<string, List<string>> _dependentPropertiesForNotification = new Dictionary<string, List<string>>();

            public event PropertyChangedEventHandler PropertyChanged;

            public VirtualNode ConfigNode { get; private set; }

            public VirtualNodeTreeViewItem TreeItem { get; private set; }

            public string Name {
                get {
                    // Virtual root rows show the tree item's name, which may be its name override.
                    if (TreeItem != null && TreeItem.IsVirtualRootNode) {
                        return TreeItem.Name;
                    }
                    string result = ConfigNode.Name;
                    // A value node with an empty name is shown with the default-value label.
                    if (string.IsNullOrEmpty(result) && ConfigNode is VirtualValueNode) {
                        result = TelvoVex.UI.Resources.VmRegistryDefaultValueName;
                    }
                    return result;
                }
                set {
                    // Renaming is ignored for config roots and for unchanged names.
                    // ThrowIfInvalidName runs before the assignment, so a rejected name leaves the
                    // node as it was.
                    if (!IsNameReadOnly && ConfigNode.Name != value) {
                        ThrowIfInvalidName(value);
                        ConfigNode.Name = value;
                        NotifyPropertyChanged("Name");
                        //update tree name also
                        if (TreeItem != null) {
                            TreeItem.NotifyNameChange();
                        }
                    }
                }
            }

            public bool IsNameReadOnly {
                get { return ConfigNode.Parent == null; }
            }

            public virtual VirtualNodeIsolation Isolation {
                get { return ConfigNode.Isolation; }
                set {
                    if (ConfigNode.Isolation != value) {
                        ConfigNode.Isolation = value;
                        NotifyPropertyChanged("Isolation");
                    }
                }
            }

            public IEnumerable<VirtualNodeIsolation> IsolationOptions {
                get {
                    if (ConfigNode is VirtualContainerNode) {
                        return _containerIsoOptions;
                    }
                    if (ConfigNode is VirtualFileNode) {
                        return _itemIsoOptionsFiles;
                    }
                    return _itemIsoOptions;
                }
            }

            public ImageSource IconSource { get; private set; }

            public VirtualNodeDataGridItem(IConfigApp configApp, VirtualNode configNode, ImageSource icon) {
                _configApp = configApp;
                ConfigNode = configNode;
                IconSource = icon;
            }

            /// <summary>
            /// ConfigNode is copied from the tree item, so for a folder item it is null.
            /// </summary>
            public VirtualNodeDataGridItem(IConfigApp configApp, VirtualNodeTreeViewItem treeItem, ImageSource icon) {
                _configApp = configApp;
                TreeItem = treeItem;
                ConfigNode = TreeItem.ConfigNode;
                IconSource = icon;
            }

            public override string ToString() {
                return Name;
            }

            /// <summary>
            /// Dependent properties are raised only when there are subscribers, but RefreshTitle
            /// runs on every call.
            /// </summary>
            protected void NotifyPropertyChanged(string propName) {
                var handle = PropertyChanged;
                if (handle != null) {
                    handle(this, new PropertyChangedEventArgs(propName));
                    if (_dependentPropertiesForNotification.TryGetValue(propName, out List<string> dependentProps)) {
                        foreach (string dependentProp in dependentProps) {
                            handle(this, new PropertyChangedEventArgs(dependentProp));
                        }
                    }
                }
                _configApp.RefreshTitle();
            }

            /// <summary>
            /// Registering the same pair twice raises that dependent property twice.
            /// </summary>
            protected void RegisterDependentPropertyForNotification(string parentPropertyName, string dependentPropertyName) {
                if (!_dependentPropertiesForNotification.TryGetValue(parentPropertyName, out List<string> dependentProps)) {
                    dependentProps = new List<string>();
                    _dependentPropertiesForNotification.Add(parentPropertyName, dependentProps);
                }
                dependentProps.Add(dependentPropertyName);
            }

            /// <summary>
            /// ConfigNode.Parent is non-null here because the Name setter rejects root nodes before
            /// calling this.
            /// </summary>
            protected virtual void ThrowIfInvalidName(string name) {
                if (ItemExists(ConfigNode.Parent, name, ConfigNode is VirtualContainerNode)) {
                    throw new ArgumentException("The name is already in use");
                }
            }
        }

        /// <summary>
        /// Tree node backed by a config container, or a folder item with no config node that only
        /// groups children.
        /// </summary>
        protected class VirtualNodeTreeViewItem : BaseTreeViewItem {

            private string _nameOverride;
            private ImageSource _icon;

            public override string Name {
                get {
                    // A non-empty override replaces the config name; folder items rely on it
                    // because they have no config node.
                    if (!string.IsNullOrEmpty(_nameOverride)) {
                        return _nameOverride;
                    }
                    return ConfigNode.Name;
                }
            }

            public override ImageSource IconSource {
                get {
                    return _icon;
                }
                set {
                    _icon = value;
                    NotifyPropertyChanged("IconSource");
                }
            }

            public VirtualContainerNode ConfigNode { get; private set; }

            public bool IsVirtualRootNode {
                // True both for folder items and for config roots.
                get { return ConfigNode == null || ConfigNode.Parent == null; }
            }

            public VirtualNodeTreeViewItem(VirtualContainerNode configNode, VirtualNodeTreeViewItem parent, ImageSource icon) {
                // Folder items stay expanded; for config-backed items, IsExpanded is reset
                // afterwards so only roots start expanded.
                IsExpanded = true;
                _icon = icon;
                if (parent != null) {
                    // The item attaches itself to the parent, so callers need not add it.
                    parent.AddChild(this);
                }
                if (configNode != null) {
                    ConfigNode = configNode;
                    IsExpanded = IsVirtualRootNode;  
                }
            }

            public VirtualNodeTreeViewItem(string nameOverride, VirtualContainerNode configNode, VirtualNodeTreeViewItem parent, ImageSource icon) : this(configNode, parent, icon) {
                // The override is set after the chained constructor has already attached the item
                // to its parent.
                _nameOverride = nameOverride;
            }

            public void NotifyNameChange() {
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Carries a found position or a cancellation; a missing result is signalled by _NextSearch
        /// returning null.
        /// </summary>
        private class SearchResult {

            public bool IsCancelled { get; private set; } = false;

            public VirtualNodeTreeViewItem Container { get; private set; } = null;

            public VirtualNode Item { get; private set; } = null;

            public SearchResult(VirtualNodeTreeViewItem container, VirtualNode item) {
                Container = container;
                Item = item;
            }

            public SearchResult(bool isCancelled) {
                IsCancelled = isCancelled;
            }
        }
        #endregion Related...
    }
}
