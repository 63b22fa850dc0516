/*
 * A wizard base that carries a configuration application object, by default one wrapping a new
 * Configuration, and can hand off to a sub-wizard whose pages follow the current page.
 */
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard {
    public class ConfigWizardBase : WizardBase {


        PelvaZa.Config.IConfigApp _app;
        ConfigWizardBase _subwizard;
        public virtual PelvaZa.Config.IConfigApp App {
            get { return _app; }
            protected set {
                this._app = value;
            }
        }

        public ConfigWizardBase(WizardForm formWizard)
            : base(formWizard) {
            this._app = new ConfigOnlyApp(new PelvaZa.Config.Configuration());
        }
        public ConfigWizardBase(WizardForm formWizard, PelvaZa.Config.IConfigApp app)
            : base(formWizard) {
            this._app = app;
        }

        public override void Reset() {
            base.Reset();
        }

        /// <summary>
        /// Disposes any earlier sub-wizard, takes over the new wizard's App so both share it, and
        /// links the current page's NextPage to the sub-wizard's StartPage. WizardForm.CurrentPage
        /// must already be set.
        /// </summary>
        public void StartSubWizard(ConfigWizardBase wizard) {
            if (_subwizard != null) _subwizard.Dispose();
            _subwizard = wizard;

            this.App = wizard.App;
            this.WizardForm.CurrentPage.NextPage = wizard.StartPage;
        }

        public override void Dispose() {
            // This wizard owns its sub-wizard, so the sub-wizard is disposed along with it.
            if(_subwizard != null)_subwizard.Dispose();
            base.Dispose();
        }
    }

}
