/*
 * Holds the harvest section of a configuration: two flags plus ordered lists of harvest actions
 * and prerequisites. Load reads the flags from the section element's attributes, then its Action
 * and Prerequisite children, and skips anything else. Save writes the flags as attributes onto an
 * element the caller has already opened, followed by the children. The flag setters report edits
 * through Configuration.MarkChanged, while Changed reports a separate local flag that ResetChanged
 * clears.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Braretro.Common.Logging;

using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Class to hold Harvest Settings: Actions and Prerequisites
    /// </summary>
	[RenameSymbol(false, Inherit=true)]
	public class HarvestSettings : IConfigHandler
	{
		private const string c_sUseShellEx64Attribute = "useShellEx64";
        private const string c_sRegenSetupAttribute = "regenSetup";
        #region Data Members

        Configuration _config;
    	/// <summary>
    	/// The constructor sets useShellEx64 to false and regenSetup to true. Save writes only
    	/// non-default values, and Load keeps the default when an attribute is absent.
    	/// </summary>
    	bool _fUseShellEx64;
        bool _fRegenSetup;
        private readonly List<HarvestAction> _listActions = new List<HarvestAction>();
        private readonly List<HarvestPrerequisite> _listPrereqs = new List<HarvestPrerequisite>();
		bool _fChanged;
    	#endregion

        #region Properties
        public Configuration Config { get { return _config; } }
		public bool UseShellEx64
        {
			get { return _fUseShellEx64; }
        	set
			{
				// Marks the config changed only when the value actually changes.
				if (value != _fUseShellEx64)
				{
					_config.MarkChanged();
					_fUseShellEx64 = value;
				}
			}
        }
        public bool RegenSetup
        {
            get { return _fRegenSetup; }
            set
            {
                if (value != _fRegenSetup)
                {
                    _config.MarkChanged();
                    _fRegenSetup = value;
                }
            }
        }
        /// <summary>
        /// The lists are exposed directly; edits made through them do not mark the config changed.
        /// </summary>
        public List<HarvestAction> Actions { get { return _listActions; }}
        public List<HarvestPrerequisite> PreReqs {get { return _listPrereqs; }}
        #endregion

        public HarvestSettings(Configuration config)
        {
            _config = config;

            _fUseShellEx64 = false;
            _fRegenSetup = true;
        }

    	#region IConfigHandler Members

		public string Name
		{
			get { return "HarvestSettings"; }
		}

		public bool Changed
		{
			get { return _fChanged; }
		}

		/// <summary>
		/// Must be called with the reader on the section's start element, so the attributes are
		/// read before any Read call moves it. Parsed items are appended, because the lists are not
		/// cleared first.
		/// </summary>
		public void Load(XmlTextReader reader)
        {
			string sUseShellEx64 = reader.GetAttribute(c_sUseShellEx64Attribute);
        	if (!string.IsNullOrEmpty(sUseShellEx64))
			{
				_fUseShellEx64 = XmlConvert.ToBoolean(sUseShellEx64);
			}
            string sRegenSetup = reader.GetAttribute(c_sRegenSetupAttribute);
            if (!string.IsNullOrEmpty(sRegenSetup))
            {
                _fRegenSetup = XmlConvert.ToBoolean(sRegenSetup);
            }
			if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case HarvestAction.NodeName:
                                HarvestAction action = new HarvestAction(_config);
                                action.Load(reader);
                                _listActions.Add(action);
                                continue;
                            case HarvestPrerequisite.NodeName:
                                HarvestPrerequisite pre = new HarvestPrerequisite();
                                pre.Load(reader);
                                _listPrereqs.Add(pre);
                                continue;
                            default:
                                // Unknown elements are logged and skipped together with all their
                                // content. Reading stops once the depth returns to the element's
                                // own, which is its end tag, so that tag never reaches the break
                                // below.
                                Trace.WriteLine(string.Format("Skipping unknown element {0} in HarvestSettings", reader.Name));
                                if (!reader.IsEmptyElement)
                                {
                                    int iDepth = reader.Depth;
                                    while (reader.Read() && reader.Depth > iDepth)
                                    {
                                    }
                                }
                                continue;
                        }
                    }

                    // The first end tag not consumed above is the section's own.
                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }

            }
        }

		public void Save(XmlTextWriter writer)
        {
			// Attributes come first, because the writer does not accept attributes once child
			// elements have started.
			if (_fUseShellEx64)
			{
				writer.WriteAttributeString(c_sUseShellEx64Attribute, XmlConvert.ToString(_fUseShellEx64));
			}
			if (!_fRegenSetup)
			{
                writer.WriteAttributeString(c_sRegenSetupAttribute, XmlConvert.ToString(_fRegenSetup));
			}
            foreach (HarvestAction action in _listActions)
			{
                action.Save(writer);
			}

            foreach (HarvestPrerequisite pre in _listPrereqs)
            {
                pre.Save(writer);
            }
        }
		 #endregion

    	/// <summary>
    	/// Cause the collection to ignore any changes since last Save
    	/// </summary>
    	public void ResetChanged()
    	{
			_fChanged = false;
    	}
    }
}
