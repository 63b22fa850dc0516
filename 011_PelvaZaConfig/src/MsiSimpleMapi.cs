/*
 * Holds the Simple MAPI settings of a default program: a MAPI DLL path, a mail client path and a
 * proxy path. Setters mark the owning Configuration changed only when the value differs, and
 * CreateCopy binds a copy to another Configuration.
 */
using System.Xml;

namespace PelvaZa.Config
{
	public class MsiSimpleMapi
	{
		public const string XmlName = "SimpleMapi";
		const string c_sMapiDllPathAttribute = "mapiDllPath";
		const string c_sMailClientPathAttribute = "mailClientPath";

		// Private members
		readonly Configuration	_config;
		string					_sMapiDllPath;
		string					_sMailClientPath;
		string					_sProxyPath;
		
		public Configuration Config
		{
			get
			{
				return _config;
			}
		}

		public string MapiDllPath
		{
			get
			{
				return _sMapiDllPath;
			}
			set
			{
				if (value != _sMapiDllPath)
				{
					_config.MarkChanged();
					_sMapiDllPath = value;
				}
			}
		}

		public string MailClientPath
		{
			get
			{
				return _sMailClientPath;
			}
			set
			{
				if (value != _sMailClientPath)
				{
					_config.MarkChanged();
					_sMailClientPath = value;
				}
			}
		}

		public string ProxyPath
		{
			get
			{
				return _sProxyPath;
			}
			set
			{
				if (value != _sProxyPath)
				{
					_config.MarkChanged();
					_sProxyPath = value;
				}
			}
		}

		public MsiSimpleMapi(Configuration config)
		{
			_config = config;
		}

		/// <summary>
		/// Sets the fields directly, so building an object this way marks no change.
		/// </summary>
		public MsiSimpleMapi(Configuration config, string sMapiDllPath, string sMailClientPath, string sProxyPath) : this(config)
		{
			_sMapiDllPath		= sMapiDllPath;
			_sMailClientPath	= sMailClientPath;
			_sProxyPath			= sProxyPath;
		}

		public MsiSimpleMapi CreateCopy(Configuration config)
		{
			// The initializer goes through the setters, so each non-null path marks the target
			// configuration changed.
			return (new MsiSimpleMapi(config) { MapiDllPath = _sMapiDllPath, MailClientPath = _sMailClientPath, ProxyPath = _sProxyPath});
		}
		/// <summary>
		/// Load sets the fields without marking a change; an absent attribute leaves its path null.
		/// </summary>
		public void Load(XmlTextReader reader)
		{
			_sMapiDllPath		= reader.GetAttribute(c_sMapiDllPathAttribute);
			_sMailClientPath	= reader.GetAttribute(c_sMailClientPathAttribute);
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteAttributeString(c_sMapiDllPathAttribute,		_sMapiDllPath);
			writer.WriteAttributeString(c_sMailClientPathAttribute,		_sMailClientPath);
			writer.WriteEndElement();
		}
	}
}
