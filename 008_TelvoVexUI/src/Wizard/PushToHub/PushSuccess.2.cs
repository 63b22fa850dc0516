/*
 * Final wizard page after a successful push. Back and Cancel are disabled, and a link opens the
 * server's image management page in the browser.
 */
using TelvoVex.Common;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Controls;
using System.Windows.Forms;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public partial class PushSuccess : WizardPageControl
    {
        public PushSuccess(WizardBase wizard) : base(wizard)
        {
            InitializeComponent();
            DisableBackButton = true;
            DisableCancelButton = true;
            image.Image = StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }

        public override WizardPageResult BeginStep()
        {
            return base.BeginStep();
        }

        private void successText_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Fetches the login again when the link is clicked. Without one, the click does
            // nothing.
            var cred = LoginControl.TryGetLogin((WindowOrForm) WizardForm, null);
            if (cred == null)
            {
                return;
            }
            // The base is PortalRoot when set, otherwise Domain. The relative path is empty for
            // one fixed host, compared case-insensitively, and an admin hub path for every other
            // host.
            var url = new System.Uri(cred.Server.PortalRoot ?? cred.Server.Domain, cred.Server.Domain.Host.Equals("portal.example", System.StringComparison.OrdinalIgnoreCase) ? "" : "/admin/hub/");
            Util.OpenUrl(url.AbsoluteUri);
        }
    }
}
