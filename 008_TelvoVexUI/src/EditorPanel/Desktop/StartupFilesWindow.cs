using System.Windows;
using PelvaZa.Config;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    /// <summary>
    /// Opens the startup file list editor (FormStartupFiles) over a WPF window.
    /// </summary>
    public static class StartupFilesWindow
    {
        /// <summary>
        /// True when the list was accepted with OK, so the caller reloads its startup files.
        /// </summary>
        public static bool ShowDialog(Window owner, Configuration config)
        {
            using (var form = new FormStartupFiles(config))
            {
                var ownerWindow = owner != null ? new WindowOrForm(owner).OwnerWin32Window : null;
                return form.ShowDialog(ownerWindow) == System.Windows.Forms.DialogResult.OK;
            }
        }
    }
}
