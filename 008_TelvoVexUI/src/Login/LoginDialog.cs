/*
 * Shows a modal sign-in window holding a ServerLoginControl on an STA thread. It returns true with
 * the control's Credential when the window closes with a true result; otherwise it returns false
 * and credential stays null.
 */
using System.Windows;

using Braretro.Common.Shared;

namespace TelvoVex.UI.Login
{
    public static class LoginDialog
    {
        public static bool? Show(Window owner, string defaultServer, bool forceBraretroNetServer, out Credential credential)
        {
            credential = null;
            bool ret = false;
            ServerLoginControl ctl = null;
            Client.Controls.Util.EnsureOnSTAThread(() =>
            {
                var window = new Controls.WindowBase(null, "Sign In", true, true, false);
                window.Owner = owner;
                ctl = new ServerLoginControl(window, null, defaultServer, forceBraretroNetServer);
                window.Child = ctl;
                ret = window.ShowDialog().GetValueOrDefault(false);
            });
            if (ret)
            {
                credential = ctl.Credential;
            }
            return ret;
        }
    }
}
