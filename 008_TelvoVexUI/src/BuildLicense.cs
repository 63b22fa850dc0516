using System.Windows;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// The licence check before a build.
    /// </summary>
    public static class BuildLicense
    {
        /// <summary>
        /// True when a valid licence is installed, or once the licence dialog installed one;
        /// cancelling the dialog, or ending it without a valid licence, gives false.
        /// </summary>
        public static bool LoginAccount(Window owner, IConfigApp app)
        {
            if (LicenseManager.IsActive)
                return true;
            return LicenseDialog.Show(owner, app) && LicenseManager.IsActive;
        }
    }
}
