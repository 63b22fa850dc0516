/*
 * Models one default program entry: names, description, client type, hidden and default flags, an
 * optional icon, lists of extensions and protocols, and an optional Simple MAPI setting. Every
 * setter marks the owning Configuration changed only when the new value differs. Load reads
 * attributes and then child elements from a reader positioned on the DefaultProgram element, and
 * Save writes the same shape back. CreateCopy builds an independent copy bound to another
 * Configuration by way of CopyTo.
 */
using System.Xml;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
	public class MsiDefaultProgram
	{
		public const string XmlName = "DefaultProgram";
		const string c_sNameAttribute = "name";
		const string c_sFriendlyNameAttribute = "friendlyName";
		const string c_sDescriptionAttribute = "description";
		const string c_sClientTypeAttribute = "clientType";
		const string c_sHiddenAttribute = "hidden";
		const string c_sDefaultAttribute = "default";

		// Private members
		readonly Configuration	_config;
		string					_sName;
		string					_sFriendlyName;
		string					_sDescription;
		string					_sClientType;
		bool					_fHidden;
		bool					_fDefault;
		ResourceIcon			_resourceIcon;
		/// <summary>
		/// Both lists are created against this program's Configuration and are only ever filled,
		/// never replaced.
		/// </summary>
		readonly ConfigList<MsiDefaultExtension>  _listExtensions;
		readonly ConfigList<MsiDefaultProtocol>   _listProtocols;
		MsiSimpleMapi			_simpleMapi;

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

		public string FriendlyName
		{
			get
			{
				return _sFriendlyName;
			}
			set
			{
				if (value != _sFriendlyName)
				{
					_config.MarkChanged();
					_sFriendlyName = value;
				}
			}
		}

		public string Description
		{
			get
			{
				return _sDescription;
			}
			set
			{
				if (value != _sDescription)
				{
					_config.MarkChanged();
					_sDescription = value;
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

		public bool Hidden
		{
			get
			{
				return _fHidden;
			}
			set
			{
				if (value != _fHidden)
				{
					_config.MarkChanged();
					_fHidden = value;
				}
			}
		}

		public bool Default
		{
			get
			{
				return _fDefault;
			}
			set
			{
				if (value != _fDefault)
				{
					_config.MarkChanged();
					_fDefault = value;
				}
			}
		}

		public ResourceIcon ResourceIcon
		{
			get
			{
				return _resourceIcon;
			}
			set
			{
				// Casting both sides to object forces a reference comparison and bypasses any
				// equality operator ResourceIcon may define. As a result, assigning an equal but
				// distinct icon still counts as a change.
				if ((object)value != (object)_resourceIcon)
				{
					_config.MarkChanged();
					_resourceIcon = value;
				}
			}
		}
		
		public ConfigList<MsiDefaultExtension> Extensions
		{
			get
			{
				return _listExtensions;
			}
		}

		public ConfigList<MsiDefaultProtocol> Protocols
		{
			get
			{
				return _listProtocols;
			}
		}

		public MsiSimpleMapi SimpleMapi
		{
			get
			{
				return _simpleMapi;
			}
			set
			{
				if (value != _simpleMapi)
				{
					_config.MarkChanged();
					_simpleMapi = value;
				}
			}
		}
		
		public MsiDefaultProgram(Configuration config)
		{
			_config = config;
			_listExtensions = new ConfigList<MsiDefaultExtension>(config);
			_listProtocols = new ConfigList<MsiDefaultProtocol>(config);
		}

		public virtual MsiDefaultProgram CreateCopy(Configuration config)
		{
			MsiDefaultProgram copy = new MsiDefaultProgram(config);
			CopyTo(copy);
			return copy;
		}

		/// <summary>
		/// Values are assigned through the target's setters, so each differing value marks the
		/// target's configuration changed. The icon, extensions, protocols and Simple MAPI object
		/// are copied rather than shared, each bound to the target's Configuration. Extensions and
		/// protocols are appended, so a target that already has entries keeps them.
		/// </summary>
		protected void CopyTo(MsiDefaultProgram defaultProgram)
		{
			defaultProgram.Name = Name;
  			defaultProgram.FriendlyName = FriendlyName;
  			defaultProgram.Description = Description;
  			defaultProgram.ClientType = ClientType;
  			defaultProgram.Hidden = Hidden;
			defaultProgram.Default = Default;
			if ((object)ResourceIcon != null)
			{
				defaultProgram.ResourceIcon = _resourceIcon.Copy();
			}
			foreach (MsiDefaultExtension extension in Extensions)
			{
				defaultProgram.Extensions.Add(extension.CreateCopy(defaultProgram.Config));
			}
			foreach (MsiDefaultProtocol protocol in Protocols)
			{
				defaultProgram.Protocols.Add(protocol.CreateCopy(defaultProgram.Config));
			}
			if (SimpleMapi != null)
			{
				defaultProgram.SimpleMapi = SimpleMapi.CreateCopy(defaultProgram.Config);
			}
		}

		public void Load(XmlTextReader reader)
		{
			_sName				= reader.GetAttribute(c_sNameAttribute);
			_sFriendlyName	= reader.GetAttribute(c_sFriendlyNameAttribute);
			_sDescription		= reader.GetAttribute(c_sDescriptionAttribute);
			_sClientType		= reader.GetAttribute(c_sClientTypeAttribute);
			// XmlConvert.ToBoolean accepts the xs:boolean forms "true", "false", "1" and "0", so
			// the hidden and default attributes must hold one of these.
			_fHidden			= System.Xml.XmlConvert.ToBoolean(reader.GetAttribute(c_sHiddenAttribute));
			_fDefault			= System.Xml.XmlConvert.ToBoolean(reader.GetAttribute(c_sDefaultAttribute));
			// A self-closing DefaultProgram element has no children and no end tag, so reading
			// stops after the attributes.
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							// Element names not listed here are skipped. A repeated IconResource
							// or SimpleMapi replaces the earlier one.
							case "IconResource":
								_resourceIcon = ResourceIcon.Load(reader);
								break;
							case "Extension":
								MsiDefaultExtension extension = new MsiDefaultExtension(_config);
								extension.Load(reader);
								_listExtensions.Add(extension);
								break;
							case "Protocol":
								MsiDefaultProtocol protocol = new MsiDefaultProtocol(_config);
								protocol.Load(reader);
								_listProtocols.Add(protocol);
								break;
							case "SimpleMapi":
								_simpleMapi = new MsiSimpleMapi(Config);
								_simpleMapi.Load(reader);
								break;
						}
					}
					else
					{
						// Extension, Protocol and SimpleMapi elements, as their own Save methods
						// write them, carry only attributes. XmlTextWriter emits these as empty
						// elements with no end tag, so for such input the first end tag met here
						// closes this DefaultProgram element.
						if (reader.NodeType == XmlNodeType.EndElement)
						{
							return;
						}
					}
				}
			}
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteAttributeString(c_sNameAttribute, _sName);
			writer.WriteAttributeString(c_sFriendlyNameAttribute, _sFriendlyName);
			writer.WriteAttributeString(c_sDescriptionAttribute, _sDescription);
			writer.WriteAttributeString(c_sClientTypeAttribute, _sClientType);
			writer.WriteAttributeString(c_sHiddenAttribute, System.Xml.XmlConvert.ToString(_fHidden));
			writer.WriteAttributeString(c_sDefaultAttribute, System.Xml.XmlConvert.ToString(_fDefault));
			// The icon is optional and is written only when present, ahead of the extension and
			// protocol children.
			if ((object)_resourceIcon != null)
			{
				ResourceIcon.Save(writer, _resourceIcon);
			}
			foreach (MsiDefaultExtension extension in _listExtensions)
			{
				extension.Save(writer);
			}
			foreach (MsiDefaultProtocol protocol in _listProtocols)
			{
				protocol.Save(writer);
			}
			if (_simpleMapi != null)
			{
				_simpleMapi.Save(writer);
			}
			writer.WriteEndElement();
		}
	}
}
