/*
 * Holds harvest options for a configuration as a config handler named "HarvestSettings": two
 * boolean attributes plus lists of actions and prerequisites. Save writes the attributes and child
 * elements into an element the caller opens, and Load reads them back, delegating each Action and
 * Prerequisite element to its own class and skipping unknown ones. Setting either option to a new
 * value marks the owning configuration changed rather than this object's own flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelvaZa.Config
{
    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    public class HarvestSettings : PelvaZa.Config.IConfigHandler
    {
        private const string c_sUseShellEx64Attribute = "useShellEx64";
        private const string c_sRegenSetupAttribute = "regenSetup";

        #region Construction

        /// <summary>
        /// Create a new settings object belonging to this configuration.
        /// </summary>
        /// <param name="config">The configuration this belongs to.</param>
        public HarvestSettings(Configuration config)
        {
            // Defaults are useShellEx64 false and regenSetup true; Save writes each only when it
            // differs from these, and Load keeps the current value when the attribute is absent.
            _config = config;
            _fUseShellEx64 = false;
            _fRegenSetup = true;
        }

        #endregion

        #region Public Members

        public Configuration Config
        {
            get { return _config; }
        }

        public List<HarvestAction> Actions
        {
            get { return _listActions; }
        }

        public List<HarvestPrerequisite> PreReqs
        {
            get { return _listPrereqs; }
        }

        /// <summary>
        /// Both option setters mark the configuration changed only when the value actually changes.
        /// </summary>
        public bool UseShellEx64
        {
            get { return _fUseShellEx64; }
            set
            {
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
        #endregion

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
        /// Expects the reader on the handler's element. Actions and prerequisites are appended to
        /// the existing lists, not replacing them, so loading twice into one object duplicates
        /// them.
        /// </summary>
        public void Load(System.Xml.XmlTextReader reader)
        {
            string sUseShellEx64 = reader.GetAttribute(c_sUseShellEx64Attribute);
            if (!string.IsNullOrEmpty(sUseShellEx64))
                _fUseShellEx64 = System.Xml.XmlConvert.ToBoolean(sUseShellEx64);

            string sRegenSetup = reader.GetAttribute(c_sRegenSetupAttribute);
            if (!string.IsNullOrEmpty(sRegenSetup))
                _fRegenSetup = System.Xml.XmlConvert.ToBoolean(sRegenSetup);

            if (reader.IsEmptyElement)
                return;

            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case HarvestAction.NodeName:
                            HarvestAction action = new HarvestAction(_config);
                            action.Load(reader);
                            _listActions.Add(action);
                            break;

                        case HarvestPrerequisite.NodeName:
                            HarvestPrerequisite prereq = new HarvestPrerequisite();
                            prereq.Load(reader);
                            _listPrereqs.Add(prereq);
                            break;

                        // An unknown element with content is read through to its end tag at the
                        // same depth, so its children are not dispatched and its end tag does not
                        // stop the outer loop.
                        default:
                            Trace.WriteLine(String.Format("Skipping unknown element {0} in HarvestSettings", reader.Name));
                            if (!reader.IsEmptyElement)
                            {
                                int depth = reader.Depth;
                                while (reader.Read() && !(reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Depth == depth))
                                {
                                }
                            }
                            break;
                    }
                }
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Attributes are written before any child element because XmlTextWriter accepts attributes
        /// only while the start tag is still open.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            if (_fUseShellEx64)
                writer.WriteAttributeString(c_sUseShellEx64Attribute, System.Xml.XmlConvert.ToString(_fUseShellEx64));

            if (!_fRegenSetup)
                writer.WriteAttributeString(c_sRegenSetupAttribute, System.Xml.XmlConvert.ToString(_fRegenSetup));

            foreach (HarvestAction actionInfo in _listActions)
            {
                actionInfo.Save(writer);
            }

            foreach (HarvestPrerequisite preReq in _listPrereqs)
            {
                preReq.Save(writer);
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion

        #region Private Data

        private Configuration _config;
        private readonly List<HarvestAction> _listActions = new List<HarvestAction>();
        private readonly List<HarvestPrerequisite> _listPrereqs = new List<HarvestPrerequisite>();
        private bool _fUseShellEx64;
        private bool _fRegenSetup;
        private bool _fChanged;

        #endregion
    }
}
