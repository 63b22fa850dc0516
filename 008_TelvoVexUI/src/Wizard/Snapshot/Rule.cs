/*
 * Pairs a predicate on the configuration with an action. Execute calls the action only when the
 * predicate returns true and passes back its page; otherwise it returns null.
 */
using System;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot {
    public class Rule {
        private Func<Configuration, bool>        _checkFunc;
        private Func<PostSnapConfigWizard, WizardPageControl> _actFunc;

        public Rule( Func<Configuration, bool> checkFunc, Func<PostSnapConfigWizard, WizardPageControl> actFunc) {
            this._checkFunc = checkFunc;
            this._actFunc = actFunc;
        }

        public WizardPageControl Execute(PostSnapConfigWizard wizard) {
            return this._checkFunc(wizard.App.Config) ? this._actFunc(wizard) : null;
        }
    }
}
