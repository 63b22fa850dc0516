/*
 * Holds five descriptive properties: title, publisher, description, website and version. Each is
 * either a literal value or the inherit token, which means the value comes from a file's version
 * resource. The Get methods resolve one property against an optional VersionResource, and
 * ReplaceTokens substitutes resolved values into a template string. Save writes only the
 * non-inherited values as StandardMetadataItem elements. Load first resets every property to the
 * inherit token, so a property absent from the saved XML comes back inherited and a round trip
 * keeps the inherit state.
 */
#region Using directives

using System;
using System.Xml;
using PelvaZa.Core.Images.Version;

#endregion //Using directives

namespace Braretro.Common.Config {
    public class StandardMetadata : IConfigHandler {
        /// <summary>
        /// The inherit marker is only compared against property values; ReplaceTokens never
        /// substitutes it.
        /// </summary>
        public const string PropertyInherit = "@INHERIT@";
        public const string PropertyTitle = "@TITLE@";
        public const string PropertyPublisher = "@PUBLISHER@";
        public const string PropertyVersion = "@VERSION@";
        public const string PropertyWebsite = "@WEBSITE@";
        public const string PropertyBuildTime = "@BUILDTIME@";

        string _sTitle;
        string _sPublisher;
        string _sDescription;
        string _sWebsite;
        string _sVersion;
        bool _fChanged;

        public string Title {
            get { return _sTitle; }
            set {
                if (value != _sTitle) {
                    _sTitle = value;
                    _fChanged = true;
                }
            }
        }
        public string Publisher {
            get { return _sPublisher; }
            set {
                if (value != _sPublisher) {
                    _sPublisher = value;
                    _fChanged = true;
                }
            }
        }
        public string Description {
            get { return _sDescription; }
            set {
                if (value != _sDescription) {
                    _sDescription = value;
                    _fChanged = true;
                }
            }
        }
        public string Website {
            get { return _sWebsite; }
            set {
                if (value != _sWebsite) {
                    _sWebsite = value;
                    _fChanged = true;
                }
            }
        }
        public string Version {
            get { return _sVersion; }
            set {
                if (value != _sVersion) {
                    _sVersion = value;
                    _fChanged = true;
                }
            }
        }

        /// <summary>
        /// Reset sets the changed flag, so it is cleared again here. A new object starts with every
        /// property inherited and unchanged.
        /// </summary>
        public StandardMetadata() {
            Reset();
            _fChanged = false;
        }

        /// <summary>
        /// True when at least one property still holds the inherit token; InheritsAllMetadata needs
        /// all five.
        /// </summary>
        public bool InheritsAnyMetadata() {
            return (Title == PropertyInherit || Version == PropertyInherit || Description == PropertyInherit ||
                Publisher == PropertyInherit || Website == PropertyInherit);
        }
        public bool InheritsAllMetadata() {
            return (Title == PropertyInherit && Version == PropertyInherit && Description == PropertyInherit &&
                Publisher == PropertyInherit && Website == PropertyInherit);
        }
        /// <summary>
        /// Maps the inherit token to an empty string and passes any other value, including null,
        /// through unchanged.
        /// </summary>
        public static string ConvertComponentValue(string sValue) {
            return (sValue == PropertyInherit ? string.Empty : sValue);
        }

        //
        // Used for file properties.
        // If inherit with no version then use String.Empty.
        // If no inherit then use property value.
        //
        public string GetTitle(VersionResource version) {
            // With Title set to the inherit token, a resource titled X gives X and a null resource
            // gives an empty string. With Title set to Demo, Demo is returned either way.
            return version != null ? (Title == PropertyInherit ? version.Title : Title) : (Title == PropertyInherit ? string.Empty : Title);
        }
        public string GetPublisher(VersionResource version) {
            return version != null ? (Publisher == PropertyInherit ? version.Publisher : Publisher) : (Publisher == PropertyInherit ? string.Empty : Publisher);
        }
        public string GetWebsite(VersionResource version) {
            return version != null ? (Website == PropertyInherit ? version.Website : Website) : (Website == PropertyInherit ? string.Empty : Website);
        }
        public string GetVersion(VersionResource version) {
            return version != null ? (Version == PropertyInherit ? version.Version : Version) : (Version == PropertyInherit ? string.Empty : Version);
        }
        public string GetDescription(VersionResource version) {
            return version != null ? (Description == PropertyInherit ? version.Description : Description) : (Description == PropertyInherit ? string.Empty : Description);
        }

