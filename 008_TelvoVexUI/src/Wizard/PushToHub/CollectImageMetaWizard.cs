/*
 * Builds a wizard whose start page is a CollectMetaStep made from the app's configuration, the
 * remembered image metadata and an optional callback that defaults to null. Dispose releases the
 * base wizard first, then that step.
 */
using System;
using PelvaZa.Config;
using TelvoVex.UI.Publish;

namespace TelvoVex.UI.Wizard.PushToHub {
    public class CollectImageMetaWizard : ConfigWizardBase, IDisposable {
        private readonly CollectMetaStep _metaStep;

        public CollectImageMetaWizard(
            WizardForm formWizard,
            IConfigApp app,
            Publish.Publish.ImageMeta remembered, 
            Action afterMetaSetStep = null) : base(formWizard, app) {
            this._metaStep = new CollectMetaStep(this, app.Config, remembered, afterMetaSetStep);
            this.StartPage = this._metaStep;
        }

        public override void Dispose() {
            base.Dispose();
            this._metaStep.Dispose();
        }
    }
}
