using System;
using System.Xml;

namespace Braretro.Common.Config
{
	/// <summary>
	/// Represents a verb that is applicable to an associated file type
	/// </summary>
	public class MsiVerb : IComparable<MsiVerb>
	{
		public Configuration Config { get { return _config; } }

		/// <summary>
		/// The name of the verb as it will appear in the
		/// shell.
		/// </summary>
		public string Name
		{
			get { return _sName; }
			set
			{
				if (value != _sName)
				{
					_config.MarkChanged();
					_sName = value;
				}
			}
		}

		/// <summary>
		/// The command name that appears in the registry.
		/// </summary>
		public string CommandName
		{
			// Null reads as empty; the setters also store empty for null.
			get { return _sCommandName == null ? string.Empty : _sCommandName; }
			set
			{
				string sNewValue = value == null ? string.Empty : value;
				// Compared after null becomes empty, so setting null over empty is no change.
				if (sNewValue != _sCommandName)
				{
					_config.MarkChanged();
					_sCommandName = sNewValue;
				}
			}
		}

		/// <summary>
		/// Contains the command to run with the verb....
		/// </summary>
		public string Target
		{
			get{return _sTarget == null ? string.Empty : _sTarget;}
			set
			{
				string sNewValue = value == null ? string.Empty : value;
				if (sNewValue != _sTarget)
				{
					_config.MarkChanged();
					_sTarget = sNewValue;
				}
			}
		}

		/// <summary>
		/// Contains the command line arguments, if any.
		/// </summary>
		public string Arguments
		{
			get { return _sArguments == null ? string.Empty : _sArguments; }
			set
			{
				string sNewValue = value == null ? string.Empty : value;
				if (sNewValue != _sArguments)
				{
					_config.MarkChanged();
					_sArguments = sNewValue;
				}
			}
		}

		/// <summary>
		/// Indicates if the verb is the default run for files of this type.
		/// </summary>
		public bool Default
		{
			get { return _fDefault; }
			set
			{
				if (value != _fDefault)
				{
					_config.MarkChanged();
					_fDefault = value;
				}
			}
		}

