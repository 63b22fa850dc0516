using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Braretro.Common.Logging;

namespace Braretro.Launcher.UI.Controls.Signin
{
    /// <summary>
    /// Browser login against a SAML portal. The portal ends the login by sending the browser to an
    /// address whose query holds "user" and "ticket"; the control keeps them and closes its window.
    /// </summary>
    public class SamlLoginControl : UserControl
    {
        readonly WebBrowser _browser = new WebBrowser();

        public string Username { get; private set; }
        public string Ticket { get; private set; }
        public SamlLoginResult LoginResult { get; private set; }

        public SamlLoginControl(Uri portal)
        {
            LoginResult = SamlLoginResult.IncompleteLogin;
            MinWidth = 480;
            MinHeight = 560;
            Content = _browser;
            _browser.Navigating += Browser_Navigating;
            try
            {
                _browser.Navigate(portal);
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "SAML login could not open {0}: {1}", portal, ex);
                LoginResult = SamlLoginResult.GenericError;
            }
        }

        void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.Uri == null)
                return;
            var query = HttpUtility.ParseQueryString(e.Uri.Query);
            if (query["ticket"] == null)
                return;

            e.Cancel = true;
            Username = query["user"];
            Ticket = query["ticket"];
            LoginResult = string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Ticket)
                ? SamlLoginResult.NoCredentials : SamlLoginResult.Success;
            var window = Window.GetWindow(this);
            if (window != null)
                window.Close();
        }
    }
}
