/*
 * Models a ProgId with a name, a description, an optional icon and a list of verbs, each verb
 * created with a back-pointer to its ProgId. Setters mark the owning Configuration changed only on
 * a real change. Copy rebuilds the whole tree for another Configuration, and Delete removes the
 * verbs before taking the ProgId out of the active layer. Load and Save map it to a "ProgId"
 * element with IconResource and Verb children.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
	public class MsiProgId : IComparable<MsiProgId>
	{
		// Config back-pointer.
		Configuration			_config;
		string					_sProgIdName;
		string					_sDescription;
		ResourceIcon			_resourceIcon;
		ConfigList<MsiVerb>		_verbs;

		public Configuration Config
		{
			get
			{
				return _config;
			}
		}

		public string ProgIdName
		{
			get
			{
				return _sProgIdName;
			}
			set
			{
				if (value != _sProgIdName)
				{
					_config.MarkChanged();
					_sProgIdName = value;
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

		public ResourceIcon ResourceIcon
		{
			get
			{
				return _resourceIcon;
			}
			set
			{
				if ((object)value != (object)_resourceIcon)
				{
					_config.MarkChanged();
					_resourceIcon = value;
				}
			}
		}
		
		public ConfigList<MsiVerb> Verbs
		{
			get
			{
				return _verbs;
			}
		}
		
		/// <summary>
		/// Returns the name of the first verb flagged Default, or null when there is none; later
		/// defaults are ignored.
		/// </summary>
		public string DefaultVerbName
		{
			get
			{
				foreach (MsiVerb verb in _verbs)
				{
					if (verb.Default)
					{
						return verb.Name;
					}
				}
				return null;
			}
		}

		public MsiProgId(Configuration config)
		{
			_config			= config;
			// Names start empty rather than null, but Load replaces them with null when an
			// attribute is absent.
			_sProgIdName	= "";
			_sDescription	= "";
			_resourceIcon	= null;
			_verbs			= new ConfigList<MsiVerb>(_config);
		}

		/// <summary>
		/// Matches names ordinally and case-insensitively, so "Open" finds "open". Returns the
		/// first match, or null.
		/// </summary>
		public MsiVerb GetVerbByName(string sName)
		{
			if (sName == null)
			{
				throw(new ArgumentNullException("sName"));
			}
			foreach (MsiVerb verb in _verbs)
			{
				if (verb.Name.Equals(sName, StringComparison.OrdinalIgnoreCase))
				{
					return verb;
				}
			}
			return null;
		}

		public MsiProgId Copy(Configuration config)
		{
			MsiProgId copy = new MsiProgId(config);
			copy.ProgIdName = _sProgIdName;
			copy.Description = _sDescription;
			if ((object)_resourceIcon != null)
			{
				copy.ResourceIcon = _resourceIcon.Copy();
			}
			foreach (MsiVerb verb in _verbs)
			{
				// Each verb copy gets the new ProgId as its parent, so the copy does not point
				// back into this object.
				copy.Verbs.Add(verb.Copy(config, copy));
			}
			return copy;
		}

		public void Delete()
		{
			// The loop ends only if each verb's Delete takes that verb out of _verbs. Removing by
			// index 0 avoids changing the list while enumerating it.
			while (_verbs.Count > 0)
			{
				_verbs[0].Delete();
			}
			_config.Layers.ActiveLayer.MsiProgIds.Remove(this);
		}

		public string GetFullPath()
		{
			// For a ProgIdName of Sample.File this yields ProgIds\Sample.File.
			return (String.Format("ProgIds\\{0}", ProgIdName));
		}

		public void Load(XmlTextReader reader)
		{
			_sProgIdName		= reader.GetAttribute("name");
			_sDescription	= reader.GetAttribute("description");
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.Name)
						{
							case "IconResource":
								_resourceIcon = ResourceIcon.Load(reader);
								break;
							case "Verb":
								MsiVerb verb = new MsiVerb(_config, this);
								verb.Load(reader);
								_verbs.Add(verb);
								break;
						}
					}
					else
					{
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
			writer.WriteStartElement("ProgId");
			writer.WriteAttributeString("name", _sProgIdName);
			writer.WriteAttributeString("description", _sDescription);
			ResourceIcon.Save(writer, _resourceIcon);
			foreach (MsiVerb verb in _verbs)
			{
				verb.Save(writer);
			}
			writer.WriteEndElement();
		}

		private class SortComparer : IComparer<MsiVerb>
		{
			public int Compare(MsiVerb x, MsiVerb y)
			{
				return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
			}
		}

		internal void Sort()
		{
			_verbs.Sort(new SortComparer());
		}

		#region IComparable<MsiProgId> Members

		public int CompareTo(MsiProgId other)
		{
			if (other == null)
			{
				return -1;
			}

			int compare = string.Compare(_sProgIdName, other.ProgIdName, true);
			if (compare != 0)
			{
				return compare;
			}
				
			compare = string.Compare(_sDescription, other.Description, true);
			if (compare != 0)
			{
				return compare;
			}
			
			// Past the name and description, any difference returns -1 and never 1, so this part
			// works as an equality test rather than an order. Icons count only by whether they are
			// present. Each verb here must match some verb in the other ProgId, and duplicates are
			// not counted.
			if (((object)this.ResourceIcon == null) ^ ((object)other.ResourceIcon == null))
			{
				return -1;
			}
				
			if (_verbs.Count != other.Verbs.Count)
			{
				return -1;
			}
			
			foreach (MsiVerb thisVerb in _verbs)
			{
				bool found = false;
				foreach (MsiVerb otherVerb in other.Verbs)
				{
					if (thisVerb.CompareTo(otherVerb) == 0)
					{
						found = true;
						break;
					}
				}
				
				if (!found)
				{
					return -1;
				}
			}

			return 0;
		}

		#endregion
	}
}
