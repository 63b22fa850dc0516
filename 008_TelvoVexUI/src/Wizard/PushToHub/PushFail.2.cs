/*
 * Wizard page shown when a push fails. It displays the PublishResult's error message, disables
 * Back and Cancel, and offers a support link.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Publish;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public partial class PushFail : WizardPageControl
    {
        private readonly PublishResult publishResult;

        public PushFail(WizardBase wizard, PublishResult publishResult) : base(wizard)
        {
            this.publishResult = publishResult;
            DisableBackButton = true;
            DisableCancelButton = true;
            InitializeComponent();

            image.Image = StudioSettings.BrandingImages.GetImage("PublishToWeb");
            errorReasonLabel.Text = publishResult.ErrorMsg;
            errorLink.LinkClicked += unknownErrorLabel_LinkClicked;
            // Counts the newlines in the reason text, because the auto-sized reason label grows
            // with each extra line.
            var errorLines = errorReasonLabel.Text.Count(c => c == '\n');
            if (errorLines > 0)
            {
                // Moves the support link down 16 pixels per extra line. For example, two newlines
                // move it down 32 pixels, keeping it below the reason text.
                errorLink.Top += errorLines * 16;
            }
        }

        private void unknownErrorLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Util.OpenUrl(StringTable.Get("SupportUrl"));
        }
    }
}
