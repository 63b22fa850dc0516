using System;
using System.Xml;
using Braretro.Common.Logging;

namespace Braretro.Common.Config
{
    /// <summary>
    /// This class holds the configuration for Timebomb functionality
    /// </summary>
    public class TimebombConfig : IConfigHandler
    {
        #region Public properties

        /// <summary>
        ///  This field represents no days limit for validity
        /// </summary>
        public const Int32 NoDaysLimit = 0;

        /// <summary>
        /// This field represents no warning period
        /// </summary>
        public const Int32 NoExpirationWarningDays = 0;

        /// <summary>
        /// This is the resource string id for the default expiration message
        /// to use when the executable has expired
        /// </summary>
        public const string NonTrialLicenseHasExpired = "NonTrialLicenseHasExpired";

        /// <summary>
        /// This is the resource string id for the default expiration warning message
        /// to display when the executable is about to expire
        /// </summary>
        public const string NonTrialLicenseExpirationWarning = "NonTrialLicenseExpirationWarning";

        /// <summary>
        /// This is the resource string id for the default warning message to display for the
        /// time loss specification.
        /// </summary>
        public const string DefaultUnreachableWarning = "DefaultUnreachableWarning";

        /// <summary>
        /// This field represents the expiration date used when no expiration is set
        /// </summary>
        public static readonly DateTime NoTimebombDate = new DateTime(2099, 1, 1);

        #endregion // Public properties

        #region Private fields

        private int       _iDaysLimit;
        private DateTime  _dtExpirationDate;
        private string    _sExpiredMessage;
        private string    _sExpirationWarning;
        private string    _sUnreachableWarning;
        private int       _iExpirationWarningDays;
        private Uri       _webTimeUrl;
        private bool      _fExpireOnWebFail;

