using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace TelvoVex.Licensing
{
	/// <summary>
	/// The editions a settings file may name (CommonSettings.Edition, compared by name).
	/// </summary>
	public enum Edition
	{
		Braretro
	}

	/// <summary>
	/// A signed XML licence. The client side only reads and verifies certificates: the signature
	/// (RSA, SHA-1, PKCS#1) must verify against the product's public key, a hex CryptoAPI public-key
	/// blob (CommonSettings.PublicKey). Nothing here signs.
	/// </summary>
	public class LicenseCertificate
	{
		public const string ProductCodeAll = "ALL";

		public string Licensee { get; private set; }
		public string Account { get; private set; }
		public string ProductCode { get; private set; }
		/// <summary>DateTime.MaxValue when the licence does not expire.</summary>
		public DateTime Expiration { get; private set; }
		public bool IsTrial { get; private set; }
		public bool DrmFree { get; private set; }
		public byte[] Signature { get; private set; }

		public bool IsExpired
		{
			get { return Expiration != DateTime.MaxValue && Expiration < DateTime.UtcNow; }
		}

		private LicenseCertificate()
		{
			_Clear();
		}

		public static LicenseCertificate CreateLicenseCert_ClientSide()
		{
			return new LicenseCertificate();
		}

		private void _Clear()
		{
			Licensee = Account = ProductCode = String.Empty;
			Expiration = DateTime.MaxValue;
			IsTrial = DrmFree = false;
			Signature = null;
		}

		/// <summary>
		/// Fills this certificate from its XML text. Text that is no XML or no License element
		/// leaves it empty, which is invalid; throws FormatException on a License element whose
		/// fields are malformed.
		/// </summary>
		public void ReadFromString(string xml)
		{
			_Clear();
			var doc = new XmlDocument { XmlResolver = null };
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException)
			{
				return;
			}
			var root = doc.DocumentElement;
			if (root == null || root.Name != "License")
			{
				return;
			}
			Licensee = _Text(root, "Licensee");
			Account = _Text(root, "Account");
			ProductCode = _Text(root, "ProductCode");
			var expiration = _Text(root, "Expiration");
			Expiration = expiration.Length == 0 ? DateTime.MaxValue :
				DateTime.ParseExact(expiration, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
			IsTrial = _Text(root, "Trial").Length > 0 && XmlConvert.ToBoolean(_Text(root, "Trial"));
			DrmFree = _Text(root, "DrmFree").Length > 0 && XmlConvert.ToBoolean(_Text(root, "DrmFree"));
			var signature = _Text(root, "Signature");
			Signature = signature.Length == 0 ? null : Convert.FromBase64String(signature);
		}

		private static string _Text(XmlElement root, string name)
		{
			var e = root[name];
			return e == null ? String.Empty : e.InnerText.Trim();
		}

		public string ToXmlString(Formatting formatting, string publisher)
		{
			var sw = new StringWriter(CultureInfo.InvariantCulture);
			using (var w = new XmlTextWriter(sw) { Formatting = formatting })
			{
				w.WriteStartElement("License");
				if (!String.IsNullOrEmpty(publisher))
				{
					w.WriteAttributeString("Publisher", publisher);
				}
				w.WriteElementString("Licensee", Licensee);
				w.WriteElementString("Account", Account);
				w.WriteElementString("ProductCode", ProductCode);
				if (Expiration != DateTime.MaxValue)
				{
					w.WriteElementString("Expiration", _Date(Expiration));
				}
				w.WriteElementString("Trial", XmlConvert.ToString(IsTrial));
				w.WriteElementString("DrmFree", XmlConvert.ToString(DrmFree));
				w.WriteElementString("Signature", Signature == null ? String.Empty : Convert.ToBase64String(Signature));
				w.WriteEndElement();
			}
			return sw.ToString();
		}

		private static string _Date(DateTime d)
		{
			return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The bytes the signature covers: every field, one per line, in a fixed order.
		/// </summary>
		public byte[] GetSignedData()
		{
			var text = String.Join("\n", Licensee, Account, ProductCode,
				Expiration == DateTime.MaxValue ? String.Empty : _Date(Expiration),
				XmlConvert.ToString(IsTrial), XmlConvert.ToString(DrmFree));
			return Encoding.UTF8.GetBytes(text);
		}

		/// <summary>
		/// True when the signature verifies against publicKey, the certificate is for productCode
		/// (or for ALL where acceptProductCodeALL) and, where requiresAccount, names an account.
		/// Expiry is checked apart (IsExpired).
		/// </summary>
		public bool IsValid(string productCode, string publicKey, bool acceptProductCodeALL, bool requiresAccount)
		{
			if (Signature == null || String.IsNullOrEmpty(publicKey))
			{
				return false;
			}
			try
			{
				using (var rsa = new RSACryptoServiceProvider())
				{
					rsa.PersistKeyInCsp = false;
					rsa.ImportCspBlob(_FromHex(publicKey));
					if (!rsa.VerifyData(GetSignedData(), new SHA1CryptoServiceProvider(), Signature))
					{
						return false;
					}
				}
			}
			catch (CryptographicException)
			{
				return false;
			}
			catch (FormatException)
			{
				return false;
			}

			bool productOk = String.Equals(ProductCode, productCode, StringComparison.OrdinalIgnoreCase) ||
				(acceptProductCodeALL && String.Equals(ProductCode, ProductCodeAll, StringComparison.OrdinalIgnoreCase));
			if (!productOk)
			{
				return false;
			}
			return !requiresAccount || !String.IsNullOrEmpty(Account);
		}

		private static byte[] _FromHex(string hex)
		{
			hex = hex.Trim();
			if (hex.Length % 2 != 0)
			{
				throw new FormatException("The public key is no hex string.");
			}
			var bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}
			return bytes;
		}
	}
}
