using System;
using System.Xml;
using Braretro.Common.Net;
using Braretro.Common.Logging;

namespace Braretro.Common.Shared.Configuration
{
    /// <summary>
    /// Contains the client settings for the specified, sku, and client version.
    /// </summary>
    /// <remarks>
    /// <example>
    /// Sample (v2.0) Xml:
    /// <PluginSettings version="2.0">
    ///   <Upgrade autoEnabled="true">
    ///     <LatestRevision version="3.0">...</LatestRevision>
    ///   </Upgrade>
    /// </PluginSettings>
    /// </example>
    /// </remarks>
    public class PluginConfiguration2 : SpoonConfiguration2
    {
        #region Constants

        // v2.0 Plugin settings Xml to hold any plugin specific settings
        private const string c_SettingsSectionName = "PluginSettings";
        private const string c_UpgradeSectionName = "Upgrade";
        private const string c_UpgradeAutoAttributeName = "autoEnabled";
        private const string c_UpgradeLatestRevisionElementName = "LatestRevision";
        private const string c_UpgradeVersionAttributeName = "version";

        /// <summary>
        /// Only the major number must match when reading (see CheckXmlVersion); a document at 2.5
        /// is accepted with a trace notice, while 3.0 is rejected.
        /// </summary>
        private static readonly Version c_XmlVersion = new Version(2, 0);

        #endregion

        #region data/abstract properties

        private bool _fShouldAutoUpgrade;
        private Version _oLatestPluginRevision;

        #endregion

        #region Public members

        /// <summary>
        /// Specifies whether the Spoon plugin is capable of auto upgrading.
        /// </summary>
        public bool ShouldAutoUpgrade
        {
            get { return this._fShouldAutoUpgrade; }
            protected set { this._fShouldAutoUpgrade = value; }
        }

        /// <summary>
        /// Specifies the latest version of the plugin
        /// </summary>
        public Version LatestPluginRevision
        {
            get { return this._oLatestPluginRevision; }
            protected set { this._oLatestPluginRevision = value; }
        }

        /// <summary>
        /// Specifies the url of the plugin upgrade download.
        /// </summary>
        public string LatestRevisionSource { get; set; }

        /// <summary>
        /// The plugin upgrade url.
        /// </summary>
        public Uri LatestRevisionLoadBalancedSource { get { return CreateLoadBalancedUri(this.LatestRevisionSource); } }

        #endregion

        #region Construction

        public PluginConfiguration2()
        {
        }

        public PluginConfiguration2(XmlDocument oDoc)
        {
            // An empty document yields defaults: no auto upgrade, a null latest revision and no
            // hosts.
            if (null == oDoc.DocumentElement) return;

            if (!oDoc.DocumentElement.Name.Equals(c_SettingsSectionName, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("XmlDocument");

            CheckXmlVersion(oDoc, c_XmlVersion);

            // Each child is offered to both readers, and each ignores names that are not its own.
            // A repeated section overwrites what an earlier one set.
            foreach (XmlNode oNode in oDoc.DocumentElement.ChildNodes)
            {
                this._ReadUpgradeSettings(oNode);
                this.ReadHostsSection(oNode);
            }
        }

        #endregion

        #region SpoonConfiguration2 Overrides

        /// <summary>
        /// Returns the Xml document representation of the current ISpoonConfiguration.
        /// </summary>
        /// <returns></returns>
        public override XmlDocument GetXml()
        {
            // create plugin Xml
            XmlDocument oDoc = new XmlDocument();
            XmlElement oRoot = oDoc.CreateElement(c_SettingsSectionName);
            oDoc.AppendChild(oRoot);
            AddVersionAttributeToRoot(oDoc, c_XmlVersion);

            // Hosts Xml - CDN locations
            this._WriteUpgradeSettings(oRoot);
            this.WriteHostsSection(oRoot);

            return oDoc;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Returns the Xml data representing the current configuration object.
        /// </summary>
        /// <param name="oParent"></param>
        private void _WriteUpgradeSettings(XmlElement oParent)
        {
            // create configuration Xml
            XmlElement oConfig = oParent.OwnerDocument.CreateElement(c_UpgradeSectionName);
            oParent.AppendChild(oConfig);
            oConfig.SetAttribute(c_UpgradeAutoAttributeName, this._fShouldAutoUpgrade.ToString());
            // The revision element is omitted if no revision was ever read, as in a
            // default-constructed or standalone configuration.
            if (null != this._oLatestPluginRevision)
            {
                XmlElement oRevision = oParent.OwnerDocument.CreateElement(c_UpgradeLatestRevisionElementName);
                oConfig.AppendChild(oRevision);
                oRevision.SetAttribute(c_UpgradeVersionAttributeName, this._oLatestPluginRevision.ToString());
                oRevision.InnerText = this.LatestRevisionSource;
            }
        }

        /// <summary>
        /// Populates the properties of this object from the xml data.
        /// </summary>
        /// <param name="oNode"></param>
        private void _ReadUpgradeSettings(XmlNode oNode)
        {
            if (!oNode.Name.Equals(c_UpgradeSectionName, StringComparison.OrdinalIgnoreCase))
                return;

            // get auto enabled data
            XmlAttribute oAttr = oNode.Attributes[c_UpgradeAutoAttributeName];
            // The helper always throws, so parsing never reaches a null attribute.
            if (null == oAttr) ThrowXmlParseException(c_UpgradeSectionName, string.Empty, c_UpgradeAutoAttributeName);
            // Boolean.Parse accepts only "true" or "false" in any case, with surrounding
            // whitespace allowed; anything else throws FormatException.
            this._fShouldAutoUpgrade = Boolean.Parse(oAttr.Value);

            // get latest revision data
            foreach (XmlNode oChildNode in oNode.ChildNodes)
            {
                if (oChildNode.Name.Equals(c_UpgradeLatestRevisionElementName, StringComparison.OrdinalIgnoreCase))
                {
                    oAttr = oChildNode.Attributes[c_UpgradeVersionAttributeName];
                    if (null == oAttr)
                        ThrowXmlParseException(c_UpgradeSectionName, c_UpgradeLatestRevisionElementName, c_UpgradeVersionAttributeName);
                    this._oLatestPluginRevision = new Version(oAttr.Value);
                    // The source is lowercased, so a relative path keeps no mixed case when later
                    // joined to a host.
                    this.LatestRevisionSource = oChildNode.InnerText.ToLowerInvariant();
                }
            }
        }

        #endregion
    }
}