        private bool      _fChanged;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the length of time that the applicatoin will expire relative to the time
        /// it starts
        /// </summary>
        public int DaysLimit
        {
            get
            {
                return _iDaysLimit;
            }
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
        /// Gets or sets the date that the application uses an expiration time
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                // ConfigSettings.ExpirationDateOutputs acts as a ceiling: a stored date later than
                // it is never returned, so callers always see the earlier of the two dates.
                if (ConfigSettings.ExpirationDateOutputs < _dtExpirationDate)
                {
                    return ConfigSettings.ExpirationDateOutputs;
                }
                else
                {
                    return _dtExpirationDate;
                }
            }
            set
            {
                if (_dtExpirationDate != value)
                {
                    // A new value is kept only if it falls below the ceiling, or if the stored
                    // date is already at or below it. This stops a date inside the ceiling from
                    // being pushed back out past it.
                    if (ConfigSettings.ExpirationDateOutputs > value
                        || _dtExpirationDate <= ConfigSettings.ExpirationDateOutputs)
                    {
                        _dtExpirationDate = value;
                        _fChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the expiration message to display when the application has expired.
        /// </summary>
        public string ExpiredMessage
        {
            get
            {
                return _sExpiredMessage;
            }
            set
            {
                if (_sExpiredMessage != value)
                {
                    _sExpiredMessage = value;
                    _fChanged = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the expiration warning to display in relation to the application's expiration
        /// </summary>
        public string ExpirationWarning
        {
            get
            {
                return _sExpirationWarning;
            }
            set
            {
                if (_sExpirationWarning != value)
                {
                    _sExpirationWarning = value;
                    _fChanged = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the unreachable warning to display in relation to the application's expiration
        /// </summary>
        public string UnreachableWarning
        {
            get
            {
                return _sUnreachableWarning;
            }
            set
            {
                if (_sUnreachableWarning != value)
                {
                    _sUnreachableWarning = value;
                    _fChanged = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of days prior to exipration to display an expiration warning to the
        /// user
        /// </summary>
        public int ExpirationWarningDays
        {
            get
            {
                return _iExpirationWarningDays;
            }
            set
            {
                if (_iExpirationWarningDays != value)
                {
                    _iExpirationWarningDays = value;
                    _fChanged = true;
                }
            }
        }

        public Uri WebTimeUrl
        {
            get
            {
                return _webTimeUrl;
            }
            set
            {
                if (_webTimeUrl != value)
                {
                    _webTimeUrl = value;
                    _fChanged = true;
                }
            }
        }

        public bool DisallowUnreachable
        {
            get
            {
                return _fExpireOnWebFail;
            }
            set
            {
                if (_fExpireOnWebFail != value)
                {
                    _fExpireOnWebFail = value;
                    _fChanged = true;
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the TimebombConfig class.
        /// </summary>
        public TimebombConfig()
        {
            // Default texts come from the string table only when the ids exist; otherwise the
            // messages stay null until Load or a setter assigns them.
            if (StringTable.Vm.HasString(NonTrialLicenseHasExpired))
            {
                _sExpiredMessage = StringTable.Vm.GetString(NonTrialLicenseHasExpired);
            }
            if (StringTable.Vm.HasString(NonTrialLicenseExpirationWarning))
            {
                _sExpirationWarning = StringTable.Vm.GetString(NonTrialLicenseExpirationWarning);
            }
            if (StringTable.Vm.HasString(DefaultUnreachableWarning))
            {
                _sUnreachableWarning = StringTable.Vm.GetString(DefaultUnreachableWarning);
            }

            // NoTimebombDate stands for no expiry, and NoDaysLimit (0) means no day limit.
            _dtExpirationDate = NoTimebombDate;
            _iDaysLimit = NoDaysLimit;

            // Default warning period is 14 days only when a real ceiling exists
            // (ExpirationDateOutputs below DateTime.MaxValue); otherwise no warning period is set.
            if (ConfigSettings.ExpirationDateOutputs < DateTime.MaxValue)
            {
                _iExpirationWarningDays = 14;
            }
            else
            {
                _iExpirationWarningDays = NoExpirationWarningDays;
            }
        }
        #endregion // Constructors

        #region Public members

        /// <summary>
        /// Gets the identifying name of this handler. This is the xml tag when stored to disk.
        /// </summary>
        public string Name
        {
            get
            {
                return "Expiration";
            }
        }

        /// <summary>
        /// Gets a bool indicating the has been changed and not saved
        /// </summary>
        public bool Changed
        {
            get
            {
                return _fChanged;
            }
        }

        /// <summary>
        /// Loads the TimebombConfig instance from an XmlReader
        /// </summary>
        /// <param name="reader">The XmlReader instance that contains
        ///  the representation of a TimebombConfig object</param>
        public void Load(XmlTextReader reader)
        {
            // Attributes must be read before the child loop below, because Read moves the reader
            // off this element and GetAttribute would no longer see them.
            string daysLimitStr = reader.GetAttribute("daysLimit");
            string expirationDateStr = reader.GetAttribute("expirationDate");
            string expirationWarningDaysStr = reader.GetAttribute("expirationWarningDays");
            string webTimeUrlStr = reader.GetAttribute("webTimeUrl");
            string expireOnWebFailStr = reader.GetAttribute("expireOnWebFail");

            // A missing or empty attribute resets the field to its default, so Load overwrites any
            // earlier value instead of keeping it.
            if (!string.IsNullOrEmpty(daysLimitStr))
            {
                _iDaysLimit = XmlConvert.ToInt32(daysLimitStr);
            }
            else
            {
                _iDaysLimit = NoDaysLimit;
            }

            if (!string.IsNullOrEmpty(expirationDateStr))
            {
                // Parsed as UTC to match Save, which writes the date in the same mode. Unlike the
                // setter, this bypasses the ceiling check; the getter still caps the value.
                _dtExpirationDate = XmlConvert.ToDateTime(expirationDateStr, XmlDateTimeSerializationMode.Utc);
            }
            else
            {
                _dtExpirationDate = NoTimebombDate;
            }

            if (!string.IsNullOrEmpty(expirationWarningDaysStr))
            {
                _iExpirationWarningDays = XmlConvert.ToInt32(expirationWarningDaysStr);
            }
            else
            {
                // Missing expirationWarningDays gives 14 even when no ceiling exists, unlike the
                // constructor, which can use 0.
                _iExpirationWarningDays = 14;
            }

            // A missing or malformed webTimeUrl leaves the current value unchanged; it is not
            // cleared.
            if (Uri.IsWellFormedUriString(webTimeUrlStr, UriKind.Absolute))
            {
                _webTimeUrl = new Uri(webTimeUrlStr);
            }

            bool fExpireOnWebFail;

            // expireOnWebFail is applied only when it parses as a boolean; otherwise the previous
            // value stays.
            if (bool.TryParse(expireOnWebFailStr, out fExpireOnWebFail))
            {
                _fExpireOnWebFail = fExpireOnWebFail;
            }

            // Only ExpiredMessage, ExpirationWarning and UnreachableWarning may appear as
            // children; any other named node throws.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                    // Nameless nodes, such as text or whitespace, are skipped.
                    if (!string.IsNullOrEmpty(reader.Name))
                    {
                        string tagName = reader.Name;
                        string tagValue = string.Empty;
                        // An empty child element such as <ExpiredMessage/> sets the message to an
                        // empty string, not null.
                        if (!reader.IsEmptyElement)
                        {
                            // ReadElementString consumes the closing tag, so the loop's EndElement
                            // check only fires on this handler's own end tag.
                            tagValue = reader.ReadElementString();
                        }
                        switch (tagName)
                        {
                            case "ExpiredMessage":
                                _sExpiredMessage = tagValue;
                                break;
                            case "ExpirationWarning":
                                _sExpirationWarning = tagValue;
                                break;
                            case "UnreachableWarning":
                                _sUnreachableWarning = tagValue;
                                break;
                            default:
                                throw new Exception();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the TimebombConfig instance to an XmlWriter
        /// </summary>
        /// <param name="writer">The XmlWriter instance to the store the
        /// representation of the TimebombConfig object</param>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("daysLimit",
                XmlConvert.ToString(_iDaysLimit));
            writer.WriteAttributeString("expirationDate",
                XmlConvert.ToString(_dtExpirationDate, XmlDateTimeSerializationMode.Utc));
            writer.WriteAttributeString("expirationWarningDays",
                XmlConvert.ToString(_iExpirationWarningDays));
            // expireOnWebFail is written only with a URL, so a flag set without a URL is lost on
            // save.
            if (_webTimeUrl != null)
            {
                writer.WriteAttributeString("webTimeUrl",
                    _webTimeUrl.ToString());
                writer.WriteAttributeString("expireOnWebFail",
                    XmlConvert.ToString(_fExpireOnWebFail));
            }
            // All three message elements are always written, even when a message is null, so Load
            // reads them back as empty strings.
            writer.WriteStartElement("ExpiredMessage");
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
        /// Resets the Changed property to false.
        /// </summary>
        public void ResetChanged()
        {
            // Load does not set _fChanged, so values loaded from XML report as unchanged.
            _fChanged = false;
        }

        #endregion

    }
}