		/// <summary>
		/// Delete and GetFullPath use this parent and throw if it is null.
		/// </summary>
		public MsiProgId Parent
		{
			get { return _parent; }
			set
			{
				if (value != _parent)
				{
					_config.MarkChanged();
					_parent = value;
				}
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
        /// <param name="config">The configuration that owns this object.</param>
        /// <param name="parent">The parent MsiProgId that owns this object.</param>
		public MsiVerb(Configuration config, MsiProgId parent)
		{
		    _config = config;
			_parent = parent;
			_sName = "";
			_sCommandName = "";
			_sTarget = "";
			_sArguments = "";
			_fDefault = false;
		}

		/// <summary>
		/// Copies the values from one VmVerb to another.
		/// </summary>
        /// <param name="config">The configuration that is linked to this object.</param>
		/// <param name="newParent">The parent object for the newly created copy.</param>
		/// <returns>The copy of this object, that does not refer to this object but that has the same values as this object.</returns>
		public MsiVerb Copy(Configuration config, MsiProgId newParent)
		{
			// Goes through the setters, so it marks the new config changed and a null config
			// throws.
			return new MsiVerb(config, newParent)
				   {
					   Arguments = _sArguments,
					   CommandName = _sCommandName,
					   Default = _fDefault,
					   Target = _sTarget,
					   Name = _sName
				   };
		}

		/// <summary>
		/// Deletes this verb from the parent list.
		/// </summary>
		public void Delete()
		{
			_parent.Verbs.Remove(this);
		}

		/// <summary>
		/// Gets the full path of this Verb in XML.
		/// </summary>
		/// <returns>The full path of this Verb, e.g. "ProgIds/PROGID/Open".</returns>
		public string GetFullPath()
		{
			return string.Format("{0}\\{1}", _parent.GetFullPath(), Name);
		}

		/// <summary>
		/// Loads the MsiVerb from XML.
		/// </summary>
		public void Load(XmlTextReader reader)
		{
			// Fields are set directly without marking changed; missing attributes leave null,
			// which the getters show as empty.
			_sName = reader.GetAttribute(c_sNameAttribute);
			_sCommandName = reader.GetAttribute(c_sCommandAttribute);
			_sTarget = reader.GetAttribute(c_sTargetAttribute);
			_sArguments = reader.GetAttribute(c_sArgumentsAttribute);
			string sDefault = reader.GetAttribute(c_sDefaultAttribute);
			if (sDefault != null)
			{
				// XmlConvert accepts only "true", "false", "1" or "0" and throws otherwise.
				_fDefault = XmlConvert.ToBoolean(sDefault);
			}
			else
			{
				_fDefault = false;
			}
		}

		/// <summary>
		/// Saves the MsiVerb to XML.
		/// </summary>
		public void Save(XmlTextWriter writer)
		{
			writer.WriteStartElement(XmlName);
			writer.WriteAttributeString(c_sNameAttribute, _sName);
			writer.WriteAttributeString(c_sCommandAttribute, _sCommandName);
			writer.WriteAttributeString(c_sTargetAttribute, _sTarget);
			writer.WriteAttributeString(c_sArgumentsAttribute, _sArguments);
			// The default attribute is written only when true; Load reads its absence as false.
			if (_fDefault)
			{
				writer.WriteAttributeString(c_sDefaultAttribute, XmlConvert.ToString(_fDefault));
			}
			writer.WriteEndElement();
		}

		public int CompareTo(MsiVerb other)
		{
			// Check for null.
			if (other == null)
			{
				return -1;
			}

			// Name and command ignore case, but arguments and target are case-sensitive.
			int iRet = String.Compare(_sName, other.Name, true);
			if (iRet != 0)
			{
				return iRet;
			}
			iRet = String.Compare(_sCommandName, other.CommandName, true);
			if (iRet != 0)
			{
				return iRet;
			}
			// Reads the raw fields, so a null field after Load compares below empty and differs
			// from a verb holding empty.
			iRet = String.Compare(_sArguments, other.Arguments);
			if (iRet != 0)
			{
				return iRet;
			}
			iRet = String.Compare(_sTarget, other.Target);
			if (iRet != 0)
			{
				return iRet;
			}
			if (_fDefault != other.Default)
			{
				// When only Default differs, the default verb sorts first.
				return _fDefault ? -1 : 1;
			}
			return 0;
		}

		//========================================
		// Public static members.
		//========================================

		/// <summary>
		/// The XML node name to use for verbs.
		/// </summary>
// ReSharper disable MemberCanBePrivate.Global
		public const string XmlName = "Verb";
// ReSharper restore MemberCanBePrivate.Global

		//========================================
		// Private static members.
		//========================================

		private const string c_sNameAttribute = "name";
		private const string c_sCommandAttribute = "command";
		private const string c_sTargetAttribute = "target";
		private const string c_sArgumentsAttribute = "arguments";
		private const string c_sDefaultAttribute = "default";

		//========================================
		// Private data members.
		//========================================

        /// <summary>
        /// The configuration that owns this object.
        /// </summary>
		readonly private Configuration _config;

		/// <summary>
		/// The name of the verb.
		/// </summary>
		private string _sName;

		/// <summary>
		/// The command name to register in the registry, of the form "script.exe %%s".
		/// </summary>
		private string _sCommandName;

		/// <summary>
		/// The target to run, e.g. "notepad.exe".
		/// <para>This can be empty when a DDE or script command only is being provided.</para>
		/// </summary>
		private string _sTarget;

		/// <summary>
		/// The arguments that are inserted prior to the "%%1" placeholder when creating the command string.
		/// </summary>
		private string _sArguments;

		/// <summary>
		/// Indicates if the verb is designated as the default action.  Only one verb should have this set to true.
		/// </summary>
		private bool _fDefault;

		/// <summary>
		/// The parent object, or null if the parent has not yet been determined.
		/// </summary>
		private MsiProgId _parent;
	}
}
