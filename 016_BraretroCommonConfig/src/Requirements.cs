/*
 * Stores a list of typed requirements, such as a minimum OS version, for a Configuration and
 * writes each one as a Requirement element with type and value attributes. Clear, AddRequirement,
 * ReplaceRequirement and any RemoveRequirement that finds a match set the local changed flag and
 * call the owning Configuration's MarkChanged. Requirement maps between OS enum values and fixed
 * minosver version strings, and a nested comparer orders requirements by type and then by value.
 * Load appends parsed elements to the current list.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Braretro.Common.Config
{
    // Requirement is the configuration element that cooresponds to a Requirement node in the .XML
    //
    // Here is what it looks like:
    //      <Requirement type="minosver" value="5.1" />
    //
    // The minosver type gives the minimum OS version that the app is allowed to run on.
    //

    // Requirements is a configuration element that cooresponds to a "Requirements" node in the .XML.
    // This node is a parent to Requirement nodes.  Here's what it may look like:
    //      <Requirements>
    //        <Requirement type="minosver" value="5.1" />
    //      </Requirements>
    public class Requirements : IConfigHandler
    {
        private Configuration _config;
        private List<Requirement> _requirements;
        /// <summary>
        /// Tracks edits to this section since the last ResetChanged. Load and Sort do not set it.
        /// </summary>
        private bool _fChanged;

        // XML node names;
        const string c_RequirementElementName = "Requirement";
        const string c_RequirementTypeAttribName = "type";
        const string c_RequirementValueAttribName = "value";

        /// <summary>
        /// The wrapper reads through to the list instance that is current at the call. After
        /// ReplaceRequirement swaps in a new list, a wrapper obtained earlier still shows the old
        /// contents.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<Requirement> RequirementList
        {
            get {
                return _requirements.AsReadOnly(); 
            }
        }
 
        public Requirements(Configuration config)
        {
            _config = config;
            _requirements = new List<Requirement>();
            _fChanged = false;
        }

        public void Clear()
        {
            _requirements.Clear();
            _MarkChanged();
        }

        public void AddRequirement(Requirement req)
        {
            _requirements.Add(req);
            _MarkChanged();
        }

        // replace or add a requirement of the same type
        public void ReplaceRequirement(Requirement req)
        {
            // Builds a new list of every entry whose type differs, ignoring case, and then appends
            // req, so the replacement always ends up last. For example, [minosver 5.1, other x]
            // replaced with minosver 6.1 becomes [other x, minosver 6.1].
            var newList = new List<Requirement>(); 

            // replace any existing requirements with the same type
            for (int i = 0; i < _requirements.Count; i++)
            {
                if (!string.Equals(req.Type, _requirements[i].Type, StringComparison.OrdinalIgnoreCase))
                {
                    newList.Add(_requirements[i]);
                }
            }
            newList.Add(req);

            _requirements = newList;
            // Marks the section changed even when the new requirement equals the one it replaced.
            _MarkChanged();
        }
        
        public void RemoveRequirement(string type)
        {
            bool changed = false;

            // remove any existing requirements with the same type
            for (int i = 0; i < _requirements.Count; i++)
            {
                if (string.Equals(type, _requirements[i].Type, StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    _requirements.RemoveAt(i);
                    // Stepping back after RemoveAt rechecks the entry that shifted into slot i, so
                    // adjacent matches are all removed.
                    i--;
                }
            }
            
            // Only a removal that found a match flags a change. An unknown type leaves both flags
            // untouched.
            if (changed)
            {
                _MarkChanged();
            }
        }
        
        /// <summary>
        /// Every change is recorded both in this section's flag and on the owning Configuration.
        /// </summary>
        private void _MarkChanged()
        {
            _fChanged = true;
            _config.MarkChanged();
        }

        /// <summary>
        /// Sorts the requirement list.
        /// </summary>
        internal void Sort()
        {
            // Sorting reorders the entries without marking the section changed.
            _requirements.Sort(new SortComparer());
        }

        private class SortComparer : IComparer<Requirement>
        {
            public int Compare(Requirement x, Requirement y)
            {
                // Orders by type, then by value.
                int result = StringComparer.OrdinalIgnoreCase.Compare(x.Type, y.Type);
                if (result != 0)
                {
                    return result;
                }
                // Ordinal, case-insensitive comparison goes character by character, so "10.0"
                // sorts before "5.1" because '1' comes before '5'.
                return StringComparer.OrdinalIgnoreCase.Compare(x.Value, y.Value);
            }
        }

        #region Requirement class
        /// <summary>
        /// Immutable pair of a requirement type and a value, both required to be non-empty.
        /// </summary>
        public class Requirement
        {
            // Legal type
            public static string MinOsVerType = "minosver";
            // Keep these in ascending order
            public static Requirement WinXpRequirement = new Requirement(MinOsVerType, "5.1");
            public static Requirement Win2k3Requirement = new Requirement(MinOsVerType, "5.2");
            public static Requirement WinVistaRequirement = new Requirement(MinOsVerType, "6.0");
            public static Requirement Win7Requirement = new Requirement(MinOsVerType, "6.1");
            public static Requirement Win8Requirement = new Requirement(MinOsVerType, "6.2");
            public static Requirement Win81Requirement= new Requirement(MinOsVerType, "6.3");
            public static Requirement Win10Requirement= new Requirement(MinOsVerType, "10.0");
            
            public string Type { get; private set; }
            public string Value { get; private set; }

            /// <summary>
            /// A null or empty type or value throws ArgumentNullException, named after the matching
            /// XML attribute.
            /// </summary>
            public Requirement(string type, string value)
            {
                if (string.IsNullOrEmpty(type))
                {
                    throw new ArgumentNullException(c_RequirementTypeAttribName);
                }
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException(c_RequirementValueAttribName);
                }

                Type = type;
                Value = value;
            }

            /// <summary>
            /// Returns the shared static instance for each OS, so the same OS value always gives
            /// the same object. An OS with no entry throws a general Exception.
            /// </summary>
            public static Requirement GetRequirementFor(LayerOSCondition.OSValue os)
            {

                switch (os)
                {
                    case LayerOSCondition.OSValue.WinXP:
                        return WinXpRequirement;
                    case LayerOSCondition.OSValue.Win2k3:
                        return Win2k3Requirement;
                    case LayerOSCondition.OSValue.Vista:
                        return WinVistaRequirement;
                    case LayerOSCondition.OSValue.Win7:
                        return Win7Requirement;
                    case LayerOSCondition.OSValue.Win8:
                        return Win8Requirement;
                    case LayerOSCondition.OSValue.Win81:
                        return Win81Requirement;
                    case LayerOSCondition.OSValue.Win10:
                        return Win10Requirement;
                    default:
                        throw new Exception("Unknown requirement for os value: " + os);
                }
            }

            public static LayerOSCondition.OSValue? GetOSForRequirement(Requirement req)
            {
                // The type is compared with exact, case-sensitive equality, so "MinOsVer" gives
                // null here, unlike the case-insensitive matching in ReplaceRequirement and
                // RemoveRequirement.
                if (req.Type != MinOsVerType)
                {
                    return null;
                }

                // Matching is by prefix, in the order listed, so "6.1.7601" maps to Win7. A value
                // that matches none of the seven, such as "4.0", throws.
                if (req.Value.StartsWith(WinXpRequirement.Value))
                {
                    return LayerOSCondition.OSValue.WinXP;
                }
                if (req.Value.StartsWith(Win2k3Requirement.Value))
                {
                    return LayerOSCondition.OSValue.Win2k3;
                }
                if (req.Value.StartsWith(WinVistaRequirement.Value))
                {
                    return LayerOSCondition.OSValue.Vista;
                }
                if (req.Value.StartsWith(Win7Requirement.Value))
                {
                    return LayerOSCondition.OSValue.Win7;
                }
                if (req.Value.StartsWith(Win8Requirement.Value))
                {
                    return LayerOSCondition.OSValue.Win8;
                }
                if (req.Value.StartsWith(Win81Requirement.Value))
                {
                    return LayerOSCondition.OSValue.Win81;
                }
                if (req.Value.StartsWith(Win10Requirement.Value))
                {
                    return LayerOSCondition.OSValue.Win10;
                }

                throw new Exception("Unknown os for requirement: " + req.Value);
            }
        }
        #endregion
        #region IConfigHandler Members

        public string Name
        {
            get { return "Requirements"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Writes Requirement elements only, so the caller opens and closes the enclosing
        /// Requirements element.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            foreach (Requirement req in _requirements)
            {
                writer.WriteStartElement(c_RequirementElementName);
                writer.WriteAttributeString(c_RequirementTypeAttribName, req.Type);
                writer.WriteAttributeString(c_RequirementValueAttribName, req.Value);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// An empty Requirements element adds nothing. A Requirement element missing either
        /// attribute makes the Requirement constructor throw ArgumentNullException.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Loaded items are appended to the existing list without clearing it or
                    // marking it changed. The loop stops at the first end tag that is not a
                    // Requirement end tag.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == c_RequirementElementName)
                    {
                        string type = reader.GetAttribute(c_RequirementTypeAttribName);
                        string value = reader.GetAttribute(c_RequirementValueAttribName);
                        _requirements.Add(new Requirement(type, value));
                    }

                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name != c_RequirementElementName)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears only this section's flag, not the Configuration's.
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion
    }
}
