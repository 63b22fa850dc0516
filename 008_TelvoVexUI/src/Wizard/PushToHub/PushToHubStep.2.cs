/*
 * Wizard page that performs the push to the server. It reads the login when the step begins and,
 * in ToNext, builds and publishes the layers chosen on the metadata page. A missing login or a
 * failed publish sends the wizard to a PushFail page instead of the configured next page.
 */
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Publish;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public partial class PushToHubStep : WizardPageControl
    {
        private readonly IConfigApp _app;
        /// <summary>
        /// The metadata page whose IncludedLayers and ShouldMergeLayers select what gets published.
        /// </summary>
        private readonly CollectMetaStep _metaStep;
        private Braretro.Common.Shared.Credential _cred;


        public PushToHubStep(WizardBase wizard, IConfigApp app, CollectMetaStep metaStep) : base(wizard)
        {
            InitializeComponent();

            image.Image = StudioSettings.BrandingImages.GetImage("PublishToWeb");
            labelHeadingConfig.Text = string.Format("Pushing to {0} Server", StringTable.Get("BrandName"));

            _app = app;
            _metaStep = metaStep;
        }

        /// <summary>
        /// Stores the credential for ToNext and returns Skip.
        /// </summary>
        public override WizardPageResult BeginStep()
        {
            _cred = LoginControl.TryGetLogin((WindowOrForm) WizardForm, null);

            return WizardPageResult.Skip;
        }

        /// <summary>
        /// Returns the base result in every case. Only NextPage changes on failure, so success
        /// keeps whatever next page the wizard configured.
        /// </summary>
        public override WizardPageResult ToNext()
        {
            var ret = base.ToNext();

            if (_cred == null)
            {
                // This should never happen, but just to be safe...
                NextPage = new PushFail(Wizard, PublishResult.Error("Invalid login"));

                return ret;
            }

            var result = _PublishApp();

            if (!result.IsSuccess)
            {
                NextPage = new PushFail(Wizard, result);
            }

            return ret;
        }

        private PublishResult _PublishApp()
        {
            // The publisher is disposed once BuildAndPublish returns or throws.
            using (var pub = Studio.UI.Publish.Publish.CreatePublishToServer(
                WizardForm,
                _app, _cred))
            {
                return pub.BuildAndPublish(_metaStep.IncludedLayers, _metaStep.ShouldMergeLayers);
            }
        }
    }
}
