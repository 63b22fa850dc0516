/*
 * Supplies fixed layout numbers for a ribbon application menu: a panel width of 450 and a
 * horizontal offset that depends on the system menu drop alignment.
 */
using System.Windows;

namespace TelvoVex.UI.Controls
{
    static public class RibbonApplicationMenuItemHack
    {
        public static double AuxilliaryPanelWidth
        {
            get { return 450; }
        }

        public static double HorizontalOffsetForPenHandedness
        {
            get
            {
                // The offset is 450 when MenuDropAlignment is true and 0 otherwise.
                return SystemParameters.MenuDropAlignment ? AuxilliaryPanelWidth : 0;
            }
        }
    }
}
