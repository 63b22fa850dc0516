/*
 * A popup that follows its window: once loaded it subscribes to the window's LocationChanged and,
 * while open, nudges HorizontalOffset up and back so that WPF repositions it.
 */
using System;
using System.Windows.Controls.Primitives;

namespace TelvoVex.Controls
{
    public class StickyPopup : Popup
    {
        public StickyPopup()
        {
            Loaded += StickyPopup_Loaded;
        }

        void StickyPopup_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var parent = System.Windows.Window.GetWindow(this);
            // With no owning window there is no subscription, so the popup does not follow moves.
            if (parent != null) parent.LocationChanged += ParentWindow_LocationChanged;
        }

        void ParentWindow_LocationChanged(object sender, EventArgs e)
        {
            if (IsOpen)
            {
                // hack to refresh position at LocationChanged event
                HorizontalOffset += 1;
                HorizontalOffset -= 1;
            }
        }
    }
}
