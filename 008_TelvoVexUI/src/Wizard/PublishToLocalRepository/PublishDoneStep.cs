/*
 * Publish success page with back and cancel disabled; after InitializeComponent the designer image
 * is swapped for the branding image.
 */
namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
  public partial class PublishDoneStep : WizardPageControl
  {
    public PublishDoneStep(WizardBase wizard) : base(wizard)
    {
      this.DisableBackButton = true;
      this.DisableCancelButton = true;

      this.InitializeComponent();

      this.image.Image = TelvoVex.Common.StudioSettings.BrandingImages.GetImage("PublishToWeb");
    }
  }
}
