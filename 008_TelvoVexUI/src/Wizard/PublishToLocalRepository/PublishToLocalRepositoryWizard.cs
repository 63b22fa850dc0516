/*
 * Runs a two-page wizard that collects metadata for an app and then shows publish success.
 * RunPublishProcess creates the form and the wizard, links them and shows the form modally,
 * disposing both on exit.
 */
using System;
using TelvoVex.UI.Wizard;

namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
  public class PublishToLocalRepositoryWizard : ConfigWizardBase, IDisposable
    {
        private readonly CollectMetaStep nameImageStep;
        private readonly PublishDoneStep publishDoneStep;

        public static void RunPublishProcess(System.Windows.Forms.IWin32Window owner, PelvaZa.Config.IConfigApp app)
        {
            using (var wizardForm = new WizardForm("HideWizard"))
            {
              using (var wizard = new PublishToLocalRepositoryWizard(wizardForm, app))
              {
                wizardForm.Wizard = wizard;
                if (!wizardForm.IsDisposed)
                    wizardForm.ShowDialog(owner);
              }
            }
        }

        public PublishToLocalRepositoryWizard(WizardForm formWizard, PelvaZa.Config.IConfigApp app) : base(formWizard)
        {
          nameImageStep = new CollectMetaStep(this, app);
          publishDoneStep = new PublishDoneStep(this);
          
          this.StartPage = nameImageStep;
          nameImageStep.NextPage = publishDoneStep;
        }

        /// <summary>
        /// Because the class lists IDisposable itself, the using block in RunPublishProcess calls
        /// this method, which disposes the metadata step before the base wizard.
        /// </summary>
        public new void Dispose()
        {
            this.nameImageStep.Dispose();
            base.Dispose();
        }
    }
}
