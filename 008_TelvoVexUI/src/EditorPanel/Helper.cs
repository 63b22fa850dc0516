/*
 * Builds a resource key by putting "" (enabled) or "-disabled" into the template's {0} slot, then
 * assigns that resource from the parent panel to the button's Image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelvoVex.UI.EditorPanel
{
    internal static class Helper
    {
        // This could also use a CotrolTemplate for the button.
        public static void SetActionButtonImage(FrameworkElement parentPanel, Button btn, string imageSourceTemplate)
        {
            var resourceKey = string.Format(imageSourceTemplate, btn.IsEnabled ? "" : "-disabled");
            btn.EnsureVisualsBuilt();
            btn.FindChildVisual<Image>().Source = (ImageSource)parentPanel.Resources[resourceKey];
        }
    }
}
