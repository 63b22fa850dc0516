using Braretro.Common.Authentication;
using Braretro.Common.Logging;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Braretro.Launcher.UI.Controls.Signin
{
    /// <summary>
    /// This dialog is shown when a product must have a SAML 2.0 login with a browser
    /// </summary>
    public class SamlLoginWindow : Dialog
    {
        readonly DragManager _dragman;
        readonly SamlLoginControl _ctl;

        /// <summary>
        /// Turns off transparency, since with it the browser content cannot load.
        /// </summary>
        public SamlLoginWindow() : base()
        {
            // This must be turned off for a SAML login popup, or it can't load HTML content :(
            if (AllowsTransparency)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Information, "AllowsTransparency must be disabled for SAML login");
                AllowsTransparency = false;
            }

            _dragman = new DragManager(this);
        }

        /// <summary>
        /// Assets passed as null leave the default header and logo in place.
        /// </summary>
        public SamlLoginWindow(Uri portal, BitmapImage headerImage, BitmapImage logoImage) : this()
        {
            // Apply assets
            if (headerImage != null)
            {
                Resources["HeaderImage"] = headerImage;
            }

            if (logoImage != null)
            {
                Resources["Logo"] = logoImage;
            }

            _ctl = new SamlLoginControl(portal);
            main.Children.Add(_ctl);
        }

        /// <summary>
        /// These read the control's results and are only meaningful after the dialog has closed.
        /// </summary>
        public string Username { get { return _ctl.Username; } }
        public string Ticket { get { return _ctl.Ticket; } }
        public SamlLoginResult LoginResult { get { return _ctl.LoginResult; } }

        /// <summary>
        /// Blocks until the dialog closes and returns true only when both user name and ticket are
        /// non-empty.
        /// </summary>
        public static bool Show(Uri portal,
                                BitmapImage headerImage,
                                BitmapImage logoImage,
                                out string username,
                                out string ticket)
        {

            // Show dialog
            var wnd = new SamlLoginWindow(portal, headerImage, logoImage);
            wnd.ShowDialog();

            // Give back the value collected.
            username = wnd.Username;
            ticket = wnd.Ticket;

            // Determine success based on values.
            return !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(ticket);
        }
    }
}
