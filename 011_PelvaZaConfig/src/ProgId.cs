/*
 * Models a ProgId registration of a Layer: a name, a description, an optional URL-protocol flag,
 * an optional resource icon and a list of Verb objects that refer back to this ProgId. Load reads
 * the attributes and the IconResource and Verb child elements, and Save writes them inside a
 * ProgId element. Setters report edits to the layer's configuration. Copy rebuilds the whole tree
 * for another layer, and Delete removes the verbs before leaving the layer's ProgIds list.
 * CompareTo returns 0 only when the content matches.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;
using PelvaZa.Config.Extensions;
using PelvaZa.Core;
using PelvaZa.Core.Images.Icon;

namespace PelvaZa.Config
{
    public partial class ProgId : IComparable<ProgId>
    {
        private Layer _layer;

        private string _sName;
        private string _sDescription;
        /// <summary>
        /// Has three states: true, false, or null for absent. A new ProgId starts at false, Load
        /// sets null when the urlProtocol attribute is missing, and Save then omits the attribute.
        /// </summary>
        private bool? _urlProtocol;
        private ResourceIcon _resourceIcon;
        private ConfigList<Verb> _verbs;
    }

    public partial class ProgId
    {
        public Layer Layer
        {
            get { return _layer; }
        }

        public string Name
        {
            get { return _sName; }
            set
            {
                if (value != _sName)
                {
                    _layer.Config.MarkChanged();
                    _sName = value;
                }
            }
        }

        public string Description
        {
            get { return _sDescription; }
            set
            {
                if (value != _sDescription)
                {
                    _layer.Config.MarkChanged();
                    _sDescription = value;
                }
            }
        }

        public bool? UrlProtocol
        {
            get { return _urlProtocol; }
            set
            {
                if (value != _urlProtocol)
                {
                    _layer.Config.MarkChanged();
                    _urlProtocol = value;
                }
            }
        }

        public ResourceIcon ResourceIcon
        {
            get { return _resourceIcon; }
            set
            {
                if(value != _resourceIcon)
                {
                    _layer.Config.MarkChanged();
                    _resourceIcon = value;
                }
            }
        }

        public ConfigList<Verb> Verbs
        {
            get { return _verbs; }
        }

        /// <summary>
        /// Returns the name of the first verb flagged Default, in list order, or null when no verb
        /// is flagged. Later defaults are ignored.
        /// </summary>
        public string DefaultVerbName
        {
            get
            {
                foreach (var verb in _verbs)
                {
                    if (verb.Default)
                        return verb.Name;
                }
                return null;
            }
        }

        public ProgId(Layer layer)
        {
            _layer = layer;
            _sName = "";
            _sDescription = "";
            _resourceIcon = null;
            _urlProtocol = false;
            _verbs = new ConfigList<Verb>(_layer);
        }

        /// <summary>
        /// Scans the list with ordinal case-insensitive matching, so "Open" finds a verb named
        /// "open". Returns the first match or null, and a null argument throws.
        /// </summary>
        public Verb GetVerbByName(string sName)
        {
            if( sName == null )
                throw new ArgumentNullException("sName");
            foreach( var verb in _verbs )
            {
                if( verb.Name.Equals(sName, StringComparison.OrdinalIgnoreCase) )
                {
                    return verb;
                }
            }
            return null;
        }

        /// <summary>
        /// Each verb is copied with the new ProgId as its owner, so copied verbs point at the copy
        /// rather than at this instance. The icon is duplicated rather than shared, and the setters
        /// flag the target layer's configuration for each differing value.
        /// </summary>
        public ProgId Copy(Layer layer)
        {
            ProgId progId = new ProgId(layer);
            progId.Name = _sName;
            progId.Description = _sDescription;

            if(_resourceIcon != null)
                progId.ResourceIcon = _resourceIcon.Copy();

            progId.UrlProtocol = _urlProtocol;

            foreach (var verb in _verbs)
            {
                progId.Verbs.Add(verb.Copy(layer, progId));
            }

            return progId;
        }

        public void Delete()
        {
            // Deletes the front verb each time and re-reads Count, so the loop ends only if each
            // Verb.Delete shrinks this list.
            while (_verbs.Count > 0)
            {
                _verbs[0].Delete();
            }

            _layer.ProgIds.Remove(this);
        }

        public string GetFullPath()
        {
            // Builds a backslash-separated path under ProgIds; a name of "abc" gives ProgIds\abc.
            return string.Format("ProgIds\\{0}", Name);
        }

        public void Load(XmlTextReader reader)
        {
            _sName = reader.GetAttribute("name");
            _sDescription = reader.GetAttribute("description");
            var attVal = reader.GetAttribute("urlProtocol");
            // XmlConvert.ToBoolean accepts true, false, 1 or 0 and throws FormatException for
            // anything else.
            _urlProtocol = (attVal != null ? (bool?)XmlConvert.ToBoolean(attVal) : null);

            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // IconResource and Verb children are read and other tags are passed over.
                        // The first EndElement ends the loop.
                        switch(reader.Name)
                        {
                            case "IconResource":
                                 _resourceIcon = ResourceIcon.Load(reader);
                            break;
                            case "Verb":
                                Verb verb = new Verb(_layer, this);
                                verb.Load(reader);
                                _verbs.Add(verb);
                            break;
                        }                        
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }            
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement("ProgId");
            writer.WriteAttributeString("name", _sName);
            writer.WriteAttributeString("description", _sDescription);

            // Written only when set, so a null flag survives a save and reload as null.
            if(_urlProtocol != null)
                writer.WriteAttributeString("urlProtocol", XmlConvert.ToString(_urlProtocol.Value));

            ResourceIcon.Save(writer, _resourceIcon);

            foreach (var verb in _verbs)
            {
                verb.Save(writer);
            }

            writer.WriteEndElement();
        }

        internal void Sort()
        {
            // Orders verbs by name using ordinal case-insensitive comparison.
            _verbs.Sort(new SortComparer());
        }

        /// <summary>
        /// Names and then descriptions order case-insensitively. After that, any mismatch returns
        /// -1 whichever side is compared first, so a.CompareTo(b) and b.CompareTo(a) can both be
        /// -1.
        /// </summary>
        public int CompareTo(ProgId other)
        {
            if (other == null)
                return -1;

            int temp = string.Compare(_sName, other.Name, true);
            if (temp != 0)
                return temp;

            temp = string.Compare(_sDescription, other.Description, true);
            if (temp != 0)
                return temp;

            if (_urlProtocol != other.UrlProtocol)
                return -1;

            // Icons are compared only for presence, so two different non-null icons pass this
            // check.
            if ((_resourceIcon == null) != (other.ResourceIcon == null))
                return -1;

            if (_verbs.Count != other.Verbs.Count)
                return -1;

            // Each verb here must have some verb in other with CompareTo equal to 0, in any order.
            // Matches may repeat, so with equal counts {A, A} against {A, B} still returns 0.
            foreach (var v1 in _verbs)
            {
                bool bFound = false;
                foreach (var v2 in other.Verbs)
                {
                    if (v1.CompareTo(v2) == 0)
                    {
                        bFound = true;
                        break;
                    }
                }

                if( !bFound )
                    return -1;
            }

            return 0;
        }

        private class SortComparer : IComparer<Verb>
        {
            public int Compare(Verb x, Verb y)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }
        }
    }
}
