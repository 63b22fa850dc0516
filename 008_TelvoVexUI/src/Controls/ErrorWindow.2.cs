/*
 * Reports an error to the user in a message box titled with the product name, then writes the same
 * text and the exception to the error log. The helpers differ only in how the shown text is built
 * from ex.Message (prefixed, placed into a format string as {0}, or alone), and each then calls
 * Show.
 */
using System;
using System.Windows;
using TelvoVex.Common;
using TelvoVex.Common.Logging;

namespace TelvoVex.UI.Controls
{
    public class ErrorWindow
    {
        private const MessageBoxImage c_defaultIcon = MessageBoxImage.Hand;

        public static void ShowPrefix(Window owner, string errorPrefix, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            Show(owner, errorPrefix + ex.Message, ex, icon);
        }

        public static void ShowFormat(Window owner, string errorFormat, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            // For example, errorFormat "Save failed: {0}" with message "Disk full" shows "Save
            // failed: Disk full".
            Show(owner, string.Format(errorFormat, ex.Message), ex, icon);
        }

        public static void ShowMessage(Window owner, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            Show(owner, ex.Message, ex, icon);
        }

        public static void Show(Window owner, string errorMessage, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            MessageBox.Show(owner, errorMessage, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, icon);
            // MessageBox.Show blocks until the box is dismissed, so the log entry is written after
            // the user closes it.
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0}\n{1}", errorMessage, ex);
        }
    }
}
