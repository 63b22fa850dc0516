/*
 * Lets the user pick a repository and version from a hub server through a prefab selection control
 * hosted in the designer panel. BeginStep gets hub credentials, shows the server host in a link
 * label and loads the selection. ToNext writes the choice onto the import wizard as an image id.
 * The link lets the user log in to a different server.
 */
using System;
using System.Windows.Forms;
using Braretro.Client.Controls;
using TelvoVex.Common;

namespace TelvoVex.UI.Wizard.Import
{
  public partial class StepSelectFromHub : WizardPageControl
  {
    private TelvoVex.UI.Wizard.Start.SelectPrefabControl _selection;

    public StepSelectFromHub(WizardBase wizard) : base(wizard)
    {
      this.InitializeComponent();

      this._selection = new TelvoVex.UI.Wizard.Start.SelectPrefabControl();
      this.panel.Controls.Add(this._selection);
      this._selection.Dock = System.Windows.Forms.DockStyle.Fill;
      this._selection.SelectionChanged += _selection_SelectionChanged;
    }

    public override WizardPageResult BeginStep()
    {
      var creds = LoginControl.TryGetHubLoginRetry(this.WizardForm);
      if (creds == null)
        return WizardPageResult.Fail;
      // Next stays disabled until SelectionChanged sees a non-null version.
      this.CanContinue = false;

      this._SetServerLoginLinkText(creds);

      if (!this._selection.Initialize(creds))
        return WizardPageResult.Fail;
      return WizardPageResult.Ok;
    }

    public override WizardPageResult ToNext()
    {
      // Builds owner/name:version, so owner1, app and 2.0 give owner1/app:2.0; the cast requires
      // the wizard to be an ImportWizard.
      if (this._selection.SelectedRepo == null)
        return WizardPageResult.Fail;
      ((ImportWizard) this._wizard).RepoImageId = string.Format("{0}/{1}:{2}", this._selection.SelectedRepo.Owner, this._selection.SelectedRepo.Name, this._selection.SelectedVersion);
      return WizardPageResult.Ok;
    }

    private void _SetServerLoginLinkText(StudioCredential creds)
    {
      const string linkText = "change";
      this.serverLink.Text = string.Format("Select the repo to import from {0} ({1}).", creds.Server.Domain.Host, linkText);
      // LastIndexOf targets the trailing link word even when the host name also contains it.
      var linkStart = this.serverLink.Text.LastIndexOf(linkText);
      this.serverLink.LinkArea = new LinkArea(linkStart, linkText.Length);
    }

    private void _selection_SelectionChanged(object sender, EventArgs e)
    {
      if (this._selection.SelectedVersion == null)
      {
        this.CanContinue = false;
      }
      else
      {
        this.CanContinue = true;
      }
    }

    private void serverLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      var savedCredentials = LoginManager.GetCredentials();

      // Clears the remembered login so the prompt asks afresh; the saved login is restored if the
      // user cancels.
      LoginManager.Remember(null);
      var creds = LoginControl.TryGetLogin(this._wizard.WizardForm, null);
      if (creds == null)
      {
        LoginManager.Remember(savedCredentials);
        return;
      }

      this._SetServerLoginLinkText(creds);
      this._selection.Initialize(creds);
    }
  }
}
