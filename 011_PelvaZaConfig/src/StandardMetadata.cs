/*
 * Holds six project metadata strings in which the token @INHERIT@ means the value comes from a
 * version resource. The Get methods resolve that token to the matching VersionResource field, or
 * to an empty string when no resource is given, and ReplaceTokens uses them to fill placeholders
 * in text. Load first resets every field to inherit and then overrides fields from
 * StandardMetadataItem children. Save writes only fields that are not inherited, so inherited
 * fields stay implicit across a round trip.
 */
using System;
using System.Xml;

namespace PelvaZa.Config {

	using PelvaZa.Core.Images.Version;

	//--------------------------------------------------------------------------
	// Standard project properties

	public class StandardMetadata : IConfigHandler {
		public static int XmlReadVersion	{ get { return 1; } }

		public const string	PropertyInherit		= "@INHERIT@";
		public const string	PropertyTitle			= "@TITLE@"			;
		public const string	PropertyPublisher		= "@PUBLISHER@"		;
		public const string	PropertyVersion		= "@VERSION@"		;
		public const string	PropertyWebsite		= "@WEBSITE@"		;
		public const string	PropertyCopyright		= "@COPYRIGHT@"		;
		public const string	PropertyBuildTime		= "@BUILDTIME@"		;

		public const	string	DefaultVersion		= "1.0.0.0";

		//............................................................
		// guts

		private string	_sTitle		;
		private string	_sPublisher	;
		private string	_sDescription	;
		private string	_sWebsite		;
		private string	_sCopyright	;
		private string	_sVersion		;
		private bool	_fChanged		;

		//............................................................
		// public interface

		public string Title								{ get { return _sTitle; } set { if (value != _sTitle) { _sTitle = value; _fChanged = true; } } }
		/// <summary>
		/// Like Title, each setter marks a change only when the value differs. Null is accepted,
		/// and Save then skips that field.
		/// </summary>
		public string Publisher							{ get { return _sPublisher; } set { if (value != _sPublisher) { _sPublisher = value; _fChanged = true; } } }
		public string Description						{ get { return _sDescription; } set { if (value != _sDescription) { _sDescription = value; _fChanged = true; } } }
		public string Website							{ get { return _sWebsite; } set { if (value != _sWebsite) { _sWebsite = value; _fChanged = true; } } }
		public string Copyright							{ get { return _sCopyright; } set { if (value != _sCopyright) { _sCopyright = value; _fChanged = true; } } }
		public string Version							{ get { return _sVersion; } set { if (value != _sVersion) { _sVersion = value; _fChanged = true; } } }

		public StandardMetadata() {
			// _Reset marks the object changed, so the flag is cleared right after to make a new
			// instance report that nothing has changed.
			_Reset();
			_fChanged = false;
		}

		public bool InheritsAnyMetadata() {
			// True when at least one field is inherited; the next method needs all six fields to
			// be inherited.
			return Title == PropertyInherit || Version == PropertyInherit || Description == PropertyInherit || Publisher == PropertyInherit || Website == PropertyInherit || Copyright == PropertyInherit;
		}
		public bool InheritsAllMetadata() {
			return Title == PropertyInherit && Version == PropertyInherit && Description == PropertyInherit && Publisher == PropertyInherit && Website == PropertyInherit && Copyright == PropertyInherit;
		}

		//............................................................
		// utility

		public static string ConvertComponentValue(string sValue) {
			// Only the exact inherit token becomes empty; any other value, including null, is
			// returned unchanged.
			return (sValue == PropertyInherit ) ? string.Empty : sValue;
		}

		public string GetTitle(VersionResource version) {
			// With _sTitle set to the inherit token, a non-null version returns version.Title and
			// a null version returns an empty string. Any other _sTitle is returned as it is.
			return (_sTitle		== PropertyInherit	&& version != null)? version.Title		: (_sTitle		== PropertyInherit)? string.Empty : _sTitle;
		}
		public string GetPublisher(VersionResource version) {
			return (_sPublisher		== PropertyInherit	&& version != null)? version.Publisher	: (_sPublisher		== PropertyInherit)? string.Empty : _sPublisher;
		}
		public string GetWebsite(VersionResource version) {
			return (_sWebsite		== PropertyInherit	&& version != null)? version.Website	: (_sWebsite		== PropertyInherit)? string.Empty : _sWebsite;
		}
		public string GetVersion(VersionResource version) {
			return (_sVersion		== PropertyInherit	&& version != null)? version.Version	: (_sVersion		== PropertyInherit)? string.Empty : _sVersion;
		}
		public string GetDescription(VersionResource version) {
			return (_sDescription	== PropertyInherit	&& version != null)? version.Description: (_sDescription	== PropertyInherit)? string.Empty : _sDescription;
		}
		public string GetCopyright(VersionResource version) {
			return (_sCopyright	== PropertyInherit	&& version != null)? version.Copyright	: (_sCopyright	== PropertyInherit)? string.Empty : _sCopyright;
		}

