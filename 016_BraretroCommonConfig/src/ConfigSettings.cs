/*
 * Holds configuration values behind static accessors that forward to one replaceable instance, so
 * a derived class installed through SetAppSettings can override the protected virtual Impl
 * members. OnSetting reads settings from XML: it offers each element to the base AppSettings first
 * and handles BrandingTextColor itself. License details come from GetLicenseInfoImpl, whose
 * defaults describe a non-trial license that never expires.
 */
using System;
using System.Xml;

using Braretro.Common.Logging;
using Braretro.Common.Utility;

using Exception = System.Exception;



namespace Braretro.Common.Config
{
    public class ConfigSettings : AppSettings
    {
        public ConfigSettings() { }
        /// <summary>
        /// Default instance used until SetAppSettings replaces it; every static accessor in this
        /// class reads through this field.
        /// </summary>
        static private ConfigSettings _this = new ConfigSettings();

        public static void SetAppSettings(ConfigSettings ver)
        {
            // Both this class's field and the base class registration are updated, so the two sets
            // of static accessors see the same object.
            _this = ver;
            AppSettings.SetAppSettings(_this);
        }

        private uint _uiBrandingTextColor = 0;

        public static uint BrandingTextColor
        {
            get { return _this.BrandingTextColorImpl; }
        }

        protected virtual uint BrandingTextColorImpl
        {
            get { return _uiBrandingTextColor; }
        }

        public static void GetLicenseInfo(out string account, out string licensee, out bool isTrial, out DateTime expiration, out int expirationWarningDays)
        {
            _this.GetLicenseInfoImpl(out account, out licensee, out isTrial, out expiration, out expirationWarningDays);
        }
        protected virtual void GetLicenseInfoImpl(out string account, out string licensee, out bool isTrial, out DateTime expiration, out int expirationWarningDays)
        {
            account = String.Empty;
            licensee = String.Empty;
            isTrial = false;
            expiration = DateTime.MaxValue;
            // Defaults are an empty account and licensee, not a trial, expiry at DateTime.MaxValue
            // so no expiry date is ever reached, and a 14-day warning window.
            expirationWarningDays = 14;
        }

        public static DateTime ExpirationDateOutputs
        {
            get
            {
                string account, licensee; bool isTrial; DateTime expiration = DateTime.MaxValue; int expirationWarningDays;
                // Calls the virtual Impl directly and keeps only the expiration, so a derived
                // override decides the value.
                _this.GetLicenseInfoImpl(out account, out licensee, out isTrial, out expiration, out expirationWarningDays);
                return expiration;
            }
        }



        protected override bool OnSetting(XmlTextReader reader)
        {
            if (!base.OnSetting(reader))
            {
                if (reader.Name == "BrandingTextColor")
                {
                    // The text is parsed as hex with no prefix, so "FF8000" becomes 0xFF8000,
                    // which is 16744448. Surrounding whitespace is trimmed, and text that is not
                    // hex makes Parse throw.
                    uint ui = UInt32.Parse(reader.ReadElementContentAsString().Trim(), System.Globalization.NumberStyles.HexNumber);
                    _uiBrandingTextColor = ui;
                }
                else
                {
                    // False tells the caller that neither this class nor the base recognized the
                    // element.
                    return false;
                }
            }
            return true;
        }
    }
}
