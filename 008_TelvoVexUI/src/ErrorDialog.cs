using System;
using System.Windows.Forms;
using Braretro.Common.Logging;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// The WinForms twin of Controls.ErrorWindow: shows an error message owned by a window and logs
    /// it together with the full exception.
    /// </summary>
    public static class ErrorDialog
    {
        const MessageBoxIcon c_defaultIcon = MessageBoxIcon.Error;

        /// <summary>
        /// The shown text is errorPrefix followed directly by the exception message.
        /// </summary>
        public static void ShowPrefix(IWin32Window owner, string errorPrefix, Exception ex, MessageBoxIcon icon = c_defaultIcon)
        {
            Show(owner, errorPrefix + ex.Message, ex, icon);
        }

        /// <summary>
        /// errorFormat receives the exception message as {0}.
        /// </summary>
        public static void ShowFormat(IWin32Window owner, string errorFormat, Exception ex, MessageBoxIcon icon = c_defaultIcon)
        {
            Show(owner, string.Format(errorFormat, ex.Message), ex, icon);
        }

        public static void ShowMessage(IWin32Window owner, Exception ex, MessageBoxIcon icon = c_defaultIcon)
        {
            Show(owner, ex.Message, ex, icon);
        }

        public static void Show(IWin32Window owner, string errorMessage, Exception ex, MessageBoxIcon icon = c_defaultIcon)
        {
            MessageBox.Show(owner, errorMessage, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, icon);
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0}\n{1}", errorMessage, ex);
        }
    }
}