        //
        // Used for replacing tokens
        // If inherit with no version then use String.Empty.
        // If no inherit then use property value.
        //
        public string ReplaceTokens(string sInput, VersionResource version) {
            // Replacements run one after another, so a substituted value that itself contains a
            // later token is replaced too. Description has no token and is not substituted.
            sInput = sInput.Replace(PropertyTitle, GetTitle(version));
            sInput = sInput.Replace(PropertyPublisher, GetPublisher(version));
            sInput = sInput.Replace(PropertyWebsite, GetWebsite(version));
            sInput = sInput.Replace(PropertyVersion, GetVersion(version));
            // The build time is the current UTC time at the call: year, month and day separated by
            // dots, a literal T, then hour and minute separated by a dot. Two calls a minute apart
            // can therefore give different output.
            sInput = sInput.Replace(PropertyBuildTime, DateTime.UtcNow.ToString("yyyy.MM.dd'T'HH.mm"));
            return sInput;
        }

        #region IConfigHandler Members

        /// <summary>
        /// Sets every property to the inherit token and marks the object changed.
        /// </summary>
        void Reset() {
            _sTitle = PropertyInherit;
            _sPublisher = PropertyInherit;
            _sDescription = PropertyInherit;
            _sWebsite = PropertyInherit;
            _sVersion = PropertyInherit;
            _fChanged = true;
        }

        /// <summary>
        /// After Load the changed flag stays set, because of Reset, until ResetChanged is called.
        /// Items with an empty or missing value are ignored and leave the property inherited, and
        /// so are unknown property names. The loop stops at the first end tag, which is the
        /// handler's own closing element, since items are written as empty elements.
        /// </summary>
        public void Load(XmlTextReader reader) {
            Reset();
            if (!reader.IsEmptyElement) {
                while (reader.Read()) {
                    if (reader.Name == "StandardMetadataItem") {
                        switch (reader.GetAttribute("property")) {
                            case "Title": {
                                    string sValue = reader.GetAttribute("value");
                                    if (!String.IsNullOrEmpty(sValue)) {
                                        _sTitle = sValue;
                                    }
                                    break;
                                }
                            case "Publisher": {
                                    string sValue = reader.GetAttribute("value");
                                    if (!String.IsNullOrEmpty(sValue)) {
                                        _sPublisher = sValue;
                                    }
                                    break;
                                }
                            case "Description": {
                                    string sValue = reader.GetAttribute("value");
                                    if (!String.IsNullOrEmpty(sValue)) {
                                        _sDescription = sValue;
                                    }
                                    break;
                                }
                            case "Website": {
                                    string sValue = reader.GetAttribute("value");
                                    if (!String.IsNullOrEmpty(sValue)) {
                                        _sWebsite = sValue;
                                    }
                                    break;
                                }
                            case "Version": {
                                    string sValue = reader.GetAttribute("value");
                                    if (!String.IsNullOrEmpty(sValue)) {
                                        _sVersion = sValue;
                                    }
                                    break;
                                }
                        }
                    }
                    if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                }
            }
        }

        /// <summary>
        /// When all five properties are inherited, nothing is written and the handler's element
        /// stays empty.
        /// </summary>
        public void Save(XmlTextWriter writer) {
            _SaveItem(writer, "Title", _sTitle);
            _SaveItem(writer, "Publisher", _sPublisher);
            _SaveItem(writer, "Description", _sDescription);
            _SaveItem(writer, "Website", _sWebsite);
            _SaveItem(writer, "Version", _sVersion);
        }

        private void _SaveItem(XmlTextWriter writer, string sProperty, string sValue) {
            if ((sValue != null) && (sValue != PropertyInherit)) {
                // Only save if not null and not inherit.
                writer.WriteStartElement("StandardMetadataItem");
                writer.WriteAttributeString("property", sProperty);
                writer.WriteAttributeString("value", sValue);
                writer.WriteEndElement();
            }
        }

        public string Name {
            get { return "StandardMetadata"; }
        }

        public bool Changed {
            get { return _fChanged; }
        }

        public void ResetChanged() {
            _fChanged = false;
        }

        #endregion //IConfigHandler Members
    }
}
