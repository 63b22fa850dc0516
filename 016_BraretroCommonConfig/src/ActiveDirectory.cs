using System;
using System.Xml;
using Braretro.Common.Utility;
using Braretro.Common.Config;

namespace Braretro.Common.Config
{
    /// <summary>
    /// This is the ActiveDirectory configuration handler.
    /// Use it to set the domain and security group permissions used when initializing a virtual app.
    /// </summary>
    public class ActiveDirectory : IConfigHandler
    {
        private const string c_sDomainAttribute = "domain";
        private const string c_sGroupAttribute = "group";

        /// <summary>
        /// Caption, domains, groups. Example: "App", "corp", "Admins" gives "App;corp;Admins",
        /// which FromShimParameter splits back.
        /// </summary>
        private const string c_sOnInitializeParameterFormat = "{0};{1};{2}";

        private readonly Configuration _config;
        private string _sDomainPermissions;
        private string _sGroupPermissions;
        private bool _fChanged;

        /// <summary>
        /// Semicolon-delimited array of Active Directory domain names
        /// </summary>
        public string DomainPermissions
        {
            get
            {
                return _sDomainPermissions;
            }
            set
            {
                // Null is rejected so "no permissions" is always the empty string, which Save
                // omits.
                if (value == null)
                    throw new ArgumentNullException("DomainPermissions");

                // Assigning the current value leaves both this handler and the configuration
                // unchanged.
                if (value != _sDomainPermissions)
                {
                    _sDomainPermissions = value;
                    _MarkChanged();
                }
            }
        }

        /// <summary>
        /// Semicolon-delimited array of Active Directory group names
        /// </summary>
        public string GroupPermissions
        {
            get
            {
                return _sGroupPermissions;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("GroupPermissions");

                if (value != _sGroupPermissions)
                {
                    _sGroupPermissions = value;
                    _MarkChanged();
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ActiveDirectory(Configuration config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            _sDomainPermissions = String.Empty;
            _sGroupPermissions = String.Empty;

            _config = config;
        }

        /// <summary>
        /// Gets the shim parameter for this configuration (build time)
        /// </summary>
        /// <returns>Shim parameter string</returns>
        public string ToShimParameter(string sCaption)
        {
            if (sCaption == null)
                throw new ArgumentNullException("sCaption");

            // The caption must not contain ';'. FromShimParameter takes the first two semicolons
            // as slot boundaries, so only the group slot may hold further semicolons.
            return String.Format(c_sOnInitializeParameterFormat,
                sCaption, _sDomainPermissions, _sGroupPermissions);
        }

        /// <summary>
        /// Sets this configuration from a shim parameter string (runtime)
        /// </summary>
        public void FromShimParameter(string shimParam)
        {
            // A param is passed, domain and user names
            int iFirstIndex = shimParam.IndexOf(';');
            // At least two semicolons are required. Everything after the second one becomes
            // GroupPermissions.
            if (iFirstIndex < 0)
                throw new InvalidOperationException("Invalid AD shim parameter");

            // Skip the first slot (virtual app name)
            int iSecondIndex = shimParam.IndexOf(';', iFirstIndex + 1);
            if (iSecondIndex < 0)
                throw new InvalidOperationException("Invalid AD shim parameter");

            // Next slot is domain permissions
            this.DomainPermissions = shimParam.Substring(
                iFirstIndex + 1, iSecondIndex - iFirstIndex - 1);

            // Last slot is user permissions
            this.GroupPermissions = shimParam.Substring(iSecondIndex + 1);
        }

        private void _MarkChanged()
        {
            _fChanged = true;
            // The owning configuration is marked changed too, so a change here makes the whole
            // configuration dirty.
            _config.MarkChanged();
        }



        #region IConfigHandler Members

        /// <summary>
        /// Name of this ADConfig section's XML tag
        /// </summary>
        public string Name
        {
            get
            {
                return "ActiveDirectory";
            }
        }

        /// <summary>
        /// Whether anything in this handler has changed since the last save
        /// </summary>
        public bool Changed
        {
            get
            {
                return _fChanged;
            }
        }

        /// <summary>
        /// Saves this ADConfig settings by writing directly to the specified XmlTextWriter
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // Empty values are not written. Load then sees no attribute and keeps its current
            // value.
            if (!String.IsNullOrEmpty(_sDomainPermissions))
            {
                writer.WriteAttributeString(c_sDomainAttribute, _sDomainPermissions);
            }

            if (!String.IsNullOrEmpty(_sGroupPermissions))
            {
                writer.WriteAttributeString(c_sGroupAttribute, _sGroupPermissions);
            }
        }

        /// <summary>
        /// Loads this ADConfig settings by reading directly to the specified XmlTextReader
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // The reader must be positioned on the ActiveDirectory element itself.
            if (reader.Name != this.Name)
                throw new ArgumentException("Must be reading an ActiveDirectory node", "reader");

            string sDomainPermissions = reader.GetAttribute(c_sDomainAttribute);
            // A missing or empty attribute keeps the current value instead of clearing it. Loading
            // bypasses the setters, so it never marks anything changed.
            if (!String.IsNullOrEmpty(sDomainPermissions)) {
                _sDomainPermissions = sDomainPermissions;
            }

            string sUserPermissions = reader.GetAttribute(c_sGroupAttribute);
            if (!String.IsNullOrEmpty(sUserPermissions)) {
                _sGroupPermissions = sUserPermissions;
            }
        }

        /// <summary>
        /// Clears the changed-since-last-save flag
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }

        #endregion
    }
}
