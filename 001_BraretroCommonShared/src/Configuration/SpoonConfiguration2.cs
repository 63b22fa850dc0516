using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using System.Text;

namespace Braretro.Common.Shared.Configuration
{
    /// <summary>
    /// Holds the object model required for a Spoon configuration.
    /// <remarks>
    /// Hosts are mandatory, all other properties are optional.
    /// </remarks>
    /// </summary>
    public abstract class SpoonConfiguration2 : IDisposable
    {
        #region Members

        private List<Uri> _lstHosts = new List<Uri>();

        #endregion

        #region Abstract methods

        /// <summary>
        /// Returns the XML representation of the current object.
        /// </summary>
        /// <returns></returns>
        public abstract XmlDocument GetXml();

        #endregion

        #region Constants

        private const string c_HostsElementName = "Hosts";
        /// <summary>
        /// This has the same value as the section name, so host entries are written and read as
        /// elements also named "Hosts" nested inside the section.
        /// </summary>
        private const string c_HostsHostElementName = "Hosts";
        private const string c_VersionAttributeName = "version";

        private const char c_DomainListSeparator = ';';

        #endregion

        #region Abstract Properties

        /// <summary>
        /// Specifies the Spoon hosts to connect with.
        /// </summary>
        public ReadOnlyCollection<Uri> Hosts { get { return this._lstHosts.AsReadOnly(); } }

        protected List<Uri> HostList { get { return this._lstHosts; } }

        /// <summary>
        /// Sets the Hosts property to the specified semi-colon separated string
        /// of host urls.
        /// </summary>
        /// <param name="sHosts"></param>
        public virtual void SetHosts(string sHosts)
        {
            // parse the string and populate the list
            List<string> lstStrings = new List<string>();
            // Empty pieces are dropped, so "a;;b;" gives two hosts; each piece must be an absolute
            // URI or the Uri constructor throws.
            lstStrings.AddRange(
                sHosts.Split(new char[] { c_DomainListSeparator }, StringSplitOptions.RemoveEmptyEntries)
            );

            // leverage settings property validation
            this._lstHosts.Clear();
            foreach (string sHost in lstStrings) this._lstHosts.Add(new Uri(sHost));
        }

        #endregion

        #region Construction and Equivalence

        /// <summary>
        /// Adds a "version" attribute to the input document's root node.
        /// </summary>
        /// <param name="oDoc"></param>
        /// <param name="oVer"></param>
        public static void AddVersionAttributeToRoot(XmlDocument oDoc, Version oVer)
        {
            oDoc.DocumentElement.SetAttribute(c_VersionAttributeName, oVer.ToString());
        }

        /// <summary>
        /// XOR ignores order, so lists holding the same hosts in any order hash alike, as Equals
        /// needs for lists it considers equal.
        /// </summary>
        public override int GetHashCode()
        {
            Int32 nHashCode = 0;
            foreach (Uri oHost in this._lstHosts)
                nHashCode ^= oHost.GetHashCode();
            return nHashCode;
        }

        public override bool Equals(object obj)
        {
            SpoonConfiguration2 oConfig = obj as SpoonConfiguration2;
            if (null == oConfig) return false;

            if (this._lstHosts.Count != oConfig._lstHosts.Count)
                return false;

            for (int i = 0; i < this._lstHosts.Count; i++)
            {
                // Uri's == operator compares values, not references, and order matters here.
                if (this._lstHosts[i] != oConfig._lstHosts[i])
                    return false;
            }

            return true;
        }

        #endregion

        #region Construction and Destruction

        public virtual void Dispose()
        {
        }

        #endregion

        #region Helper methods available to derived classes

