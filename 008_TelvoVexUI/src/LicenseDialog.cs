/*
 * Shows a WPF dialog where the user either enters a license certificate or, when a feature flag
 * allows it, signs in to an account. Whichever was given is saved through LicenseManager. Both
 * controls live in one window, and their link buttons swap the window's Child between them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Braretro.Client.Controls;
using PelvaZa.Config;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Login;

namespace TelvoVex.UI
{
	public class LicenseDialog
	{
		WindowBase _dlg;
		LicenseControl _licenseCtl;
		ServerLoginControl _loginCtl;

		/// <summary>
		/// The dialog runs inside Util.EnsureOnSTAThread, and its result leaves through the
		/// captured ret. A certificate wins over a login credential. The login is remembered only
		/// when no one is logged in yet, and the app GUI is refreshed only when app is not null.
		/// </summary>
		public static bool Show(Window owner, IConfigApp app)
		{
			bool ret = false;
			Braretro.Client.Controls.Util.EnsureOnSTAThread(() =>
			{
				LicenseDialog dlg = new LicenseDialog(owner, FeatureFlags.AcceptBraretroAccountForLicense());
				ret = dlg.ShowDialog();
				if (ret)
				{
					if (null != dlg._licenseCtl.LicenseCertificate)
					{
						LicenseManager.SetLicenseCertificate(dlg._licenseCtl.LicenseCertificate, true);
					}
					else if (null != dlg._loginCtl.Credential)
					{
						StudioCredential creds = new StudioCredential(dlg._loginCtl.Credential);
						LicenseManager.SetAccount(creds);
						if (!LoginManager.IsLoggedIn)
							LoginManager.Remember(creds);
					}
					if (null != app)
						app.RefreshGuiState();
				}
			});
			return ret;
		}

		LicenseDialog(Window owner, bool allowBraretroLogin)
		{
			_dlg = new WindowBase(null, "License", true, true, false);
			_dlg.Owner = owner;
			Control ctl = _licenseCtl = new LicenseControl(_dlg, LicenseManager.GetLicenseCertificate(),
					CommonSettings.ProductCode, CommonSettings.PublicKey, AppSettings.Publisher,
					allowBraretroLogin ? _LicenseBraretroLoginButtonClick : null as Action);
			if (allowBraretroLogin)
			{
				_loginCtl = new ServerLoginControl(_dlg, LicenseManager.GetAccountName(), "https://hub.example", true);
				_loginCtl.AddLinkButton("Enter license certificate", _LoginEnterLicenseButtonClick);
				// With login allowed, the dialog opens on the certificate view when a certificate
				// is already stored, and on the login view otherwise.
				ctl = LicenseManager.HasLicenseCertificate() ? _licenseCtl : _loginCtl as Control;
			}
			_dlg.Child = ctl;
		}

		public bool ShowDialog()
		{
			bool? ret = _dlg.ShowDialog();
			// A null result from the window counts as not accepted.
			return ret.HasValue && ret.Value;
		}

		void _LicenseBraretroLoginButtonClick()
		{
			_dlg.Child = _loginCtl;
		}

		void _LoginEnterLicenseButtonClick()
		{
			_dlg.Child = _licenseCtl;
		}
	}
}
