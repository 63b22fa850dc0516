using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZa.Config;
using Braretro.Common.Utility;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel {
	public abstract class SubsystemPanelControl : UserControl {
		/// <summary>
		/// ctor
		/// </summary>
		public SubsystemPanelControl(IConfigApp configApp)
		{
			ConfigApp = configApp;
			Loaded += SubsystemPanelControl_Loaded;
		}



		protected IConfigApp ConfigApp { get; private set; }



		/// <summary>
		/// Called by the subclass after the UI components are guaranteed to be initialized
		/// </summary>
		protected void Initialize()
		{
			// Each call subscribes every handler again and adds another Delete binding, so this
			// must run only once.
			GetTreeView().SelectedItemChanged += Treeview_SelectedItemChanged;
			GetTreeView().KeyDown += Treeview_KeyDown;
			GetTreeView().PreviewMouseRightButtonDown += TreeView_PreviewMouseRightButtonDown;

			GetDataGrid().MouseDoubleClick += DataGrid_MouseDoubleClick;
			GetDataGrid().SelectionChanged += DataGrid_SelectionChanged;
			GetDataGrid().InputBindings.Add(new KeyBinding(new ActionCommand(() => DoDeleteFromList()), new KeyGesture(Key.Delete)));

			GetRemoveButton().Click += Remove_Click;
			GetRemoveButton().IsEnabledChanged += Remove_IsEnabledChanged;

			GetUpDirButton().Click += UpDir_Click;
			GetUpDirButton().IsEnabledChanged += UpDir_IsEnabledChanged;

			GetSearchBox().KeyDown += SearchBox_KeyDown;
			GetSearchBox().TextChanged += SearchBox_TextChanged;
			GetSearchButton().MouseDown += Search_MouseDown;
		}



		#region Gui Retrieval

		protected abstract VirtualSubsystem GetSubsystem();
		protected abstract TreeView GetTreeView();
		protected abstract DataGrid GetDataGrid();
		protected abstract Button GetRemoveButton();
		protected abstract Button GetUpDirButton();
		protected abstract TextBox GetSearchBox();
		protected abstract FrameworkElement GetSearchButton();

		#endregion



		/// <summary>
		/// Must be called after the subclass changes the underlying layer
		/// </summary>
		public abstract void Regenerate();



		#region Generic init/output methods

		protected abstract VirtualNodeDataGridItem CreateDataGridItem(VirtualNode node);
		protected abstract VirtualNodeDataGridItem CreateDataGridContainerItem(VirtualNodeTreeViewItem treeItem);
		protected abstract void DoDeleteFromTree(VirtualNodeTreeViewItem treeItem);
		protected abstract void DoDeleteFromList();

		#endregion



		#region Dynamic Buttons

		/// <summary>
		/// Sets the initial button state once the control is loaded, before any selection event has
		/// fired.
		/// </summary>
		void SubsystemPanelControl_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateActionButtons();
		}



		private VirtualNodeTreeViewItem _datagridParentTreeItem = null;

		/// <summary>
		/// Enabling/disabling of the 'remove' and 'up dir' action buttons
		/// </summary>
		protected virtual void UpdateActionButtons()
		{
			// There are three states. Nothing selected disables everything. A grouping node
			// without a config node allows search only. A real container also enables up-dir when
			// it has a parent.
			var selectedTreeItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
			if (selectedTreeItem == null)
			{
                GetRemoveButton().IsEnabled = false;
				GetUpDirButton().IsEnabled = false;
				GetSearchButton().IsEnabled = false;
				GetSearchBox().IsEnabled = false;
				return;
			}

			if (selectedTreeItem.ConfigNode == null)
			{
                GetRemoveButton().IsEnabled = false;
				GetUpDirButton().IsEnabled = false;
				GetSearchButton().IsEnabled = !string.IsNullOrEmpty(GetSearchBox().Text);
				GetSearchBox().IsEnabled = true;
				return;
			}

			// Remove: only applicable to items that have a parent (items directly in the root of a tree can't be removed)
			bool enableRemove = false;
			// Remove stays disabled for an empty selection and for any selection that includes a
			// top-level node.
			if (GetDataGrid().SelectedItems.Count > 0)
			{
				enableRemove = true;
				foreach (VirtualNodeDataGridItem dgItem in GetDataGrid().SelectedItems)
				{
					if (dgItem.ConfigNode.Parent == null)
					{
						enableRemove = false;
						break;
					}
				}
			}

			GetRemoveButton().IsEnabled = enableRemove;
			GetUpDirButton().IsEnabled = (selectedTreeItem.Parent != null);
			GetSearchButton().IsEnabled = !string.IsNullOrEmpty(GetSearchBox().Text);
			GetSearchBox().IsEnabled = true;
		}

		protected void RefreshDataGrid(bool force = true)
		{
			_RefreshDataGrid(GetTreeView().SelectedItem as VirtualNodeTreeViewItem, force);
		}

		/// <summary>
		/// Container rows come first, then the container's own values. A grouping node without a
		/// config node shows only container rows. With force false, showing the same tree item
		/// again leaves the grid alone. The remembered item is stored before the null check, so a
		/// repeated null selection is skipped too.
		/// </summary>
		private void _RefreshDataGrid(VirtualNodeTreeViewItem selectedTreeItem, bool force = true)
		{
			// Optimization: Don't regen the virtual folder list if the folder is the same as last time - prevents unnecessary redrawing
			if (!force && (selectedTreeItem == _datagridParentTreeItem))
			{
				return;
			}
			_datagridParentTreeItem = selectedTreeItem;

			if (selectedTreeItem == null)
			{
				GetDataGrid().ItemsSource = null;
				return;
			}

			// Populate the list view gathering all items including containers
			IEnumerable<VirtualNodeDataGridItem> items = selectedTreeItem.Items.Select(c => CreateDataGridContainerItem((VirtualNodeTreeViewItem)c));
			if (selectedTreeItem.ConfigNode != null)
			{
				items = items.Concat(selectedTreeItem.ConfigNode.Items.Select(i => CreateDataGridItem(i)));
			}

			GetDataGrid().ItemsSource = null;	// prevent listview CPU problem - http://stackoverflow.com/questions/7602149/listview-sorting-always-uses-70-cpu-after-cancellation-of-the-previous-sorti
			GetDataGrid().ItemsSource = items.ToList();
		}

		#endregion



		#region GUI Events

		private void Treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			RefreshDataGrid(false);
			UpdateActionButtons();
		}

		private void Treeview_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				var treeItem = (VirtualNodeTreeViewItem)GetTreeView().SelectedItem;
				if (treeItem != null && treeItem.ConfigNode != null && !treeItem.IsVirtualRootNode)
				{
					DoDeleteFromTree(treeItem);
				}
				// Delete is marked handled even when nothing was deleted, so the key goes no
				// further.
				e.Handled = true;
			}
		}

		private void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			DependencyObject ctlClicked = e.OriginalSource as DependencyObject;

			// 'PreviewMouseRightButtonDown' event is first nofitified to the control clicked
			while (ctlClicked != null && ctlClicked as TreeViewItem == null)
			{
				// Walk up the parent chain to find the treeview item
				ctlClicked = VisualTreeHelper.GetParent(ctlClicked);
			}
			var item = ctlClicked as TreeViewItem;
			if (null == item)
			{
				// If we didn't click on a treeview item then reset the selection
				VirtualNodeTreeViewItem prevSelectedItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
				if (prevSelectedItem != null)
				{
					prevSelectedItem.IsSelected = false;
				}
			}
			else
			{
				// Normal case - select the item to match the display and execute the menu for it
				item.IsSelected = true;
				// Handled stops further routing of the right-button press once the item under the
				// pointer is selected.
				e.Handled = true;
			}
		}

		private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var selectedDgItem = GetDataGrid().SelectedItem as VirtualNodeDataGridItem;
			if (selectedDgItem != null && selectedDgItem.TreeItem != null)
			{
				// The parent is expanded first so the item's container exists before it is
				// selected and brought into view. That parent is the tree item shown in the grid,
				// since container rows are built from its children.
				selectedDgItem.TreeItem.Parent.IsExpanded = true;
				selectedDgItem.TreeItem.IsExpanded = true;
				selectedDgItem.TreeItem.IsSelected = true;
				GetTreeView().GetContainerForItem(selectedDgItem.TreeItem).BringIntoView();
			}
		}

		private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateActionButtons();
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			DoDeleteFromList();
		}

		private void UpDir_Click(object sender, RoutedEventArgs e)
		{
			var selectedItem = (VirtualNodeTreeViewItem)GetTreeView().SelectedItem;
			if (selectedItem != null && selectedItem.Parent != null)
			{
				// Workaround for HierarchicalDataTemplate not re-evalling ItemsSource
				selectedItem = (VirtualNodeTreeViewItem)selectedItem.Parent;
				selectedItem.IsSelected = true;
				// The forced refresh and button update run here explicitly rather than relying
				// only on the selection-changed handler.
				RefreshDataGrid();
				UpdateActionButtons();
			}
		}

		/// <summary>
		/// Deletes the selected tree item unless it is a virtual root node
		/// </summary>
		protected void DeleteTreeViewMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var fsItem = (VirtualNodeTreeViewItem)GetTreeView().SelectedItem;
			if (fsItem != null && !fsItem.IsVirtualRootNode)
			{
				DoDeleteFromTree(fsItem);
			}
		}

		protected void DeleteListViewMenuItem_Click(object sender, RoutedEventArgs e)
		{
			DoDeleteFromList();
		}

		#endregion



		#region Search

		private void Search_MouseDown(object sender, MouseButtonEventArgs e)
		{
			_DoSearch();
		}

		private void SearchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				_DoSearch();
			}
		}

		private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			GetSearchButton().IsEnabled = !string.IsNullOrEmpty(GetSearchBox().Text);
		}



		/// <summary>
		/// A cancelled result carries no container or item.
		/// </summary>
		private class SearchResult
		{
			public SearchResult(VirtualNodeTreeViewItem container, VirtualNode item)
			{
				this.IsCancelled = false;
				this.Container = container;
				this.Item = item;
			}

			public SearchResult(bool isCancelled)
			{
				this.IsCancelled = isCancelled;
			}

			public bool IsCancelled { get; private set; }

			public VirtualNodeTreeViewItem Container { get; private set; }

			public VirtualNode Item { get; private set; }
		}

		private void _DoSearch()
		{
			string searchText = GetSearchBox().Text;
			if (string.IsNullOrEmpty(searchText))
			{
				return;
			}

			Progress p = new Progress();
			p.StartMarqueePhase(
					(GetSubsystem() is VirtualFilesystem) ? "Searching the filesystem..." : "Searching the registry..."
					);

			var cancelSource = new CancellationTokenSource();
			Func<string, VirtualNodeTreeViewItem, VirtualNodeDataGridItem, CancellationToken, SearchResult> searchMethod = _NextSearch;
			IAsyncResult searchResult;
			// The search runs through the delegate's BeginInvoke while the modal progress form is
			// shown. Cancelling the form only signals the token, and the search notices it on its
			// next step.
			using (FormProgressMini form = new FormProgressMini(p, false, true, false))
			{
				form.Cancel += () => cancelSource.Cancel();
				searchResult = searchMethod.BeginInvoke(searchText, GetTreeView().SelectedItem as VirtualNodeTreeViewItem,
					GetDataGrid().SelectedItem as VirtualNodeDataGridItem, cancelSource.Token, null, null);
				form.AsyncResult = searchResult;
				form.ShowDialog(WindowUtil.GetCurrentWin32Window());
			}

			// EndInvoke waits for the search to finish if the form closed first, and rethrows any
			// exception the search raised.
			var result = searchMethod.EndInvoke(searchResult);
			if (result == null)
			{
				// There aren't any matches at all anywhere in the entire tree in the target
				string message = (GetSubsystem() is VirtualFilesystem) ? "No results found in the filesystem" : "No results found in the registry";
				MessageBox.Show(Application.Current.MainWindow, message, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Information);
			}
			else
			{
				// Found the search result: if we're not canceled then highlight it in the tree and list view
				if (!result.IsCancelled)
				{
					// The grid is rebuilt, forced, from the result container, so the row lookup
					// below runs against that container's rows. A matched container is found
					// through the row whose config node is that container's node.
					GetTreeView().GetContainerForItem(result.Container).BringIntoView();
					result.Container.IsSelected = true;
					_RefreshDataGrid(result.Container);

					foreach (VirtualNodeDataGridItem dgItem in GetDataGrid().Items)
					{
						if (dgItem.ConfigNode == result.Item)
						{
							GetDataGrid().SelectedItem = dgItem;
							GetDataGrid().ScrollIntoView(dgItem);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs on a worker thread started by _DoSearch. Returns null when the whole tree was
		/// walked without a match, and a cancelled result when the token fired. Otherwise it
		/// returns the container to select and the item to highlight within it.
		/// </summary>
		private SearchResult _NextSearch(string searchTerm, VirtualNodeTreeViewItem selectedContainer, VirtualNodeDataGridItem selectedItem, CancellationToken cancelToken)
		{
			// The cursor start item is the selected container initially, or if there's a datagrid selection, use that
			VirtualNodeTreeViewItem searchTreeItem = selectedContainer;
			VirtualNode searchItem = null;
			// A selected grid row that is a container moves the start into that container. A
			// selected value keeps the selected tree item and starts after that value.
			if (selectedItem != null)
			{
				if (selectedItem.TreeItem != null)
				{
					// This datagrid item is a tree container
					searchTreeItem = selectedItem.TreeItem;
				}
				else
				{
					// This datagrid item is a value/key
					searchItem = selectedItem.ConfigNode;
				}
			}

			// The start position is recorded but never tested, so the first candidate is the one
			// after the current selection, and pressing Search again moves on to the next match.
			// The loop ends when the cursor comes back to this exact container and value pair. For
			// a container A holding values a1 and a2 and a child container B holding b1, starting
			// on A visits a1, a2, B, b1, then B's next sibling, or the next sibling further up.
			VirtualNodeTreeViewItem origStartSearchTreeItem = searchTreeItem;
			VirtualNode origStartSearchItem = searchItem;

			// Functional description:
			// - Searching the tree starts from the selected tree item
			// - Searching the tree traverses depth-first in accordance to Items->Containers order
			// - This item has its values searched first and then the child containers
			// - At the end of a tree where no search match was found, go to the next sibling tree, then sibling's child tree, etc.
			// - At the final tree in the virtual tree, wrap around to the first tree and search from there up to the selected node
			do
			{
				// Go to the next item in the tree if there is one; if end of items then try the next tree, otherwise wraparound to the start
				searchItem = _GetNextItem(searchTreeItem, searchItem);
				// A null item means this container's values are used up. The next step lands on a
				// tree item with a null item, which is how that container's own name gets tested.
				if (searchItem == null)
				{
					// There aren't any more items in this tree, try a child tree
					if (searchTreeItem.Items.Any())
					{
						// Children are entered before siblings, which gives the depth-first order.
						searchTreeItem = (VirtualNodeTreeViewItem)searchTreeItem.Items.First();
					}
					else
					{
						// This tree has no children so go to the next parent-level tree
						VirtualNodeTreeViewItem nextTree = _GetNextTreeSibling(searchTreeItem);
						// Climbs one level per pass until some ancestor has a next sibling. Above
						// the topmost level it wraps to the first item of the tree view, so this
						// loop always ends.
						while (nextTree == null)
						{
							// This tree is the last one so wrap around to the next parent tree one level up, recursing if needed
							searchTreeItem = (VirtualNodeTreeViewItem)searchTreeItem.Parent;
							if (searchTreeItem == null)
							{
								// There aren't any siblings at ALL so search starting over from 1st root node
								nextTree = (VirtualNodeTreeViewItem)GetTreeView().Items[0];
							}
							else
							{
								nextTree = _GetNextTreeSibling(searchTreeItem);
							}
						}

						// We've found the sibling move there
						searchTreeItem = nextTree;
					}
				}

				// Cancellation is checked once per step, after the cursor moves. The loop keeps
				// going while the cursor is in a top-level tree item, so neither a top-level item
				// nor the values directly inside it can be a match.
				if (cancelToken.IsCancellationRequested)	// if requested then return a cancelled search result
				{
					return new SearchResult(true);
				}
				else if ((searchTreeItem == origStartSearchTreeItem) && (searchItem == origStartSearchItem))
				{
					// Finished searching all possible starting options - no match found
					return null;
				}
			} while (((searchTreeItem.Parent == null) || !_SearchMatch(searchTreeItem, searchItem, searchTerm)));	// skips root tree items, loops until search match

			// Show the result as selected: back it up one level for containers
			VirtualNodeTreeViewItem container = searchTreeItem;
			VirtualNode item = searchItem;
			// A null item means a container matched. Its parent becomes the container to show and
			// the matched container's node becomes the row to select. The parent is never null
			// here because top-level items never match.
			if (searchItem == null)
			{
				container = (VirtualNodeTreeViewItem)searchTreeItem.Parent;
				item = searchTreeItem.ConfigNode;
			}

			return new SearchResult(container, item);
		}

		/// <summary>
		/// Returns the value after currentNode, or the first value when currentNode is null.
		/// Returns null at the end of the list, for grouping nodes without a config node, and when
		/// currentNode is not in the list. The predicate keeps state, so it relies on
		/// FirstOrDefault visiting items in order.
		/// </summary>
		private VirtualNode _GetNextItem(VirtualNodeTreeViewItem treeItem, VirtualNode currentNode)
		{
			// "End of tree" condition
			if (treeItem.ConfigNode == null)
			{
				return null;
			}

			if (currentNode == null)
			{
				return treeItem.ConfigNode.Items.FirstOrDefault();
			}

			// Returns the item in items AFTER currentNode in the list, or null if no more items would be in there
			bool foundCurrent = false;
			return treeItem.ConfigNode.Items.FirstOrDefault(n =>
			{
				if (foundCurrent)
				{
					return true;
				}
				else if (n == currentNode)
				{
					foundCurrent = true;
				}
				return false;
			});
		}

		/// <summary>
		/// Returns null for a top-level item, for the last sibling, and when currentNode is not
		/// among its parent's children.
		/// </summary>
		private VirtualNodeTreeViewItem _GetNextTreeSibling(VirtualNodeTreeViewItem currentNode)
		{
			// Only works on child nodes
			if (currentNode.Parent == null)
			{
				return null;
			}

			// Returns treeitem after currentNode in siblings list
			bool foundCurrent = false;
			return (VirtualNodeTreeViewItem)currentNode.Parent.Items.FirstOrDefault(n =>
			{
				if (foundCurrent)
				{
					return true;
				}
				else if (n == currentNode)
				{
					foundCurrent = true;
				}
				return false;
			});
		}

		/// <summary>
		/// The name test is a case-insensitive substring match under the invariant culture. The
		/// overridable SearchMatch is consulted only when it fails. For a container, the node
		/// passed on is its config node, which is null for grouping nodes.
		/// </summary>
		private bool _SearchMatch(VirtualNodeTreeViewItem treeItem, VirtualNode itemNode, string searchTerm)
		{
			// Only searches the name here; derived classes can search other properties by overriding SearchMatch()
			if (itemNode != null)
			{
				// Value/key
				if (itemNode.Name.IndexOf(searchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0)
				{
					return true;
				}

				return SearchMatch(itemNode, searchTerm);
			}
			else
			{
				// Container
				if (treeItem.Name.IndexOf(searchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0)
				{
					return true;
				}

				return SearchMatch(treeItem.ConfigNode, searchTerm);
			}
		}

		/// <summary>
		/// Template method: overridden in derived classes for additional property searching capabilities
		/// </summary>
		/// <returns>true=search matched, false=no match</returns>
		protected virtual bool SearchMatch(VirtualNode node, string searchTerm)
		{
			return false;
		}

		#endregion



		#region Context Menu

		/// <summary>
		/// Applies the state to the item and its whole subtree.
		/// </summary>
		private void _ExpandCollapseSubTree(VirtualNodeTreeViewItem item, bool expand)
		{
			if (item == null)
			{
				return;
			}
			item.IsExpanded = expand;
			foreach (VirtualNodeTreeViewItem child in item.Items)
			{
				_ExpandCollapseSubTree(child, expand);
			}
		}

		protected void CollapseMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_ExpandCollapseSubTree(GetTreeView().SelectedItem as VirtualNodeTreeViewItem, false);
		}

		protected void ExpandMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_ExpandCollapseSubTree(GetTreeView().SelectedItem as VirtualNodeTreeViewItem, true);
		}

		protected void CopyPathTreeViewMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var treeItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
			if (treeItem == null || treeItem.ConfigNode == null)
			{
				return;
			}

			Clipboard.SetText(treeItem.ConfigNode.GetFullPath());
		}

		protected void CopyPathDataGridMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Paths are joined one per line, and the final text is trimmed.
			StringBuilder os = new StringBuilder();
			foreach (VirtualNodeDataGridItem dgItem in GetDataGrid().SelectedItems)
			{
				if (os.Length > 0)
				{
					os.AppendLine();
				}
				os.Append(dgItem.ConfigNode.GetFullPath());
			}

			Clipboard.SetText(os.ToString().Trim());
		}

		protected void IsolationTreeViewMenuItem_Click(object sender, RoutedEventArgs e)
		{
			List<VirtualNodeTreeViewItem> items = new List<VirtualNodeTreeViewItem>();

			// If we have a config node then we have an item in the tree selected, otherwise we have a container selected
			var treeItem = GetTreeView().SelectedItem as VirtualNodeTreeViewItem;
			if (treeItem == null)
			{
				return;
			}
			if (treeItem.ConfigNode == null)
			{
				// Virtual container hierarchical tree item selected - we can't set a value on it, instead we have to set it on its children (apply to all items)
				items.AddRange(treeItem.Items.Select(i => (VirtualNodeTreeViewItem)i));
			}
			else
			{
				// Real item selected
				items.Add(treeItem);
			}

			// Pass the isolation change onto all selected items
			_DisplayIsolationForm(items);
		}

		protected void IsolationListViewMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Apply isolation changes to all selected items in the list view
			List<VirtualNodeTreeViewItem> items = new List<VirtualNodeTreeViewItem>();
			foreach (VirtualNodeDataGridItem dgItem in GetDataGrid().SelectedItems)
			{
				if (dgItem.TreeItem != null)
				{
					items.Add(dgItem.TreeItem);
				}
			}
			_DisplayIsolationForm(items);
		}

		private void _DisplayIsolationForm(List<VirtualNodeTreeViewItem> items)
		{
			if (!items.Any())
			{
				return;
			}

			// Default selected value in form is to show first item's selection
			VirtualNodeIsolation? initialValue = items[0].ConfigNode.Isolation;
			for (int i = 1; i < items.Count; i++)
			{
				if (items[i].ConfigNode.Isolation != (VirtualNodeIsolation)initialValue)
				{
					initialValue = null;
					break;
				}
			}

			VirtualNodeIsolation newValue;
			bool recurse;
			// The first argument is true only when this panel's subsystem is the active layer's
			// filesystem. Changes are applied only when the form returns true.
			if (FormIsolation.Show(GetSubsystem() == ConfigApp.Config.Layers.ActiveLayer.Filesystem, initialValue, out newValue, out recurse))
			{
				foreach (VirtualNodeTreeViewItem treeItem in items)
				{
					if (recurse)
					{
						_ApplyIsolationRecurse(treeItem, newValue);
					}
					else
					{
						treeItem.ConfigNode.Isolation = newValue;
					}
				}

				RefreshDataGrid();
			}
		}

		/// <summary>
		/// Sets the isolation on this container and every container below it in the tree. Grouping
		/// nodes without a config node are skipped, but their children are still visited.
		/// </summary>
		private void _ApplyIsolationRecurse(VirtualNodeTreeViewItem treeItem, VirtualNodeIsolation isolation)
		{
			if (treeItem.ConfigNode != null)
			{
				treeItem.ConfigNode.Isolation = isolation;
			}
			foreach (VirtualNodeTreeViewItem childItem in treeItem.Items)
			{
				_ApplyIsolationRecurse(childItem, isolation);
			}
		}

		#endregion Context Menu



		#region Other Methods

		/// <summary>
		/// Searches the current layer to determine if a subkey or value exists on any branch with the specified name
		/// </summary>
		public static bool ItemExists(VirtualContainerNode nodeParent, string name, bool isFolder)
		{
			// The name comparison is ordinal and case-sensitive, and only nodes of the same kind
			// count, so a container and a value may share a name.
			return nodeParent.GetAllChildren().Any(n => ((n.Name == name) && ((n is VirtualContainerNode) == isFolder)));
		}

		#endregion



		#region Image Highlighting Methods

		private void Remove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
		}

		private void UpDir_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Helper.SetActionButtonImage(this, sender as Button, "icon-arrow-up-solid{0}");
		}

		#endregion



		#region Nested Type: VirtualNodeDataGridItem

		protected abstract class VirtualNodeDataGridItem : INotifyPropertyChanged
		{
			/// <summary>
			/// Assign node
			/// </summary>
			public VirtualNodeDataGridItem(IConfigApp configApp, VirtualNode configNode, ImageSource icon)
			{
				this._configApp = configApp;
				this.ConfigNode = configNode;
				this.IconSource = icon;
			}

			/// <summary>
			/// Create a temp node for a container tree item
			/// </summary>
			public VirtualNodeDataGridItem(IConfigApp configApp, VirtualNodeTreeViewItem treeItem, ImageSource icon)
			{
				this._configApp = configApp;
				this.TreeItem = treeItem;
				this.ConfigNode = this.TreeItem.ConfigNode;
				this.IconSource = icon;
			}



			private IConfigApp _configApp;

			private static readonly IEnumerable<VirtualNodeIsolation> _itemIsoOptions = FormIsolation.GetIsolations(false, false);
			private static readonly IEnumerable<VirtualNodeIsolation> _containerIsoOptions = FormIsolation.GetIsolations(true, false);

			public VirtualNode ConfigNode { get; private set; }

			public VirtualNodeTreeViewItem TreeItem { get; private set; }



			#region INotifyPropertyChanged Members

			public event PropertyChangedEventHandler PropertyChanged;

			#endregion

			#region Display Properties

			/// <summary>
			/// Top-level rows read the tree item's name, which may be an override, so later changes
			/// to it show up. An empty value name shows the default-value label instead.
			/// </summary>
			public string Name
			{
				get
				{
					// Since you can't edit virtual root folders you also need to be able to display changes AFTER listview/treeview creation
					if (TreeItem != null && TreeItem.IsVirtualRootNode)
					{
						return TreeItem.Name;
					}

					string name = ConfigNode.Name;
					if (string.IsNullOrEmpty(name) && ConfigNode is VirtualValueNode)
					{
						name = UI.Resources.VmRegistryDefaultValueName;
					}
					return name;
				}
				set
				{
					// Nothing happens for read-only names or unchanged values. The name is
					// validated before it is assigned, so a clash throws and leaves the node
					// unchanged.
					if (!IsNameReadOnly && ConfigNode.Name != value)
					{
						ThrowIfInvalidName(value);
						ConfigNode.Name = value;
						NotifyPropertyChanged("Name");

						// Tree View nodes need to refresh their names too
						if (TreeItem != null)
						{
							TreeItem.NotifyNameChange();
						}
					}
				}
			}
			public bool IsNameReadOnly { get { return (ConfigNode.Parent == null); } }

			public VirtualNodeIsolation Isolation
			{
				get { return ConfigNode.Isolation; }
				set
				{
					if (ConfigNode.Isolation != value)
					{
						ConfigNode.Isolation = value;
						NotifyPropertyChanged("Isolation");
					}
				}
			}
			public IEnumerable<VirtualNodeIsolation> IsolationOptions
			{
				get
				{
					if (ConfigNode is VirtualContainerNode)
					{
						return _containerIsoOptions;
					}
					else
					{
						return _itemIsoOptions;
					}
				}
			}


			public ImageSource IconSource { get; private set; }

			#endregion



			public override string ToString()
			{
				return Name;
			}



			private Dictionary<string, List<string>> _dependentPropertiesForNotification = new Dictionary<string, List<string>>();

			/// <summary>
			/// Dependent notifications follow the main one and are raised only when there are
			/// subscribers. The title refresh runs every time.
			/// </summary>
			protected void NotifyPropertyChanged(string propName)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propName));

					// Some properties' values are baked into other dependent properties e.g. if the rule is changed then the 
					// summary has to react
					List<string> dependentNames;
					if (_dependentPropertiesForNotification.TryGetValue(propName, out dependentNames))
					{
						foreach (string dependentName in dependentNames)
						{
							PropertyChanged(this, new PropertyChangedEventArgs(dependentName));
						}
					}
				}

				_configApp.RefreshTitle();   // datagrid edit always causes an edit
			}

			/// <summary>
			/// Registering the same pair twice raises the dependent notification twice.
			/// </summary>
			protected void RegisterDependentPropertyForNotification(string parentPropertyName, string dependentPropertyName)
			{
				List<string> dependentNames;
				if (!_dependentPropertiesForNotification.TryGetValue(parentPropertyName, out dependentNames))
				{
					dependentNames = new List<string>();
					_dependentPropertiesForNotification.Add(parentPropertyName, dependentNames);
				}

				dependentNames.Add(dependentPropertyName);
			}

			protected virtual void ThrowIfInvalidName(string name)
			{
				// Throws when ItemExists finds a node of the same kind with this name under the
				// parent.
				if (ItemExists(ConfigNode.Parent, name, ConfigNode is VirtualContainerNode))
				{
					throw new ArgumentException("The name is already in use");
				}
			}
		}

		#endregion

		#region Nested Type: VirtualNodeTreeViewItem

		/// <summary>
		/// Virtual subsystem tree item view
		/// </summary>
		protected class VirtualNodeTreeViewItem : BaseTreeViewItem
		{
			/// <summary>
			/// The item adds itself to the parent before its config node is set. ConfigNode must be
			/// assigned before IsVirtualRootNode is read, since that property dereferences it.
			/// Items without a config node stay expanded; with one, only top-level items start
			/// expanded.
			/// </summary>
			public VirtualNodeTreeViewItem(VirtualContainerNode configNode, VirtualNodeTreeViewItem parent, ImageSource icon)
			{
				this.IsExpanded = true;
				this._icon = icon;

				if (parent != null)
				{
					parent.AddChild(this);
				}
				if (configNode != null)
				{
					this.ConfigNode = configNode;
					this.IsExpanded = IsVirtualRootNode;
				}
			}

			public VirtualNodeTreeViewItem(string nameOverride, VirtualContainerNode configNode, VirtualNodeTreeViewItem parent, ImageSource icon)
				: this(configNode, parent, icon)
			{
				this._nameOverride = nameOverride;
			}



			private string _nameOverride = null;
			private readonly ImageSource _icon = null;

			/// <summary>
			/// Underlying config container node
			/// Null if this is a grouping node in the hierarchy with no matching config node
			/// </summary>
			public VirtualContainerNode ConfigNode { get; private set; }

			public bool IsVirtualRootNode { get { return (ConfigNode.Parent == null); } }

			/// <summary>
			/// Recursively add children nodes for the containers which are part of this instance
			/// </summary>
			public void AddChildrenFromConfig(ImageSource folderIcon)
			{
				// This level's children are created first, then every child item is recursed into.
				if (ConfigNode != null)
				{
					foreach (VirtualContainerNode child in ConfigNode.Containers)
					{
						new VirtualNodeTreeViewItem(child, this, folderIcon);	// will add itself to the parent
					}
				}

				// Recurse through our children
				foreach (BaseTreeViewItem child in Items)
				{
					((VirtualNodeTreeViewItem)child).AddChildrenFromConfig(folderIcon);
				}
			}

			public void NotifyNameChange()
			{
				NotifyPropertyChanged("Name");
			}

			public override string Name
			{
				get
				{
					// An empty override counts as none.
					if (!string.IsNullOrEmpty(_nameOverride))
					{
						return _nameOverride;
					}
					return (ConfigNode as VirtualContainerNode).Name;
				}
			}
			public override ImageSource IconSource
			{
				get { return _icon; }
			}
		}

		#endregion
	}
}
