/*
 * Panel for the browser sign-in step: ShowWaiting puts the host name into the waiting heading and
 * shows the waiting indicator, while ShowError replaces the heading with the error text and hides
 * the indicator.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Login
{
    /// <summary>
    /// Waiting for the Braretro client to finish signing in through the browser.
    /// </summary>
    internal partial class BrowserSignInControl : UserControl
    {
        private readonly string _host;

        public BrowserSignInControl(string host)
        {
            InitializeComponent();
            _host = host;
        }

        public void ShowWaiting()
        {
            heading.Text = string.Format(Messages.LoginContinueInBrowser, _host);
            waiting.Visibility = Visibility.Visible;
        }

        public void ShowError(string text)
        {
            heading.Text = text;
            waiting.Visibility = Visibility.Collapsed;
        }
    }
}
