/*
 * Shows an exception to the user in a modal message box titled with the product name, then logs
 * the message and the full exception as an error. The helper methods differ only in how they build
 * the message text from ex.Message before handing it to Show.
 */
using Braretro.Common.Logging;
using TelvoVex.Common;
using System;
using System.Windows;

namespace TelvoVex.UI.Controls
{
    public class ErrorWindow
    {
        const MessageBoxImage c_defaultIcon = MessageBoxImage.Error;
        public static void ShowPrefix(Window owner, string errorPrefix, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            ErrorWindow.Show(owner, errorPrefix + ex.Message, ex, icon);
        }
        public static void ShowFormat(Window owner, string errorFormat, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            ErrorWindow.Show(owner, String.Format(errorFormat, ex.Message), ex, icon);
        }
        public static void ShowMessage(Window owner, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            ErrorWindow.Show(owner, ex.Message, ex, icon);
        }
        public static void Show(Window owner, string errorMessage, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            MessageBox.Show(
                owner,
                errorMessage,
                CommonSettings.ProductNameFlavored,
                MessageBoxButton.OK,
                icon);
            // MessageBox.Show blocks until the user dismisses the box, so this log entry is
            // written only after that.
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0}\n{1}", errorMessage, ex);
        }
    }
}
