/*
 * Base for WPF login panels hosted in a BaseWindow: subclasses supply the text boxes, panels and
 * buttons through abstract properties and call Initialize, after which Loaded wires the field
 * events and takes over the window's action button. A click validates the input, turns the server
 * text into an absolute URI and hands copies of the inputs to a BackgroundWorker that
 * authenticates. The completed handler either stores the Credential and closes the window with
 * DialogResult true, or records a LoginResult that _DoValidation turns into a message.
 * _loginResult and _denialReason carry state between these steps, and any field edit or focus loss
 * resets the result to Ok.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Braretro.Client.Controls.Properties;
using Braretro.Common.Authentication;
using Braretro.Common.Logging;
using Braretro.Common.Shared;

namespace Braretro.Client.Controls
{
	public abstract class LoginControlBase : UserControl
	{
		/// <summary>
		/// Ok means there is no error to report, not that a login finished; a successful login
		/// comes back as a Credential instead.
		/// </summary>
		protected enum LoginResult
		{
			Ok,
			ServerError,
			BadCredentials,
			InvalidHost
		}

		private class _HostOption
		{
			public _HostOption(string sText, ServiceTopology sHost)
			{
				Text = sText;
				Host = sHost;
			}
			
			public string Text { get; private set; }
			public ServiceTopology Host { get; private set; }

			public override string ToString()
			{
				return Text;
			}
		}

		/// <summary>
		/// Owning window whose action button, cursor and DialogResult this control drives; it stays
		/// null until Initialize runs.
		/// </summary>
		private BaseWindow _parent;
		/// <summary>
		/// Filled from the authenticator's out parameter; when non-empty it replaces the generic
		/// bad-credentials message.
		/// </summary>
		private string _denialReason = string.Empty;
		private LoginControlBase.LoginResult _loginResult;
		/// <summary>
		/// One worker is reused for every attempt; ActionButton_Click checks IsBusy before starting
		/// it again.
		/// </summary>
		private BackgroundWorker _worker = new BackgroundWorker();

		public Credential Credential { get; private set; }

		protected abstract TextBox UsernameTextBox { get; }
		protected abstract PasswordBox PasswordTextBox { get; }
		protected abstract TextBox ServerTextBox { get; }
		protected abstract Panel BraretroNetControlsPanel { get; }
		protected abstract Panel BraretroServerControlsPanel { get; }
		protected abstract Panel CustomLinksPanel { get; }
		protected abstract TextBlock ValidatorTextBlock { get; }
		protected abstract Button CreateBraretroNetAccountButton { get; }
		protected abstract Button ForgotBraretroNetPasswordButton { get; }


		protected LoginControlBase() { }

		/// <summary>
		/// Initialize with some defaults
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="username"></param>
		/// <param name="defaultServer"></param>
		/// <param name="forceBraretroNetServer">When set, the server is displayed read-only and constant; otherwise, the user can change the server</param>
		protected void Initialize(
			BaseWindow parent,
			string username,
			string defaultServer,
			bool forceBraretroNetServer)
		{
			_parent = parent;	// We need this later to get the action button

			Loaded += LoginControlBase_Loaded;

			UsernameTextBox.Text = username;
			// Exactly one of the two panels stays visible; in forced mode the server box is
			// cleared, the case the click handler treats as using its fixed default address.
			if (!forceBraretroNetServer)
			{
				BraretroNetControlsPanel.Visibility = Visibility.Collapsed;
				ServerTextBox.Text = defaultServer;
			}
			else
			{
				BraretroServerControlsPanel.Visibility = Visibility.Collapsed;
				ServerTextBox.Text = null;
			}

			// These handlers are added on each Initialize call, so calling it twice on one
			// instance would run each attempt's handlers twice.
			_worker.DoWork += _worker_DoWork;
			_worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
		}

		/// <summary>
		/// Field events and the action button are wired here, after Initialize has set _parent; the
		/// first _DoValidation(false) sets the button's enabled state without showing a message.
		/// </summary>
		void LoginControlBase_Loaded(object sender, RoutedEventArgs e)
		{
			UsernameTextBox.LostFocus += Generic_LostFocus;
			UsernameTextBox.TextChanged += Generic_TextChanged;

			PasswordTextBox.GotFocus += PasswordTextBox_GotFocus;
			PasswordTextBox.LostFocus += Generic_LostFocus;
			PasswordTextBox.PasswordChanged += PasswordTextBox_PasswordChanged;

			ServerTextBox.LostFocus += Generic_LostFocus;
			ServerTextBox.TextChanged += Generic_TextChanged;

			CreateBraretroNetAccountButton.Click += CreateBraretroNetAccountButton_Click;
			ForgotBraretroNetPasswordButton.Click += ForgotBraretroNetPasswordButton_Click;

			_parent.SetActionButtonText(Properties.Resources.LoginFormLoginText);
			_parent.SetActionButtonHandler(ActionButton_Click);
			_parent.SetActionButtonDefault();

			_DoValidation(false);

			// Focus goes to the first field still needing input: the username if it is blank,
			// otherwise the password.
			if (string.IsNullOrEmpty(UsernameTextBox.Text))
			{
				UsernameTextBox.Focus();
			}
			else
			{
				PasswordTextBox.Focus();
			}
		}

		/// <summary>
		/// Any change of visual parent detaches ActionButton_Click from the window's action button,
		/// so a removed control stops answering it; Loaded attaches it again.
		/// </summary>
		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			if (_parent != null)
			{
				_parent.RemoveActionButtonHandler(ActionButton_Click);
			}

			base.OnVisualParentChanged(oldParent);
		}

		/// <summary>
		/// This is where the real work is done
		/// 
		/// These are all placed on a background thread because the authenticate 
		/// parts of these calls are possibly unbounded in duration dependent on the
		/// speed of the network, DNS servers, SSL certs, firewalls, and so on
		/// </summary>
		private void _worker_DoWork(object sender, DoWorkEventArgs e)
		{
			// args holds copies taken on the UI thread, so no control is read from this worker
			// thread.
			var args = e.Argument as LoginArgs;

			try
			{
				// A null credential means the server refused the login, with its reason written to
				// _denialReason for _DoValidation; any exception is logged and reported as
				// ServerError.
				var credential = Braretro.Common.Shared.Util.Authenticate(ServiceTopology.GetTopologyFromDomain(args.Server), args.User, args.Password, args.RememberMe, string.Empty, out _denialReason);

				if (credential != null)
				{
					e.Result = credential;
				}
				else
				{
					e.Result = LoginResult.BadCredentials;
				}
			}
			catch (Exception ex)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while attempting login for {0}: {1}", args.User, ex);
				e.Result = LoginResult.ServerError;
			}
		}

		/// <summary>
		/// The background work completed
		/// </summary>
		private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Runs back on the UI thread, so the cursor and button are restored here whatever the
			// outcome.
			_parent.Cursor = Cursors.Arrow;
			_parent.SetActionButtonEnabled(true);

			var credential = e.Result as Credential;
			if (credential != null)
			{
				Credential = credential;
				_parent.DialogResult = true;
				_parent.Close();
			}
			else
			{
				// Unboxes the enum written by DoWork; a result of any other type leaves
				// _loginResult unchanged.
				LoginResult? result = e.Result as LoginResult?;

				if (result.HasValue)
				{
					_loginResult = result.Value;
				}

				// Passing true shows the chosen message and, since it is non-empty, keeps the
				// action button disabled until a field changes.
				_DoValidation(true);
			}
		}

		/// <summary>
		/// Returns whether a login may start: username and password both non-empty and no message
		/// for _loginResult. Example: after BadCredentials a message exists, so it returns false
		/// and disables the button even with both fields filled.
		/// </summary>
		private bool _DoValidation(bool showValidatorsIf)
		{
			bool filledIn =
				UsernameTextBox.Text.Length > 0 &&
				PasswordTextBox.Password.Length > 0;

			// Only these two results keep a visible validator in place when showValidatorsIf is
			// false; a ServerError message is hidden in that case.
			bool displayValidator =
				_loginResult == LoginResult.BadCredentials ||
				_loginResult == LoginResult.InvalidHost;

			string newMessage = string.Empty;

			switch (_loginResult)
			{
				case LoginResult.BadCredentials:
					if (string.IsNullOrEmpty(_denialReason))
					{
						newMessage = string.Format(Properties.Resources.LoginAcctValidatorBadCredentialsFormat, Properties.Resources.UsernameText);
					}
					else
					{
						newMessage = _denialReason;
					}
					break;

				case LoginResult.InvalidHost:
					newMessage = Properties.Resources.LoginAcctValidatorBadHost;
					break;

				case LoginResult.ServerError:
					newMessage = Properties.Resources.LoginAcctValidatorInternalError;
					break;

				case LoginResult.Ok:
					break;

				default:
					throw new ArgumentException("Unknown login result");
			}

			bool hasMessage = !string.IsNullOrEmpty(newMessage);

			// With showValidatorsIf false, a message already shown for BadCredentials or
			// InvalidHost stays visible but its text is not refreshed.
			if (showValidatorsIf && hasMessage)
			{
				ValidatorTextBlock.Visibility = Visibility.Visible;
				ValidatorTextBlock.Text = newMessage;
			}
			else if (!displayValidator)
			{
				ValidatorTextBlock.Visibility = Visibility.Collapsed;
			}

			bool newActionButtonEnabled = !hasMessage && filledIn;
			if (_parent != null)
			{
				_parent.SetActionButtonEnabled(newActionButtonEnabled);
			}

			return newActionButtonEnabled;
		}

		/// <summary>
		///   Recheck the validation status to decide if we should enable the button.
		///   
		///   Do this whenever the fields are changed.
		/// </summary>
		private void _ResetValidation()
		{
			// Clear the previous value so the "ok, enter credential" message
			// will be presented on a login change.
			_loginResult = LoginResult.Ok;
			_DoValidation(true);
		}

		public void AddLinkButton(string text, Action clickHandler)
		{
			var button = new Button()
			{
				Content = text.ToUpper(),
			};

			// clickHandler is called with no arguments on each click; FindResource throws if
			// SecondaryButtonStyle cannot be found from this control upward.
			button.Click += (s, e) => clickHandler();
			button.Style = (Style)this.FindResource("SecondaryButtonStyle");
			CustomLinksPanel.Children.Add(button);
		}

		void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			// A click while an attempt is still running is marked handled and ignored.
			if (_worker.IsBusy)
			{
				e.Handled = true;
				return;
			}

			if (_DoValidation(true))
			{
				// Copy the values in so we don't worry about access conflicts when changing server URL below.
				string user = UsernameTextBox.Text;
				string pw = PasswordTextBox.Password;
				string server = ServerTextBox.Text.Trim();

				Uri uriServer;
				if (!string.IsNullOrEmpty(server))
				{
					if (!server.StartsWith(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
						!server.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
					{
						server = Uri.UriSchemeHttps + Uri.SchemeDelimiter + server;
						ServerTextBox.Text = server;
					}

					// An unparsable address sets InvalidHost and shows its message without
					// starting the worker.
					if (!Uri.TryCreate(server, UriKind.Absolute, out uriServer))
					{
						_loginResult = LoginResult.InvalidHost;
						_DoValidation(true);
						e.Handled = true;
						return;
					}
				}
				else
				{
					// An empty server box falls back to this fixed address.
					uriServer = new Uri("https://portal.example");
				}

				_parent.Cursor = Cursors.Wait;
				// The button is disabled while the worker runs, and the busy check above keeps a
				// second RunWorkerAsync from starting on a busy worker.
				_parent.SetActionButtonEnabled(false);
				_worker.RunWorkerAsync(new LoginArgs(uriServer, user, pw, null, true));
			}
			
			e.Handled = true;
		}

		private void Generic_LostFocus(object sender, RoutedEventArgs e)
		{
			_ResetValidation();
		}

		private void Generic_TextChanged(object sender, TextChangedEventArgs e)
		{
			_ResetValidation();
		}

		private void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			_ResetValidation();
		}

		/// <summary>
		/// Selecting everything on focus makes new typing replace the stored password.
		/// </summary>
		private void PasswordTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			PasswordBox pwb = (PasswordBox)sender;
			pwb.SelectAll();
		}

		/// <summary>
		/// Both account links open fixed addresses through Util.OpenUrl, whatever server was
		/// entered.
		/// </summary>
		private void ForgotBraretroNetPasswordButton_Click(object sender, RoutedEventArgs e)
		{
			Util.OpenUrl("http://portal.example/password-reset/");
		}

		private void CreateBraretroNetAccountButton_Click(object sender, RoutedEventArgs e)
		{
			Util.OpenUrl("http://portal.example/signup/");
		}
	}
}