        /// <summary>
        /// Generates a load balanced Uri using the CreateLoadBalancedUri.
        /// </summary>
        /// <param name="sRelativeUrl"></param>
        /// <returns></returns>
        protected Uri CreateLoadBalancedUri(string sRelativeUrl)
        {
            // return empty/null links
            if (string.IsNullOrEmpty(sRelativeUrl)) return null;

            // return fully qualified urls
            if (Util.IsAbsoluteUrl(sRelativeUrl)) return new Uri(sRelativeUrl);

            // generate index of Spoon Host to start with.
            int nSpoonHostIndex = new Random().Next(this._lstHosts.Count);

            // iterate through hosts, skipping ones that are blacklisted
            int nOriginalHostIndex = nSpoonHostIndex;
            Uri oHost = this._lstHosts[nOriginalHostIndex];
            if (this._lstHosts.Count > 1)
            {
                // Walks forward from a random start, wrapping around, until a host is not
                // blacklisted or the walk returns to the start. With 3 hosts and a start of 1, it
                // checks 1, 2, 0. If all are blacklisted, it ends on the last host checked (0 in
                // that case).
                for (int i = nOriginalHostIndex + 1;
                    HostBlackList.Current.IsBlackListed(oHost) && i % this._lstHosts.Count != nOriginalHostIndex;
                    oHost = this._lstHosts[i % this._lstHosts.Count], i++) ;
            }
            // Relative resolution follows RFC 3986: a leading "/" replaces the host's path, and
            // otherwise the last segment of the host's path is replaced.
            return new Uri(oHost, sRelativeUrl);
        }

        /// <summary>
        /// Throws an xml specific argument exception.
        /// </summary>
        protected static void ThrowXmlParseException(string sSection, string sElement, string sAttribute)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("An exception occurred while parsing xml in section '");
            sb.Append(sSection);
            sb.Append("'");
            if (!String.IsNullOrEmpty(sElement))
            {
                sb.Append(", element '");
                sb.Append(sElement);
                sb.Append("'");
            }
            if (!String.IsNullOrEmpty(sAttribute))
            {
                sb.Append(", attribute '");
                sb.Append(sAttribute);
                sb.Append("'");
            }
            sb.Append(".");
            throw new ArgumentException(sb.ToString());
        }

        protected void CheckXmlVersion(XmlDocument xmlDoc, Version verExpected)
        {
            XmlAttribute oVerAttr = xmlDoc.DocumentElement.Attributes[c_VersionAttributeName];
            // A missing version attribute is treated as unsupported and falls through to the
            // throw.
            if (null != oVerAttr)
            {
                // check out the doc version - no point getting this far if we can't tweak the doc
                Version oDocVer = new Version(oVerAttr.Value);
                // Only a differing minor number is logged; differences in build or revision pass
                // silently.
                if (oDocVer.Major == verExpected.Major)
                {
                    // minor (i.e. backwards compatible) differences are acceptable
                    if (oDocVer.Minor != verExpected.Minor)
                        LogManager.Current.Trace(LogManager.TraceLevel.Notice, "A different version of the xml config was used ({0}) than was expected ({1}).", oDocVer, verExpected);

                    // no other work is required
                    return;
                }
            }
            throw new ArgumentException("The version of the xml document is not supported.");
        }

        /// <summary>
        /// Returns the Xml data representing the current configuration object.
        /// </summary>
        /// <param name="oParent"></param>
        protected void WriteHostsSection(XmlElement oParent)
        {
            XmlElement oHosts = oParent.OwnerDocument.CreateElement(c_HostsElementName);
            oParent.AppendChild(oHosts);
            foreach (Uri oHost in this._lstHosts)
            {
                XmlElement oHostElem = oParent.OwnerDocument.CreateElement(c_HostsHostElementName);
                oHostElem.InnerText = oHost.ToString();
                oHosts.AppendChild(oHostElem);
            }
        }

        /// <summary>
        /// Populates the properties of this object from the xml data.
        /// </summary>
        /// <param name="oNode"></param>
        protected void ReadHostsSection(XmlNode oNode)
        {
            // read the spoon hosts
            if (!oNode.Name.Equals(c_HostsElementName, StringComparison.OrdinalIgnoreCase))
                return;

            // A Hosts section replaces any hosts read earlier rather than appending to them.
            this._lstHosts.Clear();
            foreach (XmlNode oHostNode in oNode.ChildNodes)
            {
                // read each host entry
                if (oHostNode.Name.Equals(c_HostsHostElementName, StringComparison.OrdinalIgnoreCase))
                {
                    // Each entry must be an absolute URI, or the Uri constructor throws
                    // UriFormatException.
                    Uri oHost = new Uri(oHostNode.InnerText);
                    this._lstHosts.Add(oHost);
                }
            }
        }

        #endregion
    }
}
