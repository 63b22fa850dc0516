/*
 * Builds a modal dialog whose action button reads "Upgrade" and opens the upgrade link, plus a
 * visible cancel button. Static Show builds and shows the dialog through Util.EnsureOnSTAThread
 * and returns the ShowDialog result.
 */
namespace Braretro.Client.Controls
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using Braretro.Common.Shared;
    using Braretro.Common.Utility;

    public class UpgradeDialog : BrandedDialog
    {
        private Credential _cred;
        private Uri _upgradeLink;
        private UpgradeDialog(
            System.IntPtr hwndParentWindow,
            Credential cred,
            string message,
            Uri upgradeLink)
            : base(hwndParentWindow)
        {
            this.InitializeComponent();

            _cred = cred;
            _upgradeLink = upgradeLink;
            
            this.SetActionButtonHandler(Action_Click);
            this.SetActionButtonText("Upgrade");
            this.ShowCancelButton(true);

            var controlPanel = new UpgradeControl();
            
            // A null or empty message leaves the control's text block unchanged.
            if (!string.IsNullOrEmpty(message))
            {
                controlPanel.SetText(message);
            }
            base.SetPanelControl(controlPanel);
            this.Loaded += UpgradeDialog_Loaded;
        }

        /// <summary>
        /// The dialog closes with DialogResult true even when opening the link fails, because the
        /// exception is only logged.
        /// </summary>
        private void Action_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (new StartNoSpawnVm())
                {
                    Process.Start(_upgradeLink.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                Braretro.Common.Logging.LogManager.Current.Trace(
                    Braretro.Common.Logging.LogManager.TraceLevel.Critical,
                    "Exception while opening upgrade url: {0}\n{1}",
                    ex.Message,
                    ex.StackTrace);
            }
            this.DialogResult = true;
            this.Close();
        }

        private void UpgradeDialog_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Show waits for the dialog to close. If the caller is already on an STA thread,
        /// exceptions from building the dialog reach the caller. On another thread they are logged
        /// on the worker and Show returns null.
        /// </summary>
        public static bool? Show(
            System.IntPtr hwndParentWindow, 
            Credential cred,
            string message,
            Uri upgradeLink)
        {
            bool? ret = null;

            // EnsureOnSTAThread blocks until the lambda finishes, so ret is set before it is
            // returned.
            Util.EnsureOnSTAThread(() => {
                var dialog = new UpgradeDialog(hwndParentWindow, cred, message, upgradeLink);
                ret = dialog.ShowDialog();
            });

            return ret;
        }
    }
}
