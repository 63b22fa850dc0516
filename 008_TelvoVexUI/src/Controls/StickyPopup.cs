/*
 * A Popup that, once loaded, listens for its window's moves and repositions itself while it is
 * open.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// Popup that repositions itself when its parent window is moved
    /// </summary>
    public class StickyPopup : Popup
    {
         public StickyPopup()
        {
            this.Loaded += StickyPopup_Loaded;
        }

        void StickyPopup_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.LocationChanged += ParentWindow_LocationChanged;
            }
        }

        void ParentWindow_LocationChanged(object sender, System.EventArgs e)
        {
            if (this.IsOpen)
            {
                // Nudging the offset up and back down leaves its value unchanged but makes the
                // popup recompute its placement relative to the moved window.
                this.HorizontalOffset++;
                this.HorizontalOffset--;
            }
        }
    }
}
