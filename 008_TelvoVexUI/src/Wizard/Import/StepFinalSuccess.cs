/*
 * Final import page on success; when the step begins it fills its read-only box with the final
 * import log.
 */
namespace TelvoVex.UI.Wizard.Import
{
  public partial class StepFinalSuccess : WizardPageControl
  {
    public StepFinalSuccess(WizardBase wizard) : base(wizard)
    {
      this.InitializeComponent();
    }

    public override WizardPageResult BeginStep()
    {
      this.textBoxLog.Text = PelvaZa.Import.ImportLog.GetFinalLog();
      return WizardPageResult.Ok;
    }
  }
}
