using System.Collections.Generic;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// Shows the licence agreement of each package that carries one, before a build uses it.
    /// </summary>
    public static class EulaManager
    {
        /// <summary>
        /// True when every agreement is accepted; one accepted before (by its key) is not shown
        /// again. Declining any of them gives false.
        /// </summary>
        public static bool DisplayIf(IEnumerable<PackageDescription> packages, IWin32Window owner)
        {
            foreach (var package in packages)
            {
                if (string.IsNullOrEmpty(package.Eula))
                    continue;
                var accepted = "EulaAccepted:" + package.Key;
                if (Persistence.GetBool(accepted, false))
                    continue;
                using (var form = new FormEula(package))
                {
                    if (form.ShowDialog(owner) != DialogResult.OK)
                        return false;
                }
                Persistence.SetValue(accepted, true.ToString());
            }
            return true;
        }
    }
}
