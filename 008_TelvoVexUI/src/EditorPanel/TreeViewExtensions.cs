/*
 * Maps between tree selections and backslash-separated name paths, and finds the generated WPF
 * container for a data node. Paths are built by following Parent links up to the root. They are
 * resolved by matching names level by level, starting from the tree's top items. Container lookup
 * walks the same chain in reverse, expanding each level so that the next level's containers can be
 * generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace TelvoVex.UI.EditorPanel
{
    public static class TreeViewExtensions
    {
        #region Public Methods

        public static string GetPathToSelectedItem(this TreeView treeview)
        {
            var sb = new StringBuilder();

            // Walks upward from the selection, prepending each name. With root A and selected
            // child B, B is written first, then "A\" is inserted before it, giving A\B. No
            // selection, or a selection that is not a BaseTreeViewItem, yields an empty string.
            for (BaseTreeViewItem item = treeview.SelectedItem as BaseTreeViewItem; item != null; item = item.Parent)
            {
                string partName = item.Name;
                if (sb.Length > 0)
                    partName += "\\";
                sb.Insert(0, partName);
            }

            return sb.ToString();
        }

        public static void SelectItemFromPath(this TreeView treeview, string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            var parts = path.Split('\\');

            BaseTreeViewItem item = null;
            foreach (BaseTreeViewItem iter in treeview.Items)
            {
                // The first item with a matching name wins, so duplicate sibling names resolve to
                // the earliest one.
                if (iter.Name == parts[0])
                {
                    item = iter;
                    break;
                }
            }

            if (item != null)
            {
                BaseTreeViewItem parent = null;
                for (int i = 1; i < parts.Length; ++i)
                {
                    parent = item;
                    item = null;
                    foreach (BaseTreeViewItem child in parent.Items)
                    {
                        if (child.Name == parts[i])
                        {
                            item = child;
                            break;
                        }
                    }
                    // Stops at the first missing segment. For A\B\X where X is absent, item is
                    // null and parent is B, so B is selected. An unmatched first segment selects
                    // nothing.
                    if (item == null)
                        break;
                }

                (item ?? parent).IsSelected = true;
            }
        }

        public static TreeViewItem GetContainerForItem(this TreeView treeview, BaseTreeViewItem item)
        {
            // trace the item to the root
            List<BaseTreeViewItem> hierarchy = new List<BaseTreeViewItem>();
            for (BaseTreeViewItem cur = item; cur != null; cur = cur.Parent)
                hierarchy.Add(cur);

            // expand each ancestor, starting from the root, until the treeViewItem is found
            ItemsControl cont = treeview;
            // hierarchy[0] is the item itself and the last entry is the root, so counting down
            // goes from the root toward the item.
            for (int i = hierarchy.Count - 1; i >= 0; i--)
            {
                ItemsControl nextCont = cont.ItemContainerGenerator.ContainerFromItem(hierarchy[i]) as ItemsControl;
                if (nextCont != null)
                {
                    cont = nextCont;
                }
                else
                {
                    ControlUtil.EnsureVisualsBuilt(cont);

                    VirtualizingPanel vsp = ControlUtil.FindChildVisual<VirtualizingPanel>(cont);
                    if (vsp == null)
                        return null;

                    // find index of the node, scroll and build visuals
                    var nodeIdx = cont.Items.IndexOf(hierarchy[i]);
                    // The node is not among this container's items, so no container can be
                    // produced for it.
                    if (nodeIdx < 0)
                        return null;

                    vsp.BringIndexIntoViewPublic(nodeIdx);

                    cont = cont.ItemContainerGenerator.ContainerFromItem(hierarchy[i]) as ItemsControl;
                }

                // Every level is expanded, including the target item itself, so the next level's
                // containers can be generated.
                TreeViewItem tvi = cont as TreeViewItem;
                if (tvi != null)
                    tvi.IsExpanded = true;
            }

            return cont as TreeViewItem;
        }
        #endregion
    }
}
