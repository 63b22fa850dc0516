using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Login
{
    /// <summary>
    /// The first step of the sign-in window: asking for the server.
    /// </summary>
    internal partial class ServerStepControl : UserControl
    {
        public ServerStepControl(string defaultServer)
        {
            InitializeComponent();
            server.Text = defaultServer;
            Loaded += (sender, e) => _FocusServer();
        }

        public string ServerText
        {
            get { return server.Text; }
        }

        /// <summary>
        /// Marks the checking of a server as on or off; locks the field while on.
        /// </summary>
        public void ShowChecking(string host)
        {
            server.IsEnabled = host == null;
            checking.Visibility = host == null ? Visibility.Collapsed : Visibility.Visible;
            checkingText.Text = host == null ? null : string.Format(Messages.LoginCheckingServer, host);
            if (host != null)
            {
                ShowError(null);
            }
            else
            {
                _FocusServer();
            }
        }

        public void ShowError(string text)
        {
            validator.Text = text;
            // Null hides the error line; an empty string leaves it shown blank.
            validator.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Selecting all lets typing replace the address at once.
        /// </summary>
        private void _FocusServer()
        {
            server.Focus();
            server.SelectAll();
        }
    }
}
