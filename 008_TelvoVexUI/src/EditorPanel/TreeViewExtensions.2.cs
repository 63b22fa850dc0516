using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace TelvoVex.UI.EditorPanel
{
    public static class TreeViewExtensions
    {
        /// <summary>
        /// Builds a backslash-separated path from the root to the selection, such as "A\B\C".
        /// Returns empty when nothing is selected or the selection is not a BaseTreeViewItem.
        /// </summary>
        public static string GetPathToSelectedItem(this TreeView treeview)
        {
            StringBuilder sb = new StringBuilder();
            for (BaseTreeViewItem item = treeview.SelectedItem as BaseTreeViewItem;
                item != null;
                item = item.Parent)
            {
                string itemName = item.Name;
                // The walk runs leaf to root, so each name is prefixed: "C", then "B\C", then
                // "A\B\C".
                if (sb.Length > 0) { itemName += "\\"; }
                sb.Insert(0, itemName);

            }
            return sb.ToString();
        }

        /// <summary>
        /// Selects the deepest node matching the path. Names are compared case-sensitively, and an
        /// unknown first segment selects nothing.
        /// </summary>
        public static void SelectItemFromPath(this TreeView treeview, string path)
        {
            int i;

            if (string.IsNullOrEmpty(path)) { return; }

            var parts = path.Split(new char[] { '\\' });

            BaseTreeViewItem item = null;
            foreach (BaseTreeViewItem obj in treeview.Items)
            {
                if (obj.Name == parts[0])
                {
                    item = obj;
                    break;
                }
            }
            if (item != null)
            {
                BaseTreeViewItem prevItem = null;
                for (i = 1; i < parts.Length; i++)
                {
                    prevItem = item;
                    item = item.Items.FirstOrDefault(
                        itm => itm.Name == parts[i]);
                    if (item == null)
                    {
                        break;
                    }
                }
                if (item != null)
                {
                    item.IsSelected = true;
                }
                else
                {
                    // prevItem is set before item can become null, so a missing segment selects
                    // the last matched ancestor.
                    prevItem.IsSelected = true;
                }
            }
        }

        public static TreeViewItem GetContainerForItem(this TreeView treeview, BaseTreeViewItem item)
        {
            List<BaseTreeViewItem> items = new List<BaseTreeViewItem>();
            // The list holds item first and the root last, so the reverse loop descends from the
            // root.
            for (BaseTreeViewItem node = item;
                node != null;
                node = node.Parent)
            {
                items.Add(node);
            }

            ItemsControl currentContainer = treeview;

            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemsControl container = (ItemsControl)currentContainer.ItemContainerGenerator.ContainerFromItem(items[i]);
                if (container == null)
                {
                    // Control.ItemContainerGenerator has a bug whereby the containers may not yet be generated
                    // if the relevant control has yet to become visible on screen, even if its parents
                    // are expanded and visible.  This ensures that the containers can be generated in
                    // such a case.
                    ControlUtil.EnsureVisualsBuilt(currentContainer);

                    // Once the visuals are built, this item's visual may be located.
                    VirtualizingPanel itemsPanel = ControlUtil.FindChildVisual<VirtualizingPanel>(currentContainer);
                    if (itemsPanel == null)
                    {
                        // No panel means this item is not viable.
                        return null;
                    }

                    int index = currentContainer.Items.IndexOf(items[i]);
                    if (index < 0)
                    {
                        // The item is not found in the logical tree of items.
                        return null;
                    }

                    // Forces a virtualized container to be generated so that ContainerFromItem can
                    // find it.
                    itemsPanel.BringIndexIntoViewPublic(index);
                    currentContainer = (ItemsControl)currentContainer.ItemContainerGenerator.ContainerFromItem(items[i]);
                }
                else
                {
                    currentContainer = container;
                }

                // Expanding lets the next level's containers be generated.
                if (currentContainer is TreeViewItem)
                {
                    // Visualize the item being selected.
                    ((TreeViewItem)currentContainer).IsExpanded = true;
                }
            }

            // A null item leaves currentContainer as the TreeView itself, and this cast then
            // throws.
            return (TreeViewItem)currentContainer;
        }
    }
}
