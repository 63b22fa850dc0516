using System.Windows.Controls;

namespace Braretro.Client.Controls
{
	/// <summary>
	/// Sign-in panel for an existing account, shown by LoginDialog in a BrandedDialog.
	/// </summary>
	public partial class ExistingAccountControl : LoginControlBase
	{
		/// <summary>
		/// The named XAML elements handed to the base class.
		/// </summary>
		protected override TextBox UsernameTextBox { get { return user; } }
		protected override PasswordBox PasswordTextBox { get { return password; } }
		protected override TextBox ServerTextBox { get { return server; } }
		protected override Panel BraretroNetControlsPanel { get { return braretroNetControls; } }
		protected override Panel BraretroServerControlsPanel { get { return serverControls; } }
		protected override Panel CustomLinksPanel { get { return customLinks; } }
		protected override TextBlock ValidatorTextBlock { get { return validator; } }
		protected override Button CreateBraretroNetAccountButton { get { return createButton; } }
		protected override Button ForgotBraretroNetPasswordButton { get { return forgotButton; } }

		public ExistingAccountControl(BaseWindow parent, string username, string defaultServer, bool forceBraretroNetServer)
		{
			// Runs first: the properties above return the fields it sets.
			InitializeComponent();
			Initialize(parent, username, defaultServer, forceBraretroNetServer);
		}
	}
}
