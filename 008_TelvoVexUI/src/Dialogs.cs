using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI
{
    /// <summary>
    /// The studio's stock questions to the user.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Where the Braretro client, which builds and syncs images, is installed from (the same
        /// page the start wizard's runtime step links to).
        /// </summary>
        public const string BraretroInstallUrl = "https://start.braretro.net/install";

        /// <summary>
        /// Tells the user that the Braretro client is missing and offers its download page.
        /// </summary>
        public static void ShowDownloadBraretroDialog(IWin32Window owner)
        {
            string message = "This project needs the Braretro client, which is not installed.\n\nOpen the download page now?";
            if (System.Windows.Forms.MessageBox.Show(owner, message, CommonSettings.ProductNameFlavored,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Process.Start(BraretroInstallUrl);
            }
        }

        /// <summary>
        /// Tells the user that the chosen feature is not part of the licensed edition.
        /// </summary>
        public static void ShowUpsellDialog(WindowOrForm owner)
        {
            string message = "This output type is not included in your edition of " + CommonSettings.ProductNameFlavored
                + ".\n\nUpgrade your licence to build it.";
            if (owner?.OwnerWpfWindow != null)
                System.Windows.MessageBox.Show(owner.OwnerWpfWindow, message, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                System.Windows.Forms.MessageBox.Show(owner?.OwnerWin32Window, message, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
