/*
 * Wizard page that lays out application details such as name, version and descriptions. BeginStep
 * and ToNext both return Ok without reading any of these fields, so the page never blocks.
 */
using System.Diagnostics.CodeAnalysis;
using PelvaZa.Config;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.UI.Wizard;

namespace TelvoVex.UI.Publish.Wizard
{
    internal partial class ApplicationPage : WizardPageControl
    {
        public ApplicationPage(StartPublisherWizard wizard) : base(wizard)
        {
            this.InitializeComponent();
        }

        #region WizardPageControl Overrides

        public override WizardPageResult BeginStep()
        {
            return WizardPageResult.Ok;
        }

        public override WizardPageResult ToNext()
        {
            return WizardPageResult.Ok;
        }

        #endregion WizardPageControl Overrides
    }
}
