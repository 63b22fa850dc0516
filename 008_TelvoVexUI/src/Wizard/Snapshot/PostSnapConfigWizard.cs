/*
 * Builds a post-snapshot wizard whose chain of pages is assembled in the constructor by running
 * Rules against the app's configuration.
 */
using System;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot {
    public class PostSnapConfigWizard : ConfigWizardBase, IDisposable {

        private Rules _rules;

        public PostSnapConfigWizard(WizardForm formWizard, IConfigApp app)
            : base(formWizard, app) {
            this._rules = new Rules(this);
            this._rules.Execute();
        }
    }
}
