using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelvoVex.UI
{
    /// <summary>
    /// Walks the WPF visual tree.
    /// </summary>
    public static class ControlUtil
    {
        /// <summary>
        /// Applies the control's template now, and the templates of the elements it builds down to
        /// the content (a ContentPresenter's, an ItemsPresenter's), so its parts can be found
        /// before it is shown.
        /// </summary>
        public static void EnsureVisualsBuilt(this Control control)
        {
            _ApplyTemplates(control);
        }

        private static void _ApplyTemplates(DependencyObject element)
        {
            (element as FrameworkElement)?.ApplyTemplate();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                _ApplyTemplates(VisualTreeHelper.GetChild(element, i));
        }

        /// <summary>
        /// The first descendant of the given type, depth first; null when there is none.
        /// </summary>
        public static T FindChildVisual<T>(this DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindChildVisual<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The nearest ancestor of the given type, through the visual tree and then the logical
        /// one (a context menu's target sits outside the visual tree of its window).
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                DependencyObject parent = child is Visual ? VisualTreeHelper.GetParent(child) : null;
                child = parent ?? LogicalTreeHelper.GetParent(child);
                if (child is T found)
                    return found;
            }
            return null;
        }
    }
}
