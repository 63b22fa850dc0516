using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace Braretro.Launcher.UI.Controls.Signin
{
    /// <summary>
    /// Sign-in dialog that allows only one attempt at a time and, unless exit was allowed, hides on
    /// close instead of closing.
    /// </summary>
    public class SigninWindow : DialogWithSpinner
    {
        #region Constructors and state

        string _server;

        /// <summary>
        /// Delegate used to perform the actual sign-in against a server.
        /// </summary>
        public SignInDelegate DoSignIn;

        public bool ShowServerSection { get; set; }
        /// <summary>
        /// True from a successful StartSignIn until either EndSignIn overload resets the flag.
        /// </summary>
        public bool SigningIn { get { return _inProgress != 0; } }

        /// <summary>
        /// Set while a sign-in was started automatically through Signin rather than by the user.
        /// </summary>
        public bool AutoSignIn { get { return _autoSignIn; } }

        /// <summary>
        /// Raised with the credential and remember-me choice before the window is allowed to close.
        /// </summary>
        public event Action<Credential, bool> SignedIn;

        bool _autoSignIn;
        DragManager _dragman;

        /// <summary>
        /// When false, closing the window only minimizes and hides it so it can remain in memory.
        /// </summary>
        bool _canExit;                          

        /// <summary>
        /// Non-zero while a sign-in attempt is in progress. Accessed with interlocked operations.
        /// </summary>
        int _inProgress;

        /// <summary>
        /// We occasionally auto-sign in anonymous but never when asked to not do so
        /// </summary>
        bool _autoSigninAnonymous;

        ExistingUser _loginControl;

        #endregion

        #region IsMinimized property

        /// <summary>
        /// Expose minimize state
        /// </summary>
        public bool IsMinimized
        {
            get { return WindowState == WindowState.Minimized; }
            set
            {
                if (value)
                {
                    // Have to set this before hiding or the window thinks it's still open when restored
                    ShowInTaskbar = true;
                    WindowState = WindowState.Minimized;

                    // This removes us from taskbar
                    ShowInTaskbar = false;
                }
                else
                {
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;   // This restores us to taskbar as expected
                }
            }
        }
        #endregion

        /// <summary>
        /// A null primaryServer falls back to the default server address; empty image URLs keep the
        /// images from the merged styles.
        /// </summary>
        public SigninWindow(bool showServerSection, string primaryServer, bool allowExit, bool autoSigninAnonymous, string headerImageUrl, string logoImageUrl, SignInDelegate doSignIn)
        {
            AllowsTransparency = true;

            Title = Editions.Current.ProductName;
            Icon = Editions.Current.Icon;

            _dragman = new DragManager(this);
            _canExit = allowExit;
            _autoSigninAnonymous = autoSigninAnonymous;

            var windowStyles = new ResourceDictionary();
            windowStyles.Source = new Uri("pack://application:,,,/Braretro.Launcher.UI;component/Controls/Signin/Styles.xaml");
            Resources.MergedDictionaries.Add(windowStyles);

            // Assets
            if (!string.IsNullOrEmpty(headerImageUrl))
            {
                // Remove before Add because Add throws if the key is already in this dictionary.
                Resources.Remove("HeaderImage");
                Resources.Add("HeaderImage", new BitmapImage(new Uri(headerImageUrl)));
            }

            if (!string.IsNullOrEmpty(logoImageUrl))
            {
                Resources.Remove("Logo");
                Resources.Add("Logo", new BitmapImage(new Uri(logoImageUrl)));
            }

            // tweaks to make it look like we're floating without a background
            main.Style = (Style)FindResource("DialogMain");

            // Closing is cancelled while _canExit is false, so Close only minimizes and hides the
            // window.
            Closing += new CancelEventHandler(SigninWindow_Closing);
            DoSignIn            = doSignIn;
            ShowServerSection = showServerSection;

            // Resolved before the login control is built, because Init receives this server.
            _server = primaryServer ?? "https://signin.example";
            _loginControl = new ExistingUser(this);
            _loginControl.Init(_server, null, false, _autoSigninAnonymous);

            // Clears any children before the login control is pushed, so it starts as the only
            // view.
            Reset();
            Push(_loginControl);
        }

        private void SigninWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!_canExit)
            {
                // Minimizes and drops the taskbar entry instead of destroying the window.
                IsMinimized = true;
                e.Cancel    = true;
            }
        }

        public void Reset()
        {
            main.Children.Clear();
        }

        /// <summary>
        /// Marks a sign-in as started. Returns false if one is already in progress.
        /// </summary>
        public bool StartSignIn()
        {
            // Atomically sets 0 to 1; only the caller that saw 0 gets true, so overlapping
            // attempts return false.
            return Interlocked.CompareExchange(ref _inProgress, 1, 0) == 0;
        }

        /// <summary>
        /// Signals that the sign-in attempt has ended without a result and releases the in-progress flag.
        /// </summary>
        public void EndSignIn()
        {
            // Clearing the auto flag before releasing the lock keeps a new attempt from seeing a
            // stale auto flag.
            _autoSignIn = false;
            Interlocked.Exchange(ref _inProgress, 0);
        }

        /// <summary>
        /// Releases the in-progress flag, raises SignedIn and optionally closes the window.
        /// </summary>
        /// <param name="cred">credential obtained by the sign-in</param>
        /// <param name="rememberMe">whether the user asked to be remembered</param>
        /// <param name="exit">whether to close </param>
        public void EndSignIn(Credential cred, bool rememberMe, bool exit)
        {
            // Released before raising SignedIn so a handler may start another sign-in.
            Interlocked.Exchange(ref _inProgress, 0);

            if (SignedIn != null) SignedIn(cred, rememberMe);

            // Once signed in, closing really closes the window, whether or not exit was asked
            // here.
            _canExit = true;
            if (exit) Close();
        }

        /// <summary>
        /// Starts a sign-in with the given values unless one is already in progress.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="isAnonymous"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="ticket"></param>
        /// <param name="rememberMe"></param>
        /// <param name="notifyCallback"></param>
        public void Signin(string server, bool isAnonymous, string user, string password, string ticket, bool rememberMe,
            Action<bool> notifyCallback = null)
        {
            // Bail out if we're already signing in.
            if (!StartSignIn())
            {
                // A second attempt is dropped silently and notifyCallback is never invoked.
                return;
            }

            _loginControl.Init(server, user, isAnonymous, _autoSigninAnonymous);
            // Set only after the in-progress flag is taken; EndSignIn() clears it again.
            _autoSignIn = true;
            // Throws if server is not an absolute URI, after releasing the in-progress flag.
            Uri serverUri;
            try
            {
                serverUri = new Uri(server);
            }
            catch
            {
                EndSignIn();
                throw;
            }
            _loginControl.SignIn(serverUri, user, password, ticket, rememberMe, notifyCallback);
        }

        /// <summary>
        /// Sets the server and user shown in the login control
        /// </summary>
        public void SetUser(string server, string user, bool isAnonymous)
        {
            _loginControl.Init(server, user, isAnonymous, _autoSigninAnonymous);
        }

        public void SetWithErrorMessage(string msg)
        {
            // Only the topmost ExistingUser is used; nothing happens if none is shown.
            var control = _FindTop<ExistingUser>();
            if (control != null) control.ShowError(msg, null);
        }

        public void SetWithRememberMe()
        {
            var control = _FindTop<ExistingUser>();
            if (control != null) control.rememberMe.IsChecked = true;
        }

        private T _FindTop<T>() where T : UIElement
        {
            // Walks from the last child down, so the most recently pushed match wins.
            for (int i = main.Children.Count-1; i >= 0; i--)
            {
                var control = main.Children[i] as T;
                if (control != null) return control;
            }
            return null;
        }

        /// <summary>
        /// Performs a sign-in with a password or a ticket.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="sUser"></param>
        /// <param name="sPassword"></param>
        /// <param name="sTicket"></param>
        /// <param name="fKeepLoggedIn"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onError"></param>
        /// <param name="notifyCallback"></param>
        public delegate void SignInDelegate(Uri server, string sUser, string sPassword, string sTicket, bool fKeepLoggedIn, Action<Credential> onSuccess, Action<Exception> onError, Action<bool> notifyCallback);
    }
}
