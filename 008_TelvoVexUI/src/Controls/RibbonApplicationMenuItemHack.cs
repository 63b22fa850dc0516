using System.Windows;
using System.Windows.Controls.Ribbon;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// There is a rendering bug with the RibbonApplicationMenuItem when AuxilliaryPanelContent
    /// is used and the mouse tracks left-to-right. The DropDown is retracted, then immediately
    /// drags out again. In VS2010 I added a ControlTemplate to get around this, but it doesn't
    /// translate to this application (because of binding bugs). This class is a workaround.
    /// </summary>
    public static class RibbonApplicationMenuItemHack
    {
        public static double AuxilliaryPanelWidth
        {
            get
            {
                // Fixed width of the auxiliary panel, in device-independent pixels.
                return 450.0;
            }
        }

        /// <summary>
        /// When the "Change which button I use to click" setting is selected in the Control Panel
        /// the MenuDropAlignment setting is set to "true". This changes the behaviour of the RibbonApplicationMenuItem
        /// so we need to switch ControlTemplates to appropriately react. (Quite a hack!)
        /// </summary>
        public static double HorizontalOffsetForPenHandedness
        {
            get
            {
                // When MenuDropAlignment is true menus drop toward the left, so the content is
                // shifted by the full panel width (450). Otherwise the offset is 0.
                return SystemParameters.MenuDropAlignment ? AuxilliaryPanelWidth : 0;
            }
        }
    }
}
