/*
 * Holds one extension name and ProgId pair for a default program. It reports edits to its
 * Configuration and reads or writes itself as an "Extension" XML element with two attributes.
 */
using System.Xml;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
	public class MsiDefaultExtension
	{
		public const string XmlName = "Extension";
		const string c_sNameAttribute	= "name";
		const string c_sProgIdAttribute			= "progId";

		// Private members
		readonly Configuration	_config;
		string					_sName;
		string					_sProgId;

		public Configuration Config
		{
			get
			{
				return _config;
			}
		}

		public string Name
		{
			get
			{
				return _sName;
			}
			set
			{
				if (value != _sName)
				{
					_config.MarkChanged();
					_sName = value;
				}
			}
		}

		public string ProgId
		{
			get
			{
				return _sProgId;
			}
			set
			{
				if (value != _sProgId)
				{
					_config.MarkChanged();
					_sProgId = value;
				}
			}
		}

		public MsiDefaultExtension(Configuration config)
		{
			_config = config;
		}

		public MsiDefaultExtension CreateCopy(Configuration config)
		{
			// The initializer goes through the property setters, so copying non-null values marks
			// the target configuration changed.
			return (new MsiDefaultExtension(config) { Name = _sName, ProgId = _sProgId});
		}

		/// <summary>
		/// Load assigns the fields directly, so reading XML does not mark the configuration
		/// changed. An absent attribute leaves its field null.
		/// </summary>
		public void Load(XmlTextReader reader)
		{
			_sName			= reader.GetAttribute(c_sNameAttribute);
			_sProgId				= reader.GetAttribute(c_sProgIdAttribute);
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteAttributeString(c_sNameAttribute, _sName);
			writer.WriteAttributeString(c_sProgIdAttribute, _sProgId);
			writer.WriteEndElement();
		}
	}
}
