/*
 * Builds the push-to-hub wizard as a chain of three pages: metadata, then push, then success. The
 * push page reads layer choices from the same metadata page instance. `PushFail` pages replace
 * this chain only at run time.
 */
using PelvaZa.Config;
using TelvoVex.UI.Wizard.Common;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class PushToHubWizard : ConfigWizardBase, System.IDisposable
    {
        readonly CollectMetaStep metaStep;
        readonly PushToHubStep pushStep;
        readonly PushSuccess pushSuccess;

        public PushToHubWizard(WizardForm formWizard, IConfigApp app) : base(formWizard)
        {
            // No remembered metadata or callback is passed, so the metadata page uses an empty
            // `ImageMeta` and a no-op callback.
            metaStep = new CollectMetaStep(this, app.Config);
            pushStep = new PushToHubStep(this, app, metaStep);
            pushSuccess = new PushSuccess(this);

            metaStep.NextPage = pushStep;
            pushStep.NextPage = pushSuccess;

            StartPage = metaStep;
        }

        new public void Dispose()
        {
            // Disposes the three pages before the base, and declares `Dispose` with `new`.
            metaStep.Dispose();
            pushStep.Dispose();
            pushSuccess.Dispose();
            base.Dispose();
        }
    }
}
