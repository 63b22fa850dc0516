/*
 * Returns a StudioCredential, reusing the one LoginManager already holds, or else prompting with
 * the login dialog and remembering what was entered.
 */
using System;
using System.Windows;
using Braretro.Client.Controls;
using Braretro.Common.Shared;
using TelvoVex.Common;
using TelvoVex.UI.Login;

namespace TelvoVex.UI
{
	public static class LoginControl
	{
		public static StudioCredential TryGetLogin(Controls.WindowOrForm windowOwner, String defaultServer = null)
		{
			StudioCredential creds = LoginManager.GetCredentials();
			if (null == creds)
			{
				// Without an explicit server, the dialog is pre-filled with the licensed account's
				// server, or with null when there is none.
				if (defaultServer == null)
				{
					var account = LicenseManager.GetAccountServer();
					defaultServer = null == account ? null : account.AbsoluteUri;	// try to use custom server
				}
				
				Credential trust;
				Login.LoginDialog.Show(windowOwner, defaultServer, false, out trust);
				if (null == trust)	// User cancelled dialog box
					return null;

				creds = new StudioCredential(trust);
				LoginManager.Remember(creds);
			}
			return creds;
		}

		/// <summary>
		/// Prompts for a login against the fixed hub server until it succeeds. After each failure a
		/// message box asks again, and choosing Cancel there returns null.
		/// </summary>
		public static StudioCredential TryGetHubLoginRetry(Controls.WindowOrForm windowOwner)
		{
			do
			{
				StudioCredential creds = TryGetLogin(windowOwner, "https://hub.example");
				if (creds != null)
					return creds;
			}
			while (System.Windows.MessageBoxResult.Cancel !=
				System.Windows.MessageBox.Show(windowOwner, Messages.HubLoginRequired, CommonSettings.ProductNameFlavored, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation));
			return null;
		}
	}
}
