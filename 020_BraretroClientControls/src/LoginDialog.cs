using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Launcher.UI.Controls.Signin;

namespace Braretro.Client.Controls
{
	public static class LoginDialog
	{
		/// <summary>
		///   Show the login dialog
		/// </summary>
		/// <remarks>
		///   Can be invoked on any thread including background worker threads (this routine will
		///   handle marshaling to the UI thread).
		/// </remarks>
		/// <param name="forceBraretroNetServer">When set, the server is displayed read-only and constant; otherwise, the user can change the server</param>
		public static bool? Show(
			WindowOrForm owner,
			string defaultServer,
			bool forceBraretroNetServer,
			out Credential credential)
		{
			// Stays null unless the dialog returns true.
			credential = null;

			bool ret = false;
			ExistingAccountControl control = null;
			Util.EnsureOnSTAThread(() =>
			{
				BrandedDialog dlg = new BrandedDialog(owner);
				control = new ExistingAccountControl(dlg, null, defaultServer, forceBraretroNetServer);
				dlg.SetPanelControl(control);
				// A null dialog result counts as false, so this method only ever returns true or
				// false.
				ret = dlg.ShowDialog() ?? false;
			});

			if (ret)
			{
				credential = control.Credential;
			}

			return ret;
		}
		/// <summary>
		/// Shows a modal sign-in window. The outcome is delivered only through onSignedIn. A
		/// non-empty errorMsg is displayed when the window opens.
		/// </summary>
		public static void ShowConsoleLogin(string server, System.Action<Credential, bool> onSignedIn, string errorMsg = null, bool defaultRememberMe = false)
		{
			var backgroundUrl = "pack://application:,,,/Braretro.Client.Controls;component/Resources/Images/HeaderBackground.png";
			var iconUrl = "pack://application:,,,/Braretro.Client.Controls;component/Resources/Images/Logo-Normal.png";
			var allowChangingServer = true;
			var window = new SigninWindow(allowChangingServer, server, true, false, backgroundUrl, iconUrl, SigninWorker.DoSignIn);

			window.SignedIn += onSignedIn;

			if (!string.IsNullOrEmpty(errorMsg))
			{
				window.SetWithErrorMessage(errorMsg);
			}

			if (defaultRememberMe)
			{
				window.SetWithRememberMe();
			}

			window.ShowDialog();
		}
	}
}
