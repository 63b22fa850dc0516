using System;
using System.Xml;
using System.Collections.Generic;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Configuration object that holds the data regarding ProgIds.
	/// </summary>
	public class MsiProgId : IComparable<MsiProgId>
	{

		//========================================
		// Constructor.
		//========================================

		/// <summary>
        /// Constructor passed the configurable owner of this object.
		/// </summary>
		public MsiProgId(Configuration config)
		{
            // All writes through the property setters call MarkChanged on this config, so a null
            // config makes every change throw.
            _config = config;
			_sProgIdName = "";
			_sDescription = "";
			_resourceIcon = null;
            // The verb list shares the owning config, so adding or removing verbs marks that
            // config changed.
            _verbs = new ConfigList<MsiVerb>(_config);
		}

		//========================================
		// Public properties.
		//========================================

		/// <summary>
        /// Indicates the owning configuration for this MsiProgId object.
		/// </summary>
		public Configuration Config { get { return _config; } }


		/// <summary>
		/// The name of the ProgId.
		/// </summary>
		public string ProgIdName
		{
			get { return _sProgIdName; }
			set
			{
				if (value != _sProgIdName)
				{
					_config.MarkChanged();
					_sProgIdName = value;
				}
			}
		}

		/// <summary>
		/// The description of the ProgId.
		/// </summary>
		public string Description
		{
			get { return _sDescription; }
			set
			{
				if (value != _sDescription)
				{
					_config.MarkChanged();
					_sDescription = value;
				}
			}
		}

		/// <summary>
		/// The icon resource ID to use for documents from this ProgId.
		/// </summary>
		public ResourceIcon ResourceIcon
		{
			get { return _resourceIcon; }
			set
			{
				if (value != _resourceIcon)
				{
					_config.MarkChanged();
					_resourceIcon = value;
				}
			}
		}

		/// <summary>
		/// The Verbs that are allowed for this ProgId.
		/// </summary>
		public ConfigList<MsiVerb> Verbs {get { return _verbs; }}

		/// <summary>
		/// The name of the default Verb, if one exists.
		/// </summary>
		public string DefaultVerbName
		{
			get
			{
				// Returns the first verb flagged Default in list order; later flagged verbs are
				// ignored, and null means no verb is flagged.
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

		/// <summary>
		/// Gets a verb by its name.
		/// </summary>
		/// <param name="sName">The name of the verb to look up.</param>
		/// <returns>The verb item from the verbs list, or null if it does not exist.</returns>
		public MsiVerb GetVerbByName(string sName)
		{
			if (sName == null)
			{
				throw new ArgumentNullException("sName");
			}
			foreach (MsiVerb verb in _verbs)
			{
				// Case-insensitive ordinal match, so "Open" and "open" find the same verb; a verb
				// whose Name is null throws here.
				if (verb.Name.Equals(sName, StringComparison.OrdinalIgnoreCase))
				{
					return verb;
				}
			}
			return null;
		}

		//====================
		// Public methods.
		//====================

		/// <summary>
		/// Copy this item.
		/// </summary>
		/// <param name="config">The configuration to add the new object to.  This can be null to create an unowned object.</param>
		/// <returns>The copy of this item.</returns>
		public MsiProgId Copy(Configuration config)
		{
			// Fields on the new object are set directly rather than through the setters, so a
			// null config is allowed as the summary says.
			MsiProgId progiddNew = new MsiProgId(config);
			progiddNew._sProgIdName = _sProgIdName;
			progiddNew._sDescription = _sDescription;
			if (_resourceIcon != null)
			{
				// The icon is copied rather than shared, so editing the copy's icon leaves this
				// one untouched.
				progiddNew._resourceIcon = _resourceIcon.Copy();
			}
			foreach (MsiVerb verb in _verbs)
			{
				// Verb copies are parented to the new ProgId, so deleting them later removes them
				// from the copy, not from this one.
				progiddNew.Verbs.Add(verb.Copy(config, progiddNew));
			}
			return progiddNew;
		}

		/// <summary>
		/// Deletes this MsiProgId from the parent list and all of its child verbs.
		/// </summary>
		public void Delete()
		{
			// Each verb Delete removes itself from this list, so index 0 always holds the next
			// verb and the loop ends when the list is empty.
			while (_verbs.Count > 0)
			{
				_verbs[0].Delete();
			}
			// Removal is always from the active layer's list, whatever list this object was
			// actually loaded into.
			_config.Layers.ActiveLayer.MsiProgIds.Remove(this);
		}

		/// <summary>
		/// Gets the full path of this ProgId in XML.
		/// </summary>
		/// <returns>The full path of this ProgId, e.g. "ProgIds/ |PROGID|".</returns>
		public string GetFullPath()
		{
			// Uses a backslash separator, e.g. name "txtfile" gives "ProgIds\txtfile".
			return string.Format("ProgIds\\{0}", ProgIdName);
		}

        /// <summary>
        /// Loads the MsiProgId from XML.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Fields are set directly, bypassing the setters, so loading does not mark the config
            // changed; a missing attribute leaves null.
            _sProgIdName = reader.GetAttribute("name");
            _sDescription = reader.GetAttribute("description");

            if (!reader.IsEmptyElement)
            {
                // Reads children until the first end tag, which is this element's own end because
                // child elements handled here are expected to be self-closing.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string sNodeName = reader.Name;
                        switch (sNodeName)
                        {
                            case "IconResource":
                                // A later IconResource element replaces an earlier one.
                                _resourceIcon = ResourceIcon.Load(reader);
                                break;
                            case MsiVerb.XmlName:
                                MsiVerb verb = new MsiVerb(_config, this);
                                verb.Load(reader);
                                _verbs.Add(verb);
                                break;
                            // Unknown elements are skipped, but if one has content its end tag
                            // will stop this loop early.
                            default:
                                break;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            };
        }

		/// <summary>
		/// Saves the MsiProgId to XML.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
            writer.WriteStartElement("ProgId");
			writer.WriteAttributeString("name", _sProgIdName);
			writer.WriteAttributeString("description", _sDescription);
            // Null icon is passed through, so the static Save handles the missing-icon case.
            ResourceIcon.Save(writer, _resourceIcon);
			foreach (MsiVerb verb in _verbs)
			{
				verb.Save(writer);
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Sorts the child members.
		/// </summary>
		internal void Sort()
		{
			// Verb order is by name ignoring case; other fields do not affect order.
			_verbs.Sort(new SortComparer());
		}

        public int CompareTo(MsiProgId other)
        {
            // Check for null.
            if (other == null)
            {
                // A non-null item always sorts before null.
                return -1;
            }

            int iRet = String.Compare(_sProgIdName, other.ProgIdName, true);
            if (iRet != 0)
            {
                return iRet;
            }
            iRet = String.Compare(_sDescription, other.Description, true);
            if (iRet != 0)
            {
                return iRet;
            }
            // Only presence of an icon is compared, not its contents; this returns -1 either way
            // round, so the order is not symmetric.
            if ((_resourceIcon == null) ^ (other.ResourceIcon == null))
            {
                return -1;
            }
            // Differing verb counts give -1 regardless of which side has more.
            if (_verbs.Count != other.Verbs.Count)
            {
                return -1;
            }

            // Each verb needs some equal verb in the other list, so order does not matter, but
            // duplicates are not counted: {A,A} against {A,B} compares equal.
            foreach (MsiVerb verb in _verbs)
            {
                bool fFound = false;
                foreach (MsiVerb verbOther in other.Verbs)
                {
                    if (verb.CompareTo(verbOther) == 0)
                    {
                        fFound = true;
                        break;
                    }
                }
                if (fFound == false)
                {
                    return -1;
                }
            }

            // Zero means equal for editing purposes, not a total order; use SortComparer for
            // sorting.
            return 0;
        }

		//========================================
		// Private data members.
		//========================================

		/// <summary>
		/// The configuration that owns this object.
		/// </summary>
		private Configuration _config;

		/// <summary>
		/// The name of the ProgId.
		/// </summary>
		private string _sProgIdName;

		/// <summary>
		/// The description of the ProgId.
		/// </summary>
		private string _sDescription;

		/// <summary>
		/// The icon resource ID to use for documents in this ProgId.
		/// </summary>
        private ResourceIcon _resourceIcon;

		/// <summary>
		/// The list of verbs that will be applied to documents in this ProgId.
		/// </summary>
        private ConfigList<MsiVerb> _verbs;

		//========================================
		// Private helper classes.
		//========================================

		/// <summary>
		/// Comparer used to sort verbs based on their name (uses invariant casing compare).
		/// </summary>
		private class SortComparer : IComparer<MsiVerb>
		{
			public int Compare(MsiVerb x, MsiVerb y)
			{
				return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
			}
		}
	}
}
