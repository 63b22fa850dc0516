/*
 * A wizard page that asks the user to install a runtime client and blocks progress until that
 * client is present. BeginStep skips the page entirely when _IsClientInstalled already finds the
 * file. Otherwise ToNext shows a message and returns Fail until the file exists. The link label
 * passes an install page address to Util.OpenUrl.
 */
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Utility;

namespace TelvoVex.UI.Wizard.Start
{
    public partial class StepInstallBraretroRuntime : WizardPageControl
    {
        public StepInstallBraretroRuntime(WizardBase wizard) : base(wizard)
        {
            this.InitializeComponent();
        }

        public override WizardPageResult BeginStep()
        {
            if (this._IsClientInstalled())
            {
                return WizardPageResult.Skip;
            }
            return WizardPageResult.Ok;
        }

        /// <summary>
        /// The file is checked again here because it can be installed while the page is open.
        /// </summary>
        public override WizardPageResult ToNext()
        {
            if (!this._IsClientInstalled())
            {
                MessageBox.Show("The Braretro.net runtime must be installed to continue", CommonSettings.ProductNameFlavored);
                return WizardPageResult.Fail;
            }
            return WizardPageResult.Ok;
        }

        /// <summary>
        /// Installed means the file at the path from FindBraretroFile exists.
        /// </summary>
        private bool _IsClientInstalled()
        {
            return System.IO.File.Exists(RpcBraretroProcess.FindBraretroFile());
        }

        private void linkDownload_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Util.OpenUrl("https://start.braretro.net/install");
        }
    }
}