		/// <summary>
		/// Replacements run in sequence, so a substituted value that contains a later token is
		/// replaced as well. For example, a title containing the version token gets the version
		/// value in a later step.
		/// </summary>
		public string ReplaceTokens(string sInput, VersionResource version) {
			sInput	= sInput.Replace(PropertyTitle			, GetTitle(version)		);
			sInput	= sInput.Replace(PropertyPublisher		, GetPublisher(version)	);
			sInput	= sInput.Replace(PropertyWebsite		, GetWebsite(version)	);
			sInput	= sInput.Replace(PropertyCopyright		, GetCopyright(version)	);
			sInput	= sInput.Replace(PropertyVersion		, GetVersion(version)	);
			// The build time uses the current UTC time as year.month.day, then a literal T, then
			// hour.minute.
			sInput	= sInput.Replace(PropertyBuildTime		, DateTime.UtcNow.ToString("yyyy.MM.dd'T'HH.mm"));

			return sInput;
		}

		//............................................................
		// implementation

		private void _Reset() {
			_sTitle		= PropertyInherit ;
			_sPublisher	= PropertyInherit ;
			_sDescription	= PropertyInherit ;
			_sWebsite		= PropertyInherit ;
			_sCopyright	= PropertyInherit ;
			_sVersion		= PropertyInherit ;
			_fChanged		= true;
		}

		//--------------------------------------------------------------------------
		// IConfigHandler

		public void Load(XmlTextReader reader) {
			// Resetting first means any property missing from the XML falls back to inherit, and
			// Changed is left true after every load.
			_Reset();

			// Only direct children one level below the starting element are read, and the loop
			// ends at the end element at the starting depth, so nested content is ignored.
			int iBaseDepth = reader.Depth;
			if (reader.IsEmptyElement == false) {
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == iBaseDepth) break;
					if (reader.NodeType == XmlNodeType.Element && reader.Depth == iBaseDepth + 1 && reader.Name == "StandardMetadataItem") {
						// An unknown or missing property name matches no case and is skipped.
						switch (reader.GetAttribute("property")) {
						case "Title": {
							string sValue = reader.GetAttribute("value");
							// An empty value leaves the field inherited; continue moves on to the
							// next node in the read loop.
							if (string.IsNullOrEmpty(sValue)) continue;
							_sTitle = sValue;
							continue;
						}
						case "Publisher" : {
							string sValue = reader.GetAttribute("value");
							if (string.IsNullOrEmpty(sValue)) continue;
							_sPublisher = sValue;
							continue;
						}
						case "Description": {
							string sValue = reader.GetAttribute("value");
							if (string.IsNullOrEmpty(sValue)) continue;
							_sDescription = sValue;
							continue;
						}
						case "Website" : {
							string sValue = reader.GetAttribute("value");
							if (string.IsNullOrEmpty(sValue)) continue;
							_sWebsite = sValue;
							continue;
						}
						case "Version": {
							string sValue = reader.GetAttribute("value");
							if (string.IsNullOrEmpty(sValue)) continue;
							_sVersion = sValue;
							continue;
						}
						case "Copyright" : {
							string sValue = reader.GetAttribute("value");
							if (string.IsNullOrEmpty(sValue)) continue;
							_sCopyright = sValue;
							continue;
						}
						}
					}
				}
			}
		}
		public void Save(XmlTextWriter writer) {
			_SaveItem(writer, "Title"		, _sTitle		);
			_SaveItem(writer, "Publisher"	, _sPublisher	);
			_SaveItem(writer, "Description", _sDescription	);
			_SaveItem(writer, "Website"		, _sWebsite		);
			_SaveItem(writer, "Copyright"	, _sCopyright	);
			_SaveItem(writer, "Version"		, _sVersion		);
		}

		private void _SaveItem(XmlTextWriter writer, string sProperty, string sValue) {
			// Null and inherited values write nothing, which Load reads back as inherit.
			if (sValue != null && sValue != PropertyInherit) {
				writer.WriteStartElement("StandardMetadataItem");
				writer.WriteAttributeString("property", sProperty);
				writer.WriteAttributeString("value", sValue);
				writer.WriteEndElement();
			}
		}

		public string Name	{ get { return "StandardMetadata"; } }
		public bool	Changed { get { return _fChanged; } }
		/// <summary>
		/// Only this method clears the flag; the setters and _Reset only ever set it.
		/// </summary>
		public void	ResetChanged() { _fChanged = false; }
	} // StandardMetadata
} // namespace PelvaZa.Config
