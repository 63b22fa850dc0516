using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace PelvaZa.Config
{
    /// <summary>
    /// A configuration handler for ActiveDirectory. When updating this class, the configuration schema must <b>also</b> be updated
    /// </summary>
    public class ActiveDirectory : IConfigHandler
    {
        #region Constants

        private const string c_sDomainAttribute = "domain";
        private const string c_sGroupAttribute = "group";

        /// <summary>
        /// Caption, domain permissions and group permissions joined by semicolons. For example,
        /// caption "AD" with domain "r" and group "rw" gives "AD;r;rw".
        /// </summary>
        private const string c_sOnInitializeParameterFormat = "{0};{1};{2}";
        #endregion

        /// <summary>
        /// The owning configuration; each real change here is reported to it through _MarkChanged.
        /// </summary>
        private readonly Configuration _config;

        private string _sDomainPermissions;
        private string _sGroupPermissions;

        private Boolean _fChanged; // Has there been anything changed in this node

        /// <summary> The Domain permission defined for the LDAP manager security </summary>
        public string DomainPermissions
        {
            get { return _sDomainPermissions; }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DomainPermissions");
                }

                // Only a differing value marks this handler and its configuration changed, so
                // assigning the same value leaves Changed as it was.
                if (value != _sDomainPermissions)
                {
                    _sDomainPermissions = value;
                    _MarkChanged();
                }
            }
        }

        /// <summary> The Group permission defined for the LDAP manager security </summary>
        public string GroupPermissions
        {
            get { return _sGroupPermissions; }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("GroupPermissions");
                }

                if (value != _sGroupPermissions)
                {
                    _sGroupPermissions = value;
                    _MarkChanged();
                }
            }
        }

        #region Methods

        [ExcludeFromCodeCoverage]
        public ActiveDirectory(Configuration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // Both start empty rather than null, so ToShimParameter always has text to format and
            // Save writes neither attribute.
            _sDomainPermissions = string.Empty;
            _sGroupPermissions = string.Empty;

            _config = config;
        }

        /// <summary>
        /// Convert Configuration contents to a string shim parameter.
        /// This method is the companion of the FromShimParameter method
        /// </summary>
        public string ToShimParameter(string sCaption)
        {
            if (sCaption == null)
            {
                throw new ArgumentNullException("sCaption");
            }

            // For the string to read back through FromShimParameter, the caption and domain
            // permissions must contain no semicolon. The group value may contain one, because it
            // takes everything after the second semicolon.
            return string.Format(c_sOnInitializeParameterFormat, sCaption, _sDomainPermissions, _sGroupPermissions);
        }

        /// <summary>
        /// Takes an OnIntialize shim parameter and takes its data. It's assumed in the shim parameter, that as the caption of the node
        /// Caption is the first item, separated by a semicolon (;), operation permission is the second, again separated by a semicolon (;).
        /// This method is the companion of the ToShimParameter method
        /// </summary>

        public void FromShimParameter(string shimParam)
        {
            // The caption before the first semicolon is skipped, and only the two permission
            // fields are taken. "AD;r;rw" yields domain "r" and group "rw"; "AD;r" throws because
            // there is no second semicolon.
            var iFirstColon = shimParam.IndexOf(';');
            if (iFirstColon < 0)
            {
                throw new InvalidOperationException("Invalid AD shim parameter");
            }

            var iSecondColon = shimParam.IndexOf(';', iFirstColon + 1);
            if (iSecondColon < 0)
            {
                throw new InvalidOperationException("Invalid AD shim parameter");
            }

            var domainPermissions = shimParam.Substring(iFirstColon + 1, iSecondColon - iFirstColon - 1);
            var groupPermissions = shimParam.Substring(iSecondColon + 1);

            // Assigned through the properties rather than the fields, so a differing value marks
            // this handler and the configuration changed.
            DomainPermissions = domainPermissions;
            GroupPermissions = groupPermissions;
        }

        //
        // At any point, if a configuraion item changes, call this
        //
        private void _MarkChanged()
        {
            // Also flags the owning configuration, so a save of the whole configuration sees the
            // change.
            _fChanged = true;
            _config.MarkChanged();
        }
        #endregion

        #region IConfigHandler members

        /// <summary> 
        /// The name of the handler as specified in the handler url attribute 
        /// <seealso cref="PelvaZa.Config.IConfigHandler.Name"/>
        /// </summary>
        public string Name
        {
            get { return "ActiveDirectory"; }
        }

        /// <summary> 
        /// Has the configuration changed since creation
        /// <seealso cref="PelvaZa.Config.IConfigHandler.Changed"/>
        /// </summary>

        public Boolean Changed
        {
            get { return _fChanged; }
        }

        ///
        /// Save into Xml the changes in this proprety group.
        /// The method is called by the delegator class (Configuration), so the writer is already
        /// opened and queued to the correct element. The method can call xml element class's
        /// WriteProperty, or its derivatives (WriteStartElement, WriteEndElement, WriteString ...
        /// or WriteElementString method
        /// 
        /// <seealso cref="PelvaZa.Config.IConfigHandler.Save"/>
        /// 
        /// <param name="writer"> The Xml element writer. Opened and set to the currect elemet </param> 
        /// <exception cref="ArgumentNullException"> Thrown if null is passed in </exception>
        /// 
        public void Save(XmlTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Empty values are left out. A later Load then keeps the current value for a missing
            // attribute instead of clearing it.
            if (!string.IsNullOrEmpty(_sDomainPermissions))
            {
                writer.WriteAttributeString(c_sDomainAttribute, _sDomainPermissions);
            }

            if (!string.IsNullOrEmpty(_sGroupPermissions))
            {
                writer.WriteAttributeString(c_sGroupAttribute, _sGroupPermissions);
            }
        }
        ///
        /// Load ActiveDirectory settings from the xml
        /// Basically this should parse and validate the xml into this class
        /// 
        /// <seealso cref="PelvaZa.Config.IConfigHandler.Load"/>
        /// 
        /// <param name="reader"> Xml node reader </param>
        /// <exception cref="ArgumentNullException"> Thrown if null is passed in </exception>
        /// <exception cref="ArgumentException"> Thrown if the reader is not on an ActiveDirectory node </exception>
        /// 
        public void Load(XmlTextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The reader must already be positioned on the ActiveDirectory element, because the
            // attributes are read from the current node.
            if (reader.Name != Name)
            {
                throw new ArgumentException("Must be reading an ActiveDirectory node", "reader");
            }

            // Security attributes
            string sDomainPermissions = reader.GetAttribute(c_sDomainAttribute);
            // A missing or empty attribute keeps the current value. The fields are set directly,
            // so loading does not mark anything changed.
            if (!string.IsNullOrEmpty(sDomainPermissions))
            {
                _sDomainPermissions = sDomainPermissions;
            }

            string sGroupPermissions = reader.GetAttribute(c_sGroupAttribute);
            if (!string.IsNullOrEmpty(sGroupPermissions))
            {
                _sGroupPermissions = sGroupPermissions;
            }
        }
        ///
        /// Forget previous state changes
        /// Merely reset thge _fChanged flag
        /// <seealso cref="PelvaZa.Config.IConfigHandler.ResetChanged"/>
        /// 
        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }
}
