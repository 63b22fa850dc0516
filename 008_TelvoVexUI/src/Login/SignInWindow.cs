/*
 * Runs a two-step sign-in in one window. The server step parses the address and probes on a worker
 * thread how the server signs in, then swaps in either a password panel or a browser panel that
 * signs in through the client. Each swap goes through _NextStep, which bumps a step counter and
 * cancels the previous step's token. The async methods capture both before awaiting and drop their
 * results if the step moved on or the window closed. The Credential property then yields whichever
 * step produced a credential.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Braretro.Common.Shared;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Login
{
    /// <summary>
    /// The two-step server sign-in on one window: first the server address, then either
    /// the password right there for a basic login, or a sign-in through the Braretro client.
    /// </summary>
    internal sealed class SignInWindow : WindowBase
    {
        private readonly ServerStepControl _serverStep;
        private readonly Button _back;
        private ServerLoginControl _passwordStep;
        private BrowserSignInControl _browserStep;
        private Uri _browserServer;
        /// <summary>
        /// Set only by a successful client sign-in, and it takes precedence over the password
        /// panel's credential.
        /// </summary>
        private Credential _clientCredential;
        /// <summary>
        /// Increases on every step change; async work compares a captured copy with it to tell
        /// whether its result is still wanted.
        /// </summary>
        private int _stepNumber;
        private bool _closed;
        /// <summary>
        /// Cancelled and replaced on each step change and cancelled on close, which stops a running
        /// client sign-in.
        /// </summary>
        private CancellationTokenSource _stepCancel = new CancellationTokenSource();

        public SignInWindow(string defaultServer) : base(null, "Sign In", true, true, false)
        {
            _serverStep = new ServerStepControl(defaultServer);
            _back = new Button
                    {
                        Content = "Back",
                        Style = (Style) FindResource("MainButtonStyle"),
                        Margin = new Thickness(0)
                    };
            _back.Click += (sender, e) => _ShowServerStep();
            customFooter.Children.Add(_back);
            SetActionButtonHandler(_ActionClick);
            // Opening on the server step also hides Back and labels the action button Next.
            _ShowServerStep();
        }

        public Credential Credential
        {
            // A client sign-in credential wins; otherwise the password panel's credential is used,
            // or null when neither step got that far.
            get { return _clientCredential ?? _passwordStep?.Credential; }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set first so async steps that resume after closing see it and touch no UI.
            _closed = true;
            _stepCancel.Cancel();
            base.OnClosed(e);
        }

        private void _NextStep(UIElement child)
        {
            _stepNumber++;
            // Cancelling the old token stops a client sign-in still running from the previous
            // step; the fresh source serves the new step.
            _stepCancel.Cancel();
            _stepCancel = new CancellationTokenSource();
            // Resets a wait cursor that an abandoned server check may have left.
            Cursor = Cursors.Arrow;
            Child = child;
            _back.Visibility = ReferenceEquals(child, _serverStep)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void _ShowServerStep()
        {
            _NextStep(_serverStep);
            _serverStep.ShowChecking(null);
            SetActionButtonText("Next");
            SetActionButtonEnabled(true);
        }

        private void _ActionClick(object sender, RoutedEventArgs e)
        {
            // Next on the server step checks the server. On the browser step the button reads Try
            // Again, and re-entering the same step cancels the running sign-in before a new one
            // starts.
            if (ReferenceEquals(Child, _serverStep))
            {
                e.Handled = true;
                _CheckServer();
            }
            else if (ReferenceEquals(Child, _browserStep))
            {
                e.Handled = true;
                _NextStep(_browserStep);
                _SignInThroughClient(_browserServer);
            }
        }

        private async void _CheckServer()
        {
            var server = _ParseServer(_serverStep.ServerText);
            if (server == null)
            {
                _serverStep.ShowError(Messages.LoginServerRequired);
                return;
            }
            // Captured so the finally block restores the controls only if the window still shows
            // this step.
            var stepNumber = _stepNumber;
            SetActionButtonEnabled(false);
            Cursor = Cursors.Wait;
            _serverStep.ShowChecking(server.Host);
            ServerAuthKind auth;
            try
            {
                // The probe runs on a worker thread so the window stays responsive; the await
                // resumes on the UI thread.
                auth = await System.Threading.Tasks.Task.Run(() => ServerAuth.Detect(server));
            }
            finally
            {
                if (!_closed && stepNumber == _stepNumber)
                {
                    Cursor = Cursors.Arrow;
                    _serverStep.ShowChecking(null);
                    SetActionButtonEnabled(true);
                }
            }

            if (_closed)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                    "Sign-in to {0} cancelled while asking how it signs in", server);
                return;
            }
            // Unknown is reported as unreachable and keeps the user on the server step. OAuth goes
            // to the browser step, and every other kind goes to the password panel.
            switch (auth)
            {
                case ServerAuthKind.Unknown:
                    _serverStep.ShowError(string.Format(Messages.LoginServerUnreachable, server.Host));
                    break;
                case ServerAuthKind.OAuth:
                    // Kept so Try Again can restart the client sign-in for the same server.
                    _browserServer = server;
                    _browserStep = new BrowserSignInControl(server.Host);
                    _NextStep(_browserStep);
                    _SignInThroughClient(server);
                    break;
                default:
                    _passwordStep = ServerLoginControl.ForServer(this, server);
                    _NextStep(_passwordStep);
                    break;
            }
        }

        private async void _SignInThroughClient(Uri server)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                "Signing in to {0} through the Braretro client", server);
            _browserStep.ShowWaiting();
            SetActionButtonText("Try Again");
            SetActionButtonEnabled(true);
            // Both are taken before awaiting. A later step change replaces _stepCancel and bumps
            // the counter, but these copies still refer to this attempt.
            var stepNumber = _stepNumber;
            var cancel = _stepCancel.Token;
            ClientSignIn.Result result;
            try
            {
                result = await System.Threading.Tasks.Task.Run(() => ClientSignIn.SignIn(server, cancel));
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from a step change or from closing, so there is nothing to
                // show.
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                    "Sign-in to {0} through the Braretro client cancelled", server);
                return;
            }
            // A result that arrives after closing, or after a retry has started, belongs to no
            // visible step and is dropped.
            if (_closed || stepNumber != _stepNumber)
                return;
            // A missing user name means failure; the error is shown and Try Again stays available.
            if (result.Username == null)
            {
                _browserStep.ShowError(result.Error);
                return;
            }
            _clientCredential = StudioCredential.ForClientSignIn(server, result.Username);
            // Reports success to the caller that opened the window as a dialog.
            DialogResult = true;
            Close();
        }

        private static Uri _ParseServer(string text)
        {
            // Empty or blank input gives null, which the caller shows as a required-server error.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();
            if (!text.StartsWith(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                text = $"{Uri.UriSchemeHttps}{Uri.SchemeDelimiter}{text}";
            }
            // Input that still does not form an absolute URI gives null as well.
            return Uri.TryCreate(text, UriKind.Absolute, out var server) ? server : null;
        }
    }
}
