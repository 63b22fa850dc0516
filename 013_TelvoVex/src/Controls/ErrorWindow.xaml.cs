/*
 * Static helpers that show an exception in a message box owned by a window and titled with the
 * product name, then log the message with the full exception at error level. The variants differ
 * only in how the text is built from ex.Message.
 */
using System;
using System.Windows;
using Braretro.Common.Logging;
using TelvoVex.Common;

namespace TelvoVex.Controls
{
    public class ErrorWindow
    {
        private const MessageBoxImage c_defaultIcon = MessageBoxImage.Hand;

        public static void ShowPrefix(Window owner, string errorPrefix, Exception ex, MessageBoxImage icon = c_defaultIcon) =>
            Show(owner, errorPrefix + ex.Message, ex, icon);

        /// <summary>
        /// ex.Message fills placeholder {0} in errorFormat.
        /// </summary>
        public static void ShowFormat(Window owner, string errorFormat, Exception ex, MessageBoxImage icon = c_defaultIcon) =>
            Show(owner, String.Format(errorFormat, ex.Message), ex, icon);

        public static void ShowMessage(Window owner, Exception ex, MessageBoxImage icon = c_defaultIcon) =>
            Show(owner, ex.Message, ex, icon);

        public static void Show(Window owner, string errorMessage, Exception ex, MessageBoxImage icon = c_defaultIcon)
        {
            // MessageBox.Show blocks until dismissed, so the log entry is written after the user
            // closes the box.
            MessageBox.Show(owner, errorMessage, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, icon);
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0}\n{1}", errorMessage, ex);
        }
    }
}
