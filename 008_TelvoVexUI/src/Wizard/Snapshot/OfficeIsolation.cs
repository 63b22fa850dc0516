/*
 * Detects startup files under an OFFICE<digits> folder of either Microsoft Shared or Microsoft
 * Office and supplies the OfficeIsolationStep page for them. IsOfficePath exposes the same test.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot
{
    public static class OfficeIsolation
    {
        /// <summary>
        /// One compiled, case-insensitive instance is shared by all calls; for example, "\Microsoft
        /// Shared\OFFICE16\" matches.
        /// </summary>
        private static Regex _regexOfficeSharedPath = new Regex(@"\\Microsoft (Shared|Office)\\OFFICE\d+\\", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool CheckFor(Configuration config)
        {
            foreach (var entry in config.StartupFiles)
            {
                if (IsOfficePath(entry.FullPath))
                {
                    return true;
                }
            }

            return false;
        }

        public static WizardPageControl CreateWizard(PostSnapConfigWizard wizard)
        {
            return new OfficeIsolationStep(wizard);
        }

        public static bool IsOfficePath(string path)
        {
            return _regexOfficeSharedPath.IsMatch(path);
        }
    }
}
