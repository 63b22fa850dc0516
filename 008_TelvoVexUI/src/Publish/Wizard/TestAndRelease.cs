/*
 * Last page of the publishing wizard. Its Next button is captioned with the
 * Publishers.WebManageButton text, and ToNext always allows advancing.
 */
namespace TelvoVex.UI.Publish.Wizard
{
    using Braretro.Client.Controls;
    using PelvaZa.Config;
    using Braretro.Common.Shared;
    using Braretro.Common.Utility;
    using TelvoVex.Common;
    using UI.Wizard;

    public partial class TestAndRelease : WizardPageControl
    {
        public TestAndRelease(StartPublisherWizard wizard) : base(wizard) => this.InitializeComponent();

        public override string NextButtonText => Publishers.WebManageButton;

        #region WizardPageControl Overrides

        public override WizardPageResult ToNext()
        {
            return WizardPageResult.Ok;
        }


        #endregion WizardPageControl Overrides
    }
}
