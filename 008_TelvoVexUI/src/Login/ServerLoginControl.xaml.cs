using System.Windows.Controls;

using Braretro.Client.Controls;
using TelvoVex.Common;

namespace TelvoVex.UI.Login
{
    /// <summary>
    /// Interaction logic for ServerLoginControl.xaml
    /// </summary>
    public partial class ServerLoginControl : LoginControlBase
    {
        /// <summary>
        /// Inject the controls from the XAML into the base class
        /// </summary>
        protected override TextBox UsernameTextBox { get { return user; } }
        protected override PasswordBox PasswordTextBox { get { return password; } }
        protected override TextBox ServerTextBox { get { return server; } }
        protected override Panel BraretroNetControlsPanel { get { return braretroNetControls; } }
        protected override Panel BraretroServerControlsPanel { get { return serverControls; } }
        protected override TextBlock ValidatorTextBlock { get { return validator; } }
        protected override Panel CustomLinksPanel { get { return customLinks; } }
        protected override Button CreateBraretroNetAccountButton { get { return createButton; } }
        protected override Button ForgotBraretroNetPasswordButton { get { return forgotButton; } }

        public ServerLoginControl(BaseWindow parent, string username, string defaultServer, bool forceBraretroNetServer)
        {
            // Must run before Initialize, because the overridden control properties return these
            // XAML fields. LoginDialog passes a null username.
            InitializeComponent();

            // Defer to the base class to handle the login logic and UI
            Initialize(parent, username, defaultServer, forceBraretroNetServer);
        }
    }
}
