/*
 * Describes one file extension registration: a name, a ProgId and a MIME type, kept in the active
 * layer's MsiExtensions list. Setters report real changes to the owning Configuration, and Load
 * and Save use attributes of an "Extension" element. CompareTo orders extensions by name, then
 * ProgId, then MIME type.
 */
using System;
using System.Xml;

namespace PelvaZa.Config
{
	public class MsiExtension : IComparable<MsiExtension>
	{
		public const string XmlName								= "Extension";
		const string		c_sNameAttribute					= "name";
		const string		c_sProgIdAttribute					= "progId";
		const string		c_sMimeTypeAttribute				= "mimeType";

		// Private members
		readonly Configuration	_config;
		string					_sName;
		string					_sProgId;
		string					_sMimeType;
		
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

		public string TrimExtension
		{
			get
			{
				// Returns the name without its leading dot, so ".txt" gives "txt". A name without
				// a leading dot, or no name at all, gives null rather than the name itself.
				if (_sName != null && _sName.StartsWith("."))
				{
					return _sName.Substring(1);
				}
				return null;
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

		public string MimeType
		{
			get
			{
				return _sMimeType;
			}
			set
			{
				if (value != _sMimeType)
				{
					_config.MarkChanged();
					_sMimeType = value;
				}
			}
		}

		public MsiExtension(Configuration config)
		{
			_config = config;
		}

		/// <summary>
		/// Removes this object from the active layer's list only; an extension held in another
		/// layer's list stays there.
		/// </summary>
		public void Delete()
		{
			_config.Layers.ActiveLayer.MsiExtensions.Remove(this);
		}

		public MsiExtension CreateCopy(Configuration config)
		{
			return (new MsiExtension(config) { Name = _sName, ProgId = _sProgId, MimeType = _sMimeType});
		}

		public void Load(XmlTextReader reader)
		{
			_sName			= reader.GetAttribute(c_sNameAttribute);
			_sProgId		= reader.GetAttribute(c_sProgIdAttribute);
			_sMimeType		= reader.GetAttribute(c_sMimeTypeAttribute);
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteAttributeString(c_sNameAttribute, _sName);
			writer.WriteAttributeString(c_sProgIdAttribute, _sProgId);
			writer.WriteAttributeString(c_sMimeTypeAttribute, _sMimeType);
			writer.WriteEndElement();
		}

		#region IComparable<MsiExtension> Members

		public int CompareTo(MsiExtension other)
		{
			// Any instance sorts before null.
			if (other == null)
			{
				return -1;
			}
				
			// Name and ProgId compare case-insensitively, but the MIME type compares
			// case-sensitively, so "text/HTML" and "text/html" differ.
			int compare = string.Compare(_sName, other.Name, true);
			if (compare != 0)
			{
				return compare;
			}
			
			compare = string.Compare(_sProgId, other.ProgId, true);
			if (compare != 0)
			{
				return compare;
			}
			
			compare = string.Compare(_sMimeType, other.MimeType);
			return compare;
		}

		#endregion
	}
}
