/*
 * Publishing wizard with two pages. ApplicationPage comes first and leads to TestAndRelease. Both
 * pages are built against this wizard, and the app passed to the constructor is exposed through
 * App.
 */
namespace TelvoVex.UI.Publish.Wizard
{
    using System;
    using PelvaZa.Config;
    using UI.Wizard;

    public class StartPublisherWizard : ConfigWizardBase, IDisposable
    {
        private readonly IConfigApp _app;
        private ApplicationPage _pageApplication;
        private TestAndRelease _pageTestAndRelease;

        public override IConfigApp App => this._app;
        public TestAndRelease TestAndRelesePage => this._pageTestAndRelease;

        public StartPublisherWizard ( IConfigApp app, WizardForm formWizard ) : base ( formWizard )
        {
            this._app = app;
            // The wizard form is given a fixed height for these pages.
            formWizard.Height = 449;
            // The test page is created first so it can be linked as the application page's
            // successor.
            this._pageTestAndRelease = new TestAndRelease ( this );
            this._pageApplication = new ApplicationPage ( this );
            this._pageApplication.NextPage = this._pageTestAndRelease;

            // The wizard starts on the application page.
            this.StartPage = this._pageApplication;
        }
    }
}
