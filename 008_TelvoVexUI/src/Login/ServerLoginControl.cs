/*
 * Shows a modal sign-in window around ServerLoginControl and hands back the credential it
 * collects. ServerLoginControl supplies its named XAML elements to the shared logic in
 * LoginControlBase through overridden properties. ForServer builds one for a server that has
 * already been chosen.
 */
namespace TelvoVex.UI.Login
{
	using System.Windows;
	using System.Windows.Controls;
	using TelvoVex.UI.Controls;
	using Braretro.Client.Controls;

	public static class LoginDialog
	{
		/// <summary>
		/// Returns true, with the control's credential, only when the window closes with a true
		/// result. Otherwise credential stays null and the result is false, so the nullable result
		/// is always true or false.
		/// </summary>
		public static bool? Show(TelvoVex.UI.Controls.WindowOrForm owner, string defaultServer, bool forceBraretroNetServer, out Braretro.Common.Shared.Credential credential)
		{
			credential = null;
			bool ret = false;
			ServerLoginControl ctl = null;
			// Dispatcher.Invoke runs the window on the UI thread and blocks until the dialog
			// closes, so ret and ctl are set before they are read below.
			Application.Current.Dispatcher.Invoke(() =>
				{
					if(null == owner)
					{
						// Without an owner, the application's main window is used; the cast
						// requires it to be a WindowOrForm.
						owner = (TelvoVex.UI.Controls.WindowOrForm)Application.Current.MainWindow;
					}
					WindowBase window = new WindowBase((string)null, "Sign In", true, true, false);
					owner.SetChildOwner(window);
					ctl = new ServerLoginControl(window, null, defaultServer, forceBraretroNetServer);
					window.Child = ctl;
					ret = ((Window)window).ShowDialog().GetValueOrDefault(false);
				});
			if(ret)
			{
				credential = ctl.Credential;
			}
			return ret;
		}
	}

	/// <summary>
	/// Interaction logic for ServerLoginControl.xaml
	/// </summary>
	public partial class ServerLoginControl : LoginControlBase
	{
		/// <summary>
		/// Each override hands the base class one element from the XAML markup.
		/// </summary>
		protected override TextBox UsernameTextBox
		{
			get
			{
				return this.user;
			}
		}
		protected override PasswordBox PasswordTextBox
		{
			get
			{
				return this.password;
			}
		}
		protected override TextBox ServerTextBox
		{
			get
			{
				return this.server;
			}
		}
		protected override Panel BraretroNetControlsPanel
		{
			get
			{
				return this.braretroNetControls;
			}
		}
		protected override Panel BraretroServerControlsPanel
		{
			get
			{
				return this.serverControls;
			}
		}
		protected override TextBlock ValidatorTextBlock
		{
			get
			{
				return this.validator;
			}
		}
		protected override Panel CustomLinksPanel
		{
			get
			{
				return this.customLinks;
			}
		}
		protected override Button CreateBraretroNetAccountButton
		{
			get
			{
				return this.createButton;
			}
		}
		protected override Button ForgotBraretroNetPasswordButton
		{
			get
			{
				return this.forgotButton;
			}
		}

		public ServerLoginControl(BaseWindow parent, string username, string defaultServer, bool forceBraretroNetServer)
		{
			// InitializeComponent must come first, because Initialize reaches the elements through
			// the properties above.
			this.InitializeComponent();
			this.Initialize(parent, username, defaultServer, forceBraretroNetServer);
		}

		/// <summary>
		/// The user name and password step for a server already chosen: signs in to that server.
		/// </summary>
		public static ServerLoginControl ForServer(BaseWindow parent, System.Uri server)
		{
			// The server's absolute URI becomes the default server, and the network server is not
			// forced.
			return new ServerLoginControl(parent, null, server.AbsoluteUri, false);
		}
	}
}
