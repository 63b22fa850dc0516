/*
 * Holds configuration values and license details behind static accessors that forward to virtual
 * members of one shared instance, so a subclass installed through SetAppSettings changes what
 * every static call returns. Settings parsing extends the base reader with one extra element
 * holding a hexadecimal branding color.
 */
namespace PelvaZa.Config
{
	using System;
	using System.Xml;

	using Braretro.Common.Utility;
	using System.Globalization;

	public class ConfigSettings : Braretro.Common.Utility.AppSettings
	{
		/// <summary>
		/// Replaces the shared instance and registers the same object with the base class; static
		/// calls made before this read the default instance.
		/// </summary>
		public static new void SetAppSettings (ConfigSettings ver)
		{
			_this=ver;
			Braretro.Common.Utility.AppSettings.SetAppSettings (_this);
		}
		uint _uiBrandingTextColor;

		public new static uint BrandingTextColor
		{
			get{ return _this.BrandingTextColorImpl; }
		}

		protected virtual uint BrandingTextColorImpl
		{
			get{ return _uiBrandingTextColor; }
		}

		public static void GetLicenseInfo (out string account, out string licensee, out bool isTrial, out DateTime expiration, out int expirationWarningDays)
		{
			_this.GetLicenseInfoImpl (out account, out licensee, out isTrial, out expiration, out expirationWarningDays);
		}

		/// <summary>
		/// Defaults when not overridden: empty account and licensee, not a trial, no expiration
		/// (DateTime.MaxValue) and a 14-day warning window.
		/// </summary>
		protected virtual void GetLicenseInfoImpl (out string account, out string licensee, out bool isTrial, out DateTime expiration, out int expirationWarningDays)
		{
			account			= String.Empty;
			licensee		= String.Empty;
			isTrial			= false;
			expiration		= DateTime.MaxValue;
			expirationWarningDays = 14;
		}

		public static DateTime ExpirationDateOutputs
		{
			get {
				string account, licensee;
				bool isTrial;
				DateTime expiration=DateTime.MaxValue;
				int expirationWarningDays; // to get signature correct

				_this.GetLicenseInfoImpl (out account, out licensee, out isTrial, out expiration, out expirationWarningDays);
				return expiration;
			}
		}

		/// <summary>
		/// The base class gets the element first; only if it declines is BrandingTextColor tried,
		/// and any other name returns false. The text is parsed as bare hex, so "FF8000" gives
		/// 16744448, while a "0x" prefix makes uint.Parse throw.
		/// </summary>
		protected override bool OnSetting (XmlTextReader reader)
		{
			if (!base.OnSetting (reader)) {

                #region Branding settings

                if (reader.Name == "BrandingTextColor") {
					_uiBrandingTextColor = uint.Parse (reader.ReadElementContentAsString ().Trim(), NumberStyles.HexNumber);
				}
				else return false;

				#endregion
			}
			return true;
		}

		public ConfigSettings()
		{
		}

		static ConfigSettings _this = new ConfigSettings();
	}
}
