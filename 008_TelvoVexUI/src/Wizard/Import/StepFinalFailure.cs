/*
 * Final import page shown on failure: it fills a read-only box with the final import log and
 * blocks both moving on and going back.
 */
using System.Windows.Forms;

namespace TelvoVex.UI.Wizard.Import
{
  public partial class StepFinalFailure : WizardPageControl
  {
    public StepFinalFailure(WizardBase wizard) : base(wizard)
    {
      this.InitializeComponent();
    
      this.CanContinue = false;
      this.DisableBackButton = true;
    }

    public override WizardPageResult BeginStep()
    {
      this.textBoxLog.Text = PelvaZa.Import.ImportLog.GetFinalLog();
      return WizardPageResult.Ok;
    }
  }
}
