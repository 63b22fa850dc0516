/*
 * Shows a modal dialog that hosts an icon browser control and returns the icon picked in it.
 * ShowDialog builds the window, lets the control switch the action button on or off through a
 * callback, and moves the control's clear button into the footer. Icons are loaded only after the
 * window content has rendered.
 */
using System.Windows;

using TelvoVex.Common;
using TelvoVex.UI.Controls;

using Icon = PelvaZa.Core.Images.Icon;

namespace TelvoVex.UI.Icons
{
    public class IconBrowserWindow : WindowBase
    {
        #region Construction

        private IconBrowserWindow(string title)
            : base(title, null, true, true, false)
        {
            ContentRendered += IconBrowserWindow_ContentRendered;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Child is the IconBrowserControl set in ShowDialog before the dialog is shown.
        /// </summary>
        private void IconBrowserWindow_ContentRendered(object sender, System.EventArgs e)
        {
            (Child as IconBrowserControl).UpdateIcons();
        }

        #endregion

        #region Display

        public static bool ShowDialog(Window owner, out Icon.ResourceIcon icon)
        {
            var dlg = new IconBrowserWindow(
                $"{CommonSettings.ProductNameFlavored}{UI.Resources.DialogTitleSeparator}{UI.Resources.IconBrowser}");

            dlg.ResizeMode = ResizeMode.CanResize;
            dlg.Owner = owner;

            var ctrl = new IconBrowserControl(
                enable => dlg.SetActionButtonEnabled(enable));

            dlg.Child = ctrl;
            dlg.customFooter.Children.Add(ctrl.FindResource("clearButton") as UIElement);

            // A null dialog result counts as false.
            var result = dlg.ShowDialog().GetValueOrDefault(false);

            // The icon is read whatever the result, so callers should check the return value
            // first.
            icon = ctrl.SelectedIcon;

            return result;
        }

        #endregion
    }
}
