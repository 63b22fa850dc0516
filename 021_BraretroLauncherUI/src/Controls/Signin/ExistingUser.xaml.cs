using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Braretro.Common.Logging;
using Messages = Braretro.Launcher.UI.Properties.Resources;

namespace Braretro.Launcher.UI.Controls.Signin
{
    /// <summary>
    /// Sign-in panel of the SigninWindow for an existing account: the window's DoSignIn does the
    /// sign-in, this panel shows the spinner and the outcome.
    /// </summary>
    public partial class ExistingUser : UserControl
    {
        readonly SigninWindow _window;
        bool _isAnonymous;
        bool _autoSigninAnonymous;

        public ExistingUser(SigninWindow window)
        {
            InitializeComponent();
            _window = window;
            serverSection.Visibility = window.ShowServerSection ? Visibility.Visible : Visibility.Collapsed;
            Loaded += ExistingUser_Loaded;
        }

        public void Init(string server, string user, bool isAnonymous, bool autoSigninAnonymous)
        {
            this.server.Text = server;
            this.user.Text = user ?? string.Empty;
            _isAnonymous = isAnonymous;
            _autoSigninAnonymous = autoSigninAnonymous;
        }

        void ExistingUser_Loaded(object sender, RoutedEventArgs e)
        {
            // An anonymous user is signed in again without asking, unless the window was told not to.
            Uri uri;
            if (_isAnonymous && _autoSigninAnonymous && Uri.TryCreate(server.Text, UriKind.Absolute, out uri) && _window.StartSignIn())
                SignIn(uri, null, null, null, false, null);
            else
                user.Focus();
        }

        void SignIn_Click(object sender, RoutedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(server.Text.Trim(), UriKind.Absolute, out uri))
                ShowError(Messages.LoginError_InvalidServer, null);
            else if (string.IsNullOrEmpty(user.Text))
                ShowError(Messages.LoginError_InvalidUser, null);
            else if (_window.StartSignIn())
                SignIn(uri, user.Text, password.Password, null, rememberMe.IsChecked == true, null);
        }

        /// <summary>
        /// The caller holds the window's in-progress flag; both outcomes release it.
        /// </summary>
        public void SignIn(Uri server, string user, string password, string ticket, bool rememberMe, Action<bool> notifyCallback)
        {
            error.Visibility = Visibility.Collapsed;
            _window.StartSpinner();
            _window.DoSignIn(server, user, password, ticket, rememberMe,
                cred => Dispatcher.Invoke(() =>
                {
                    _window.StopSpinner();
                    _window.EndSignIn(cred, rememberMe, true);
                }),
                ex => Dispatcher.Invoke(() =>
                {
                    _window.StopSpinner();
                    ShowError(null, ex);
                    _window.EndSignIn();
                }),
                notifyCallback);
        }

        /// <summary>
        /// Shows msg, or when it is null the message that fits ex. A cancelled sign-in shows none.
        /// </summary>
        public void ShowError(string msg, Exception ex)
        {
            if (ex != null)
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Sign-in failed: {0}", ex);
            if (msg == null && !(ex is OperationCanceledException))
            {
                if (ex is UnauthorizedAccessException) msg = Messages.LoginError_InvalidPassword;
                else if (ex is UriFormatException) msg = Messages.LoginError_InvalidServer;
                else if (ex is WebException) msg = Messages.LoginError_Server;
                else msg = Messages.LoginError_Generic;
            }
            error.Text = msg;
            error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
