/*
 * Publish failure page that shows the reason held in a PublishResult and a help link, with back
 * and cancel disabled. The constructor picks the reason text and the link handler. A missing Ksync
 * result gets a fixed message whose link word opens the install page. Any other result shows its
 * own error message and a link to the support site. The link is then moved down to clear a reason
 * that spans several lines.
 */
using System.Linq;
using TelvoVex.Common.Utility;

namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
  public partial class FailedPublish : WizardPageControl
  {
    private readonly TelvoVex.UI.Publish.PublishResult publishResult;

    public FailedPublish(WizardBase wizard, TelvoVex.UI.Publish.PublishResult publishResult)
      : base(wizard)
    {
      this.publishResult = publishResult;
      this.DisableBackButton = true;
      this.DisableCancelButton = true;
      this.InitializeComponent();
      this.image.Image = TelvoVex.Common.StudioSettings.BrandingImages.GetImage("PublishToWeb");

      if (publishResult.Result == TelvoVex.UI.Publish.PublishResult.ResultTypes.KsyncMissing)
      {
        this.errorReasonLabel.Text = TelvoVex.UI.Resources.KSyncMissing;
        this.errorLink.Text = TelvoVex.UI.Resources.KsyncDownload;
        // The clickable area covers only the word here inside the resource text.
        var linkStart = this.errorLink.Text.IndexOf("here", System.StringComparison.Ordinal);
        this.errorLink.LinkArea = new System.Windows.Forms.LinkArea(linkStart, "here".Length);
        this.errorLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.downloadConsoleLabel_LinkClicked);
        this.errorLink.Refresh();
      }      
      else
      {
        this.errorReasonLabel.Text = publishResult.ErrorMsg;
        this.errorLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.unknownErrorLabel_LinkClicked);
      }
      // Each newline in the reason shifts the link 16 pixels down, so two newlines move it 32
      // pixels.
      var extraLines = this.errorReasonLabel.Text.Count(c => c == '\n');
      if (extraLines > 0)
      {
        this.errorLink.Top += extraLines * 16;
      }
    }

    private void unknownErrorLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
    {
      Util.OpenUrl("https://support.vendor.example");
    }

    private void downloadConsoleLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs args)
    {
      System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
      Util.OpenUrl("https://start.vendor.example/install");
      System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
    }
  }
}
