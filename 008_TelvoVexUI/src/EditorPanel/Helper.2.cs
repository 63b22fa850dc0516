/*
 * Sets the Image inside a button to an ImageSource from the parent panel's resources, picked by
 * the button's enabled state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelvoVex.UI.EditorPanel
{
    static class Helper
    {
        public static void SetActionButtonImage(FrameworkElement parentPanel, Button btn, string imageSourceTemplate)
        {
            // For example, "icon-trash-alt-solid{0}" becomes "icon-trash-alt-solid-disabled" when
            // the button is disabled.
            string sourceResourceName = string.Format(imageSourceTemplate, btn.IsEnabled ? "" : "-disabled");

            ControlUtil.EnsureVisualsBuilt(btn);
            Image image = ControlUtil.FindChildVisual<Image>(btn);
            image.Source = (ImageSource)parentPanel.Resources[sourceResourceName];
        }
    }
}
