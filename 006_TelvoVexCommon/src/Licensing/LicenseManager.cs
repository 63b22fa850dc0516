using System;
using System.Xml;
using Braretro.Common.Shared;
using PelvaZa.Config;
using TelvoVex.Licensing;

namespace TelvoVex.Common
{
	/// <summary>
	/// The studio's licence state: a licence certificate (kept through Persistence) or a signed-in
	/// account. Paid, trial and DRM-free states come only from a certificate that verifies against
	/// CommonSettings.PublicKey for CommonSettings.ProductCode; an account alone licenses nothing.
	/// </summary>
	public static class LicenseManager
	{
		private const string c_CertificateValue = "LicenseCertificate";
		private const string c_AccountValue = "LicenseAccount";

		private static readonly object s_lock = new object();
		private static bool s_loaded;
		private static LicenseCertificate s_certificate;
		private static Credential s_account;

		private static void _LoadIf()
		{
			lock (s_lock)
			{
				if (s_loaded)
				{
					return;
				}
				s_loaded = true;
				try
				{
					var xml = Persistence.GetValue(c_CertificateValue);
					if (!String.IsNullOrEmpty(xml))
					{
						var cert = LicenseCertificate.CreateLicenseCert_ClientSide();
						cert.ReadFromString(xml);
						s_certificate = cert;
					}
				}
				catch (Exception)
				{
					s_certificate = null;
				}
				try
				{
					var account = Persistence.GetValue(c_AccountValue);
					s_account = String.IsNullOrEmpty(account) ? null : Credential.Parse(account);
				}
				catch (Exception)
				{
					s_account = null;
				}
			}
		}

		public static LicenseCertificate GetLicenseCertificate()
		{
			_LoadIf();
			return s_certificate;
		}

		public static bool HasLicenseCertificate()
		{
			return GetLicenseCertificate() != null;
		}

		/// <summary>
		/// Installs the certificate (null removes it); persist also stores it for later runs.
		/// </summary>
		public static void SetLicenseCertificate(LicenseCertificate certificate, bool persist)
		{
			_LoadIf();
			s_certificate = certificate;
			if (persist)
			{
				Persistence.SetValue(c_CertificateValue, certificate == null ? String.Empty : certificate.ToXmlString(Formatting.None, null));
			}
		}

		/// <summary>
		/// Records the account the user signed in with for licensing, and stores it.
		/// </summary>
		public static void SetAccount(StudioCredential account)
		{
			_LoadIf();
			s_account = account;
			Persistence.SetValue(c_AccountValue, account == null ? String.Empty : account.ToString());
		}

		public static string GetAccountName()
		{
			_LoadIf();
			return s_account == null ? null : s_account.Username;
		}

		public static Uri GetAccountServer()
		{
			_LoadIf();
			return s_account == null || s_account.Server == null ? null : s_account.Server.Domain;
		}

		/// <summary>
		/// The installed certificate when it verifies for this product, else null.
		/// </summary>
		private static LicenseCertificate _ValidCertificate()
		{
			var cert = GetLicenseCertificate();
			if (cert == null || !cert.IsValid(CommonSettings.ProductCode, CommonSettings.PublicKey, CommonSettings.AcceptProductCodeALL, CommonSettings.RequiresAccount))
			{
				return null;
			}
			return cert;
		}

		private static LicenseCertificate _ActiveCertificate()
		{
			var cert = _ValidCertificate();
			return cert == null || cert.IsExpired ? null : cert;
		}

		/// <summary>A valid, unexpired certificate that is no trial.</summary>
		public static bool IsPaid
		{
			get
			{
				var cert = _ActiveCertificate();
				return cert != null && !cert.IsTrial;
			}
		}

		/// <summary>A valid trial certificate, expired or not.</summary>
		public static bool IsTrial
		{
			get
			{
				var cert = _ValidCertificate();
				return cert != null && cert.IsTrial;
			}
		}

		/// <summary>A valid certificate whose expiry date has passed.</summary>
		public static bool IsExpired
		{
			get
			{
				var cert = _ValidCertificate();
				return cert != null && cert.IsExpired;
			}
		}

		/// <summary>A valid, unexpired certificate of any kind.</summary>
		public static bool IsActive
		{
			get { return _ActiveCertificate() != null; }
		}

		public static bool DrmFree
		{
			get
			{
				var cert = _ActiveCertificate();
				return cert != null && !cert.IsTrial && cert.DrmFree;
			}
		}

		public static string Account
		{
			get
			{
				var cert = _ValidCertificate();
				if (cert != null && !String.IsNullOrEmpty(cert.Account))
				{
					return cert.Account;
				}
				return GetAccountName() ?? String.Empty;
			}
		}

		public static string LicenseeName
		{
			get
			{
				var cert = _ValidCertificate();
				return cert == null ? String.Empty : cert.Licensee;
			}
		}

		/// <summary>
		/// Outputs built under a trial expire with the trial; otherwise DateTime.MaxValue.
		/// </summary>
		public static DateTime ExpirationDateOutputs
		{
			get
			{
				var cert = _ValidCertificate();
				return cert != null && cert.IsTrial ? cert.Expiration : DateTime.MaxValue;
			}
		}

		public static int ExpirationDateOutputsWarningDays
		{
			get { return 14; }
		}

		/// <summary>
		/// The latest expiry an output may be given: the licence's output expiry, or no timebomb.
		/// </summary>
		public static DateTime MaxExpirationDate
		{
			get
			{
				var outputs = ExpirationDateOutputs;
				return outputs == DateTime.MaxValue ? TimebombConfig.NoTimebombDate : outputs;
			}
		}
	}
}
