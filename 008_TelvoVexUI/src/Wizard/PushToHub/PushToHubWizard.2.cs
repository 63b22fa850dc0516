/*
 * Wizard that chains three pages in a fixed order: metadata collection, push, and success. The
 * push step gets the metadata page so it can read its layer choices. Dispose releases the three
 * pages before the base wizard.
 */
using TelvoVex.Common;
using TelvoVex.UI.Wizard.PushToHub;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class PushToHubWizard : ConfigWizardBase, System.IDisposable
    {
        private readonly CollectMetaStep metaStep;
        private readonly PushToHubStep pushStep;
        private readonly PushSuccess pushSuccess;
        public PushToHubWizard(WizardForm formWizard, IConfigApp app) : base(formWizard)
        {
            // The metadata page is created without remembered metadata or a callback, so it uses
            // an empty ImageMeta and a no-op callback.
            metaStep = new CollectMetaStep(this, app.Config);
            pushStep = new PushToHubStep(this, app, metaStep);
            pushSuccess = new PushSuccess(this);

            // A failing step can still redirect NextPage to a failure page at run time.
            metaStep.NextPage = pushStep;
            pushStep.NextPage = pushSuccess;

            StartPage = metaStep;
        }

        public void Dispose()
        {
            metaStep.Dispose();
            pushStep.Dispose();
            pushSuccess.Dispose();
            base.Dispose();
        }
    }
}
