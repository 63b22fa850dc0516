/*
 * Keeps the expiration ("timebomb") settings of a configuration and reads and writes them as XML
 * under the handler name "Expiration". The settings cover a day limit, an expiration date, warning
 * lead days, an optional web time URL with its failure flag, and three message strings. The
 * expiration date is bounded by the global ConfigSettings.ExpirationDateOutputs in both
 * directions: the getter caps it and the setter refuses some later values. Setters raise a change
 * flag only on a real change. Load and Save work on the fields directly, and the flag stays set
 * until ResetChanged clears it.
 */
using System;
using System.Xml;
using Braretro.Common.Utility;

namespace PelvaZa.Config
{
    public class TimebombConfig : IConfigHandler
    {
        #region properties

        public const int NoDaysLimit = 0; //inifinitely
        public int DaysLimit
        {
            get { return _iDaysLimit; }
            set
            {
                if (_iDaysLimit != value)
                {
                    _iDaysLimit = value;
                    _fChanged = true;
                }
            }
        }

        /// <summary>
        /// Sentinel used when no expiration is configured. The getter still caps it at the global
        /// limit.
        /// </summary>
        public static readonly DateTime NoTimebombDate = new DateTime(2099, 1, 1);
        public DateTime ExpirationDate
        {
            get
            {
                // if global expiration time is earlier, then use that instead
                if (ConfigSettings.ExpirationDateOutputs < _dtExpirationDate)
                    return ConfigSettings.ExpirationDateOutputs;

                return _dtExpirationDate;
            }
            set
            {
                // Worked example, counting in days. Take a global limit at day 100 and a stored
                // value of the sentinel. Setting day 200 is refused: 100 > 200 is false and the
                // sentinel <= 100 is false. Setting day 50 is accepted. Once day 50 is stored, it
                // is <= 100, so a later set to day 200 is accepted, but the getter still returns
                // day 100.
                if (_dtExpirationDate != value)
                {
                    // don't set epxiration date if global expiration denied this
                    if (ConfigSettings.ExpirationDateOutputs > value ||
                        _dtExpirationDate <= ConfigSettings.ExpirationDateOutputs)
                    {
                        _dtExpirationDate = value;
                        _fChanged = true;
                    }
                }
            }
        }

        public string ExpiredMessage
        {
            get { return _sExpiredMessage; }
            // Every setter in this class follows this pattern. Load bypasses the setters, so
            // loading neither raises nor clears Changed.
            set
            {
                if (_sExpiredMessage != value)
                {
                    _sExpiredMessage = value;
                    _fChanged = true;
                }
            }
        }

        public string ExpirationWarning
        {
            get { return _sExpirationWarning; }
            set
            {
                if (_sExpirationWarning != value)
                {
                    _sExpirationWarning = value;
                    _fChanged = true;
                }
            }
        }

        public string UnreachableWarning
        {
            get { return _sUnreachableWarning; }
            set
            {
                if (_sUnreachableWarning != value)
                {
                    _sUnreachableWarning = value;
                    _fChanged = true;
                }
            }
        }

        public int ExpirationWarningDays
        {
            get { return _iExpirationWarningDays; }
            set
            {
                if (_iExpirationWarningDays != value)
                {
                    _iExpirationWarningDays = value;
                    _fChanged = true;
                }
            }
        }

        // Additional URL for retrieving web time - optional
        public Uri WebTimeUrl
        {
            get { return _webTimeUrl; }
            set
            {
                // Uri overloads != by value, so assigning an equal Uri does not raise the flag.
                if (_webTimeUrl != value)
                {
                    _webTimeUrl = value;
                    _fChanged = true;
                }
            }
        }

        /// <summary>
        /// Backed by _fExpireOnWebFail and persisted as expireOnWebFail. Save writes it only when a
        /// web time URL is set.
        /// </summary>
        public bool DisallowUnreachable
        {
            get { return _fExpireOnWebFail; }
            set
            {
                if (_fExpireOnWebFail != value)
                {
                    _fExpireOnWebFail = value;
                    _fChanged = true;
                }
            }
        }

        #region member variables

        public const int NoExpirationWarningDays = 0; //disabled
        /// <summary>
        /// These constants serve as string-table keys, and each one equals its own name through
        /// nameof.
        /// </summary>
        public const string NonTrialLicenseHasExpired = nameof(NonTrialLicenseHasExpired);
        public const string NonTrialLicenseExpirationWarning = nameof(NonTrialLicenseExpirationWarning);
        public const string DefaultUnreachableWarning = nameof(DefaultUnreachableWarning);

        private int _iDaysLimit;
        private DateTime _dtExpirationDate;
        private string _sExpiredMessage;
        private string _sExpirationWarning;
        private string _sUnreachableWarning;
        private int _iExpirationWarningDays;
        private Uri _webTimeUrl;
        private bool _fExpireOnWebFail;
        private bool _fChanged;

        #endregion

        #endregion properties

        #region methods

