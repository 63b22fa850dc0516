/*
 * Keeps an ordered list of requirements, each a non-empty type string paired with a non-empty
 * value string, saved as Requirement elements with type and value attributes. Add, Replace, Remove
 * and Clear set a local change flag and forward the change to the owning Configuration. Load
 * appends parsed entries without doing either. The nested Requirement type also translates between
 * LayerOSCondition.OSValue members and minosver requirements whose values are dotted OS version
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections.ObjectModel;

namespace PelvaZa.Config
{
	public class Requirements : IConfigHandler
	{
		// Individual Layer Requirement
		public class Requirement
		{
			public string Type
			{
				get;
				private set;
			}
			public string Value
			{
				get;
				private set;
			}

			/// <summary>
			/// Empty strings are rejected like null. Both cases throw ArgumentNullException naming
			/// the XML attribute, type or value.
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
			/// These shared instances are what GetRequirementFor hands out, so every call for the
			/// same OSValue returns the same object.
			/// </summary>
			public static string MinOsVerType = "minosver";
			public static Requirement WinXpRequirement = new Requirement(MinOsVerType, "5.1");
			public static Requirement Win2k3Requirement = new Requirement(MinOsVerType, "5.2");
			public static Requirement WinVistaRequirement = new Requirement(MinOsVerType, "6.0");
			public static Requirement Win7Requirement = new Requirement(MinOsVerType, "6.1");
			public static Requirement Win8Requirement = new Requirement(MinOsVerType, "6.2");
			public static Requirement Win81Requirement = new Requirement(MinOsVerType, "6.3");
			public static Requirement Win10Requirement = new Requirement(MinOsVerType, "10.0");
			public static Requirement Win11Requirement = new Requirement(MinOsVerType, "10.0.22000");

			/// <summary>
			/// An OSValue with no case here throws a plain Exception instead of returning null.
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
					case LayerOSCondition.OSValue.Win11:
						return Win11Requirement;
					default:
						throw new Exception("Unknown requirement for os value: " + os.ToString());
				}
			}

			/// <summary>
			/// Returns null for any type other than minosver, compared with ==, so
			/// case-sensitively. Values are tested by prefix in the order written, so "6.1.7601"
			/// fails the 5.1, 5.2 and 6.0 checks and maps to Win7.
			/// </summary>
			public static LayerOSCondition.OSValue? GetOSForRequirement(Requirement req)
			{
				if (req.Type != MinOsVerType)
				{
					return null;
				}
				if (req.Value.StartsWith(WinXpRequirement.Value))
				{
					return LayerOSCondition.OSValue.WinXP;
				}
				else if (req.Value.StartsWith(Win2k3Requirement.Value))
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
				// "10.0" is also a prefix of Win11Requirement's value, so both land here and the
				// build number decides. "10.0.22621" has build 22621 and gives Win11, while "10.0"
				// parses with build -1 and gives Win10.
				if (req.Value.StartsWith(Win10Requirement.Value))
				{
					Version ver = Version.Parse(req.Value);
					if (ver.Build < 22000)
					{
						return LayerOSCondition.OSValue.Win10;
					}
					else if (ver.Build >= 22000)
					{
						return LayerOSCondition.OSValue.Win11;
					}
				}
				// A minosver value that matches no prefix, such as "4.0", ends here.
				throw new Exception("Unknown os for requirement: " + req.Value);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="config"></param>
		public Requirements(Configuration config)
		{
			_config = config;
			_requirements = new List<Requirement>();
			_fChanged = false;
		}

		/// <summary>
		/// Wraps the list instance current at the time of the call. After ReplaceRequirement swaps
		/// in a new list, an earlier view still shows the old entries.
		/// </summary>
		public ReadOnlyCollection<Requirement> RequirementList
		{
			get
			{
				return _requirements.AsReadOnly();
			}
		}

		/// <summary>
		/// Marks changed even when the list was already empty.
		/// </summary>
		public void Clear()
		{
			_requirements.Clear();
			_MarkChanged();
		}

		/// <summary>
		/// There is no duplicate check, so a second entry of an existing type keeps both;
		/// ReplaceRequirement keeps one per type.
		/// </summary>
		public void AddRequirement(Requirement req)
		{
			_requirements.Add(req);
			_MarkChanged();
		}
		/// <summary>
		/// Drops every entry whose type matches req.Type ignoring case, then appends req at the
		/// end. For example, [minosver 6.1, other X] replaced with minosver 10.0 becomes [other X,
		/// minosver 10.0]. It always marks changed.
		/// </summary>
		public void ReplaceRequirement(Requirement req)
		{
			List<Requirement> newList = new List<Requirement>();
			for (int i = 0; i < _requirements.Count;i++)
			{
				if (!string.Equals(req.Type, _requirements[i].Type, System.StringComparison.OrdinalIgnoreCase))
				{
					newList.Add(_requirements[i]);
				}
			}
			newList.Add(req);
			_requirements = newList;
			_MarkChanged();
		}

		public void RemoveRequirement(string type)
		{
			bool changed = false;
			// Walks backwards so RemoveAt cannot shift entries not yet visited. Every
			// case-insensitive match is removed, and change is marked only if at least one was.
			for (int i = _requirements.Count - 1; i >= 0; i--)
			{
				if (string.Equals(type, _requirements[i].Type, System.StringComparison.OrdinalIgnoreCase))
				{
                    changed = true;
					_requirements.RemoveAt(i);
				}
			}
            if (changed)
            {
                _MarkChanged();
            }
		}

		/// <summary>
		/// Sets both this handler's flag and the Configuration's; ResetChanged clears only the
		/// local one.
		/// </summary>
		void _MarkChanged()
		{
			_fChanged = true;
			_config.MarkChanged();
		}

		#region IConfigHandler implementation

		/// <summary>
		/// Gets element name the type of handled configuration
		/// </summary>
		public string Name
		{
			get { return "Requirements"; }
		}

		/// <summary>
		/// Indicates whether the handled configuration was changed
		/// </summary>
		public bool Changed
		{
			get { return _fChanged; }
		}

		/// <summary>
		/// Save handled configuration to the specified xml writer
		/// </summary>
		/// <param name="writer"></param>
		public void Save(XmlTextWriter writer)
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
		/// Load handled configuration from the specified xml writer
		/// </summary>
		/// <param name="reader"></param>
		public void Load(XmlTextReader reader)
		{
			// Appends to the current list without clearing it first and without marking changed,
			// so loading twice doubles the entries.
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					// Matches Requirement elements only, not their end tags. A missing type or
					// value throws from the Requirement constructor.
					if (reader.NodeType == XmlNodeType.Element && reader.Name == c_RequirementElementName)
					{
						string type = reader.GetAttribute(c_RequirementTypeAttribName);
						string value = reader.GetAttribute(c_RequirementValueAttribName);
						_requirements.Add(new Requirement(type, value));
					}

					// Stops at the first end tag that is not a Requirement end tag.
					if (reader.NodeType == XmlNodeType.EndElement && reader.Name != c_RequirementElementName)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Reset changed status
		/// </summary>
		public void ResetChanged()
		{
			_fChanged = false;
		}

		#endregion

		private Configuration _config;
		private List<Requirement> _requirements;
		private bool _fChanged;

		/// <summary>
		/// Reorders in place and does not mark changed.
		/// </summary>
		internal void Sort()
		{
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
				// Ordinal comparison means "6.10" sorts before "6.2", because '1' is less than
				// '2'.
				return StringComparer.OrdinalIgnoreCase.Compare(x.Value, y.Value);
			}
		}

		const string c_RequirementElementName = "Requirement";
		const string c_RequirementTypeAttribName = "type";
		const string c_RequirementValueAttribName = "value";
	}
}
