/*
 * Holds one protocol entry of a default program: a name, a ProgId and a client type. Each setter
 * marks the owning Configuration changed only on a real change. Load and Save map the three values
 * to attributes of a "Protocol" element, and CreateCopy binds a copy to another Configuration.
 */
using System.Xml;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
	public class MsiDefaultProtocol
	{
		public const string XmlName = "Protocol";
		const string c_sNameAttribute = "name";
		const string c_sProgIdAttribute = "progId";
		const string c_sClientTypeAttribute = "clientType";

		// Private members
		readonly Configuration _config;
		string _sName;
		string _sProgId;
		string _sClientType;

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

		public string ClientType
		{
			get
			{
				return _sClientType;
			}
			set
			{
				if (value != _sClientType)
				{
					_config.MarkChanged();
					_sClientType = value;
				}
			}
		}

		public MsiDefaultProtocol(Configuration config)
		{
			_config = config;
		}

		public MsiDefaultProtocol CreateCopy(Configuration config)
		{
			// The new object starts with null fields, so copying through the setters marks the
			// target configuration changed for each non-null value.
			return (new MsiDefaultProtocol(config) { Name = _sName, ProgId = _sProgId, ClientType = _sClientType});
		}

		/// <summary>
		/// Load sets the fields without marking a change and leaves a field null when its attribute
		/// is absent.
		/// </summary>
		public void Load(XmlTextReader reader)
		{
			_sName = reader.GetAttribute(c_sNameAttribute);
			_sProgId = reader.GetAttribute(c_sProgIdAttribute);
			_sClientType = reader.GetAttribute(c_sClientTypeAttribute);
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteAttributeString(c_sNameAttribute, _sName);
			writer.WriteAttributeString(c_sProgIdAttribute, _sProgId);
			writer.WriteAttributeString(c_sClientTypeAttribute, _sClientType);
			writer.WriteEndElement();
		}
	}
}