        /// <summary>
        /// Default messages come from the string table only when a key is present. Otherwise each
        /// message stays null.
        /// </summary>
        public TimebombConfig()
        {
            // Set default values
            if (StringTable.Vm.HasString(NonTrialLicenseHasExpired))
                _sExpiredMessage = StringTable.Vm.GetString(NonTrialLicenseHasExpired);

            if (StringTable.Vm.HasString(NonTrialLicenseExpirationWarning))
                _sExpirationWarning = StringTable.Vm.GetString(NonTrialLicenseExpirationWarning);

            if (StringTable.Vm.HasString(DefaultUnreachableWarning))
                _sUnreachableWarning = StringTable.Vm.GetString(DefaultUnreachableWarning);

            _dtExpirationDate = TimebombConfig.NoTimebombDate;
            _iDaysLimit = NoDaysLimit;
            // Warning lead days default to 14 only when a global expiration limit exists, meaning
            // one earlier than DateTime.MaxValue. Otherwise the default is 0, meaning disabled.
            if (ConfigSettings.ExpirationDateOutputs < DateTime.MaxValue)
                _iExpirationWarningDays = 14;
            else
                _iExpirationWarningDays = NoExpirationWarningDays;
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return "Expiration"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Expects the reader to be on the handler's start element. Attributes are read first, then
        /// child elements up to the matching end tag.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Read Attributes
            string sAttributeValue;

            sAttributeValue = reader.GetAttribute("daysLimit");
            if (!string.IsNullOrEmpty(sAttributeValue))
                _iDaysLimit = XmlConvert.ToInt32(sAttributeValue);
            else
                _iDaysLimit = NoDaysLimit;

            sAttributeValue = reader.GetAttribute("expirationDate");
            if (!string.IsNullOrEmpty(sAttributeValue))
                _dtExpirationDate = XmlConvert.ToDateTime(sAttributeValue, XmlDateTimeSerializationMode.Utc);
            else
                _dtExpirationDate = TimebombConfig.NoTimebombDate;

            sAttributeValue = reader.GetAttribute("expirationWarningDays");
            if (!string.IsNullOrEmpty(sAttributeValue))
                _iExpirationWarningDays = XmlConvert.ToInt32(sAttributeValue);
            else
                _iExpirationWarningDays = 14;

            sAttributeValue = reader.GetAttribute("webTimeUrl");
            // A missing or malformed URL leaves the previous value in place instead of clearing
            // it.
            if (Uri.IsWellFormedUriString(sAttributeValue, UriKind.Absolute))
                _webTimeUrl = new Uri(sAttributeValue);

            bool expireOnWebFail = false;
            // A missing value or one that is not true/false fails TryParse and keeps the previous
            // flag.
            if(Boolean.TryParse(reader.GetAttribute("expireOnWebFail"), out expireOnWebFail))
            {
                _fExpireOnWebFail = expireOnWebFail;
            }
            
            // Read Contents
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement)
                        break;

                    // Whitespace and text nodes have empty names and are skipped.
                    if (!(string.IsNullOrEmpty(reader.Name)))
                    {
                        string sElementName = reader.Name;
                        string sElementValue = string.Empty;
                        // A self-closing element yields an empty string. Otherwise
                        // ReadElementString returns the text and moves past the element's end tag.
                        if (!reader.IsEmptyElement)
                            sElementValue = reader.ReadElementString();

                        switch (sElementName)
                        {
                            case "ExpiredMessage":
                                _sExpiredMessage = sElementValue;
                                break;
                            case "ExpirationWarning":
                                _sExpirationWarning = sElementValue;
                                break;
                            case "UnreachableWarning":
                                _sUnreachableWarning = sElementValue;
                                break;
                            default:
                                // Any unexpected child element aborts the whole load with a plain
                                // Exception.
                                throw new Exception();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attributes are written before any child element because the writer accepts attributes
        /// only while the start tag is still open. The caller must therefore have just opened the
        /// handler's element.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("daysLimit", XmlConvert.ToString(_iDaysLimit));
            // The stored date is written, not the value the getter caps at the global limit.
            writer.WriteAttributeString("expirationDate", XmlConvert.ToString(_dtExpirationDate, XmlDateTimeSerializationMode.Utc));
            writer.WriteAttributeString("expirationWarningDays", XmlConvert.ToString(_iExpirationWarningDays));
            // The URL and the flag are written together only when a URL exists. Without a URL the
            // flag is not persisted, and Load then keeps whatever flag it already held.
            if(_webTimeUrl != null )
            {
                writer.WriteAttributeString("webTimeUrl",_webTimeUrl.ToString());
                writer.WriteAttributeString("expireOnWebFail", XmlConvert.ToString(_fExpireOnWebFail));
            }

            writer.WriteStartElement("ExpiredMessage");
            // WriteString writes nothing for null, so a null message becomes a self-closing
            // element and loads back as an empty string.
            writer.WriteString(_sExpiredMessage);
            writer.WriteEndElement();

            writer.WriteStartElement("ExpirationWarning");
            writer.WriteString(_sExpirationWarning);
            writer.WriteEndElement();

            writer.WriteStartElement("UnreachableWarning");
            writer.WriteString(_sUnreachableWarning);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Clears the flag raised by the setters, typically after the owner has saved.
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion IConfigHandler Members

        #endregion methods
    }
}
