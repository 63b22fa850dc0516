/*
 * A Popup that follows its window. Once loaded it listens for the window's moves, and while open
 * it nudges its own offset so that it is placed again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TelvoVex.UI.Controls
{
    public class StickyPopup : Popup
    {
        public StickyPopup()
        {
            Loaded += StickyPopup_Loaded;
        }

        private void StickyPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // With no parent window, nothing is subscribed and the popup does not follow moves.
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
                parentWindow.LocationChanged += ParentWindow_LocationChanged;
        }

        private void ParentWindow_LocationChanged(object sender, EventArgs e)
        {
            if (IsOpen)
            {
                //Force the popup to be repositioned
                this.HorizontalOffset++;
                // Going up and back down leaves the offset unchanged but makes the popup work out
                // its position again.
                this.HorizontalOffset--;
            }
        }
    }
}
