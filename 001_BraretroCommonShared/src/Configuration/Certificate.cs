/*
 * Builds, signs, exports and reloads chains of RSA-keyed certificates stored as XML, and checks
 * each link against its parent. Create and CreateRoot make a new certificate with a fresh key
 * pair, then _ThrowIfInvalid checks it against its parent's portals, permissions, creation date
 * and chain depth. ExportChain walks from the root down and writes one Cert element per link under
 * a single Certificate element, optionally followed by a PrivateKey element. LoadChain reverses
 * this, verifying each Cert's signature with the previous link's public key (the built-in key for
 * the first) before parsing the fields inside the signed object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Shared.Configuration
{
    /// <summary>
    /// This cert object allows a user to verify that a certificate has been properly created and signed
    /// with a private key. Also you can the public key from a certificate to verify that input from a
    /// client or server has been signed by the corresponding private key. This has importance in our model
    /// since a portal and service can verify that the other is a trusted source. With certificate chaining
    /// the client-side can also learn about "trusted" certificates and can then determine what "trusted"
    /// or "verified" means.
    /// </summary>
    public class Certificate
    {
        /// <summary>
        /// A capability flag paired with an expiry; DateTime.MaxValue means it never expires and is
        /// then left out of the XML.
        /// </summary>
        public class Permission
        {
            /// <summary>
            /// Member names are the serialized form (ToString on write, Enum.Parse on read), so
            /// renaming a member makes existing certificate XML fail to load.
            /// </summary>
            [RenameSymbol(false)]
            public enum Value
            {
                None,
                AllowCreateCert,
                AllowAllPortalHosts,
                AllowSurface,
                AllowUserPromptForAcceptance,
                AllowArguments,
                AllowStandalone
            }


            private const string c_PermissionElementName = "Permission";
            private const string c_PermissionNameAttribName = "name";
            private const string c_PermissionExpiresAttribName = "expires";

            private Value _ePerm;
            /// <summary>
            /// Defaults to no expiry; only the XML constructor's optional attribute or the public
            /// constructor changes it.
            /// </summary>
            private DateTime _dtExpires = DateTime.MaxValue;

            public Value Perm { get { return _ePerm; } }
            public DateTime Expires { get { return _dtExpires; } }

            public Permission(Value ePermission, DateTime dtExpires)
            {
                _ePerm = ePermission;
                _dtExpires = dtExpires;
            }
            /// <summary>
            /// The element name is matched case-insensitively, but Enum.Parse is case-sensitive and
            /// throws ArgumentException on an unknown name, which makes the whole certificate load
            /// fail.
            /// </summary>
            internal Permission(XmlElement elPerm)
            {
                if (elPerm == null)
                    throw new ArgumentNullException("The permissions element must be specified.");
                if (!elPerm.Name.Equals(c_PermissionElementName, StringComparison.OrdinalIgnoreCase))
                    throw new XmlException("The permission element is invalid.");

                string s = elPerm.GetAttribute(c_PermissionNameAttribName);
                if (string.IsNullOrEmpty(s))
                    throw new XmlException("The permission name is not defined.");
                _ePerm = (Value)Enum.Parse(typeof(Value), s);

                // The expires attribute is optional; when absent the permission keeps MaxValue,
                // matching AppendXmlElement, which omits it for MaxValue.
                s = elPerm.GetAttribute(c_PermissionExpiresAttribName);
                if (!string.IsNullOrEmpty(s))
                    _dtExpires = DateTime.Parse(s, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Writes the expiry as a date only, so the time of day is lost: an expiry of 3/5/2030
            /// 14:00 is written as "3/5/2030" and reads back as midnight.
            /// </summary>
            internal void AppendXmlElement(XmlElement elParent)
            {
                XmlElement elPerm = elParent.OwnerDocument.CreateElement(c_PermissionElementName);
                elPerm.SetAttribute(c_PermissionNameAttribName, _ePerm.ToString());
                if (_dtExpires != DateTime.MaxValue)
                    elPerm.SetAttribute(c_PermissionExpiresAttribName, _dtExpires.ToString("M/d/yyyy", CultureInfo.InvariantCulture));

                elParent.AppendChild(elPerm);
            }
        }

        private const string c_CertificateElementName = "Certificate";
        private const string c_CertificateVersionAttribName = "version";
        private const string c_PrivateKeyElementName = "PrivateKey";
        private const string c_CertElementName = "Cert";
        private const string c_CertIdElementName = "Id";
        private const string c_CertVerifiedElementName = "Verified";
        private const string c_CertCreatedElementName = "Created";
        private const string c_CertVersionElementName = "Version";
        private const string c_CertOrgNameElementName = "OrgName";
        private const string c_CertOrgUnitElementName = "OrgUnit";
        private const string c_CertOrgSiteNameElementName = "OrgSiteName";
        private const string c_CertPublicKeyElementName = "PublicKey";
        private const string c_CertExpiresElementName = "Expires";
        private const string c_CertIsEvalElementName = "IsEval";
        private const string c_CertAllowedPortalsElementName = "AllowedPortals";
        private const string c_CertPermissiosnElementName = "Permissions";
        /// <summary>
        /// Built-in RSA public key that VerifyXml2 falls back to, so a chain's first Cert must be
        /// signed by the matching private key to load.
        /// </summary>
        private const string c_PublicKey = "<RSAKeyValue><Modulus>hhxoCuSWydK0oJbmGKmSHyBn/6PekEx/DVrgHxSGJyu53ARHTUKesuBZs2Z7dn7Vz3biLcdZYi0ig/W9qiz0F7+/SiTLn5rDtNLUV8TpqGM4P4sez717PXaYkLkDGi95fpWf7vB7fcC9cWvzvHiWK+LGhP/PgAZ4LfQmhTJtDNM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Filled from the PrivateKey app setting in the static constructor and used by SignXml2
        /// when the caller passes no key.
        /// </summary>
        private static readonly string c_PrivateKey = string.Empty;

        // The latest version number that we handle.
        public static readonly Version LatestVersion = new Version("1.0");
        /// <summary>
        /// Separates portal names inside the AllowedPortals element text.
        /// </summary>
        private const char AllowedPortalsDeliminator = ';';
        /// <summary>
        /// The root counts as 1, so only the root and its direct children are allowed; a grandchild
        /// gets length 3 and _ThrowIfInvalid rejects it.
        /// </summary>
        private const int MaxChainLength = 2;

        private Guid _guidId = Guid.Empty;
        private DateTime _dtCreated = DateTime.MinValue;
        /// <summary>
        /// LatestVersion for newly created certs, or the parsed Version element for loaded ones.
        /// </summary>
        private Version _verCurrent;	// current cert version
        private Certificate _certParent;
        private string _sOrgName = string.Empty;
        private string _sOrgUnit = string.Empty;
        private string _sOrgSiteName = string.Empty;
        private string _sPublicKey = string.Empty;
        private string _sPrivateKey = string.Empty;
        private DateTime _dtExpires = DateTime.MaxValue;
        private bool _fIsEval;
        /// <summary>
        /// Newly created certs store portals trimmed and lower-cased; loaded ones keep the split
        /// text as written.
        /// </summary>
        private List<string> _lstAllowedPortals = new List<string>();
        /// <summary>
        /// Keyed by permission value, so a second permission with the same value throws from
        /// Dictionary.Add, both on creation and on load.
        /// </summary>
        private Dictionary<Permission.Value, Permission> _hshPermissions = new Dictionary<Permission.Value, Permission>();
        /// <summary>
        /// The signed Cert element kept from loading; export copies it as-is instead of rebuilding
        /// and re-signing, so the original signature stays valid.
        /// </summary>
        private XmlElement _elXml;
        /// <summary>
        /// Depth from the root, where the root is 1; compared with MaxChainLength.
        /// </summary>
        private int _iChainLength;
        /// <summary>
        /// Set only by the constructor argument or by the presence of a Verified element;
        /// IsVerified also requires it on every ancestor.
        /// </summary>
        private bool _fVerified;

        #region Properties

        public Guid Id { get { return _guidId; } }
        public DateTime Created { get { return _dtCreated; } }
        public Version Version { get { return _verCurrent; } }
        public Certificate Parent { get { return _certParent; } }
        /// <summary>
        /// With org name "Org" and unit "Unit" this yields "Org - Unit".
        /// </summary>
        public string OrgFullName { get { return _sOrgName + " - " + _sOrgUnit; } }
        public string OrgName { get { return _sOrgName; } }
        public string OrgUnit { get { return _sOrgUnit; } }
        public string OrgSiteName { get { return _sOrgSiteName; } }
        public string PublicKey { get { return _sPublicKey; } }
        public string PrivateKey { get { return _sPrivateKey; } }
        public DateTime Expires { get { return _dtExpires; } }
        public bool IsEval { get { return _fIsEval; } }
        /// <summary>
        /// Callers cannot modify this view, but it reflects the backing list.
        /// </summary>
        public ReadOnlyCollection<string> AllowedPortals { get { return _lstAllowedPortals.AsReadOnly();}}

        #endregion

        /// <summary>
        /// Reads the signing key once, at type initialization.
        /// </summary>
        static Certificate()
        {
            c_PrivateKey = System.Configuration.ConfigurationManager.AppSettings[c_PrivateKeyElementName];
        }

        #region Constructors and public methods

        /// <summary>
        /// A certificate constructor that allows a new cert to be created. I don't like this constructor
        /// because it has all these parameters but no real alternative. So just limit instances.
        /// </summary>
        private Certificate(Certificate certParent, string sOrgName, string sOrgUnit, string sOrgSiteName, bool fIsEval, bool fIsVerified, DateTime dtExpires, List<string> lstAllowedPortals, List<Permission> lstPermissions)
        {
            // The site name is required; the org name and unit may be empty or null.
            if (String.IsNullOrEmpty(sOrgSiteName))
                throw new ArgumentException("The org site name must be defined.");
            if (lstAllowedPortals == null)
                throw new ArgumentNullException("The allowed portals must be specified.");
            if (lstPermissions == null)
                throw new ArgumentNullException("The permissions must be specified.");
            // Uses the non-short-circuit &, so both flags are evaluated; the result is the same as
            // &&.
            if (fIsVerified & fIsEval)
                throw new ArgumentException("A verified cert cannot be for evaluation.");

            // Each created cert gets a new identity and a UTC creation time, which _ThrowIfInvalid
            // compares with the parent's.
            _guidId = Guid.NewGuid();
            _dtCreated = DateTime.UtcNow;
            _verCurrent = LatestVersion;
            _certParent = certParent;
            _sOrgName = sOrgName;
            _sOrgUnit = sOrgUnit;
            _sOrgSiteName = sOrgSiteName;
            _dtExpires = dtExpires;
            _verCurrent = LatestVersion;
            _fIsEval = fIsEval;
            _fVerified = fIsVerified;
            // Child depth is the parent's depth plus one; a root starts at 1.
            _iChainLength = certParent != null ? certParent._iChainLength + 1 : 1;

            foreach (string s in lstAllowedPortals)
            {
                // Normalized so later IsValidAllowedPortals comparisons, which lower-case the
                // candidate, line up with the stored values.
                string sFixed = s.Trim().ToLowerInvariant();
                _lstAllowedPortals.Add(sFixed);
            }
            foreach (Permission perm in lstPermissions)
                _hshPermissions.Add(perm.Perm, perm);

            // Key generation logic
            CspParameters csp = new CspParameters();
            // Uses the machine-level key store rather than one in the user profile.
            csp.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
            {
                // The default provider constructor generates a new key pair; false exports only
                // the modulus and exponent, and true also exports the private parameters.
                _sPublicKey = rsa.ToXmlString(false);
                _sPrivateKey = rsa.ToXmlString(true);
            }

            // Runs last because the checks compare the fully populated fields with the parent's.
            _ThrowIfInvalid();
        }

        private Certificate(XmlElement elCert, Certificate certParent)
        {
            if (elCert == null)
                throw new ArgumentNullException("The certificate element must be defined.");
            if (!elCert.Name.Equals(c_CertElementName, StringComparison.OrdinalIgnoreCase))
                throw new XmlException("The element is not valid for a cert object.");

            // An empty key makes VerifyXml2 use the built-in public key, which is the case for the
            // first Cert in a chain.
            string sPublicKey = string.Empty;
            if (certParent != null)
                sPublicKey = certParent._sPublicKey;
            // The signature is checked before any field is read.
            if (!VerifyXml2(elCert, sPublicKey))
                throw new ArgumentException("The signature on the certificate element is not valid.");
            
            _elXml = elCert;
            _certParent = certParent;
            _iChainLength = certParent != null ? certParent._iChainLength + 1 : 1;

            // Fields are read only from the ds:Object that the signature's single reference names,
            // not from other nodes beside the signature.
            XmlElement elSignedData = _GetSignedDataElement(elCert);
            if (elSignedData == null)
                throw new XmlException("The element is not valid for a cert object.");

            // Any non-element child, such as text or a comment, rejects the cert; elements with
            // unknown names are ignored.
            foreach (XmlNode nd in elSignedData.ChildNodes)
            {
                XmlElement el = nd as XmlElement;
                if (el == null)
                    throw new XmlException("The element is not valid for a cert object.");

                if (el.Name.Equals(c_CertVersionElementName, StringComparison.OrdinalIgnoreCase))
                {
                    // "1.0" is accepted, "1.1" is rejected because its minor version exceeds the
                    // latest, and "2.0" is rejected because the major version differs.
                    _verCurrent = new Version(el.InnerText);
                    if (_verCurrent.Major != LatestVersion.Major || _verCurrent.Minor > LatestVersion.Minor)
                        throw new XmlException("The cert version is invalid.");
                }
                else if (el.Name.Equals(c_CertIdElementName, StringComparison.OrdinalIgnoreCase))
                    _guidId = new Guid(el.InnerText);
                else if (el.Name.Equals(c_CertCreatedElementName, StringComparison.OrdinalIgnoreCase))
                    _dtCreated = DateTime.Parse(el.InnerText, CultureInfo.InvariantCulture);
                else if (el.Name.Equals(c_CertVerifiedElementName, StringComparison.OrdinalIgnoreCase))
                    _fVerified = true;
                else if (el.Name.Equals(c_CertOrgNameElementName, StringComparison.OrdinalIgnoreCase))
                    _sOrgName = el.InnerText;
                else if (el.Name.Equals(c_CertOrgUnitElementName, StringComparison.OrdinalIgnoreCase))
                    _sOrgUnit = el.InnerText;
                else if (el.Name.Equals(c_CertOrgSiteNameElementName, StringComparison.OrdinalIgnoreCase))
                    _sOrgSiteName = el.InnerText;
                else if (el.Name.Equals(c_CertPublicKeyElementName, StringComparison.OrdinalIgnoreCase))
                    _sPublicKey = el.InnerText;
                else if (el.Name.Equals(c_CertExpiresElementName, StringComparison.OrdinalIgnoreCase))
                    _dtExpires = DateTime.Parse(el.InnerText, CultureInfo.InvariantCulture);
                else if (el.Name.Equals(c_CertIsEvalElementName, StringComparison.OrdinalIgnoreCase))
                    _fIsEval = bool.Parse(el.InnerText);
                else if (el.Name.Equals(c_CertAllowedPortalsElementName, StringComparison.OrdinalIgnoreCase))
                    _lstAllowedPortals.AddRange(el.InnerText.Split(new[]{AllowedPortalsDeliminator}, StringSplitOptions.RemoveEmptyEntries));
                else if (el.Name.Equals(c_CertPermissiosnElementName, StringComparison.OrdinalIgnoreCase))
                {
                    // Each child must be a Permission element; a non-element node reaches the
                    // Permission constructor as null and throws.
                    foreach (XmlNode nd2 in el.ChildNodes)
                    {
                        Permission perm = new Permission(nd2 as XmlElement);
                        _hshPermissions.Add(perm.Perm, perm);
                    }
                }
            }

            // Only the id, version, creation date, public key and at least one portal are
            // required; the other fields keep their defaults.
            if (_guidId == Guid.Empty || _verCurrent == null || _dtCreated == DateTime.MinValue
                || String.IsNullOrEmpty(_sPublicKey) || _lstAllowedPortals.Count == 0)
                throw new ArgumentException("The cert xml element did not contain all the required fields.");

            // Applies the same parent rules as creation, using the parsed Created date, which has
            // no time of day.
            _ThrowIfInvalid();
        }

        /// <summary>
        /// Finds the first child named Signature (case-insensitive) and checks it with the given
        /// RSA public key. It returns false when there is none. It does not pick which data the
        /// caller then trusts; _GetSignedDataElement does that.
        /// </summary>
        public static bool VerifyXml2(XmlNode oNode, string sPublicKey)
        {
            if (String.IsNullOrEmpty(sPublicKey))
                sPublicKey = c_PublicKey;

            XmlNode oNodeSignature = null;
            foreach (XmlNode nd in oNode.ChildNodes)
            {
                if (nd.Name.Equals("Signature", StringComparison.OrdinalIgnoreCase))
                {
                    oNodeSignature = nd;
                    break;
                }
            }
            if (null == oNodeSignature)
                return false;

            SignedXml oSignedXml = new SignedXml();
            oSignedXml.LoadXml(oNodeSignature as XmlElement);

            CspParameters csp = new CspParameters();
            csp.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
            {
                rsa.FromXmlString(sPublicKey);
                return oSignedXml.CheckSignature(rsa);
            }
        }

        /// <summary>
        /// Wraps the node's children, not the node itself, in a ds:Object with the given Id and
        /// signs a reference "#Id" to it. The returned Signature element therefore contains the
        /// signed data, which is the layout _GetSignedDataElement expects.
        /// </summary>
        public static XmlElement SignXml2(XmlNode oNode, string sNodeId, string sPrivateKey)
        {
            if (String.IsNullOrEmpty(sPrivateKey))
                sPrivateKey = c_PrivateKey;

            CspParameters oCsp = new CspParameters();
            oCsp.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider osRsa = new RSACryptoServiceProvider(oCsp))
            {
                osRsa.FromXmlString(sPrivateKey);
                SignedXml oSignedXml = new SignedXml();
                oSignedXml.SigningKey = osRsa;

                DataObject oData = new DataObject();
                oData.Data = oNode.ChildNodes;
                oData.Id = sNodeId;
                oSignedXml.AddObject(oData);

                Reference oRef = new Reference();
                oRef.Uri = "#" + oData.Id;
                XmlDsigEnvelopedSignatureTransform oTransform = new XmlDsigEnvelopedSignatureTransform();
                oRef.AddTransform(oTransform);
                oSignedXml.AddReference(oRef);

                oSignedXml.ComputeSignature();
                return oSignedXml.GetXml();
            }
        }

        /// <summary>
        /// Same as the overload below, with fVerified set to false.
        /// </summary>
        public static Certificate Create(Certificate certParent, string sOrgName, string sOrgUnit, string sOrgSiteName, bool fIsEval, DateTime dtExpires, List<string> lstAllowedPortals, List<Permission> lstPermissions)
        {
            return Create(certParent, sOrgName, sOrgUnit, sOrgSiteName, fIsEval, false, dtExpires, lstAllowedPortals, lstPermissions);
        }

        /// <summary>
        /// A parent is mandatory and must hold its private key, because export signs the child with
        /// the parent's private key; roots can only come from CreateRoot.
        /// </summary>
        public static Certificate Create(Certificate certParent, string sOrgName, string sOrgUnit, string sOrgSiteName, bool fIsEval, bool fVerified, DateTime dtExpires, List<string> lstAllowedPortals, List<Permission> lstPermissions)
        {
            if (certParent == null)
                throw new ArgumentException("The parent certificate must be specified.");
            if (String.IsNullOrEmpty(certParent._sPrivateKey))
                throw new ArgumentException("The parent certificate must contain a private key.");

            return new Certificate(certParent, sOrgName, sOrgUnit, sOrgSiteName, fIsEval, fVerified, dtExpires, lstAllowedPortals, lstPermissions);
        }

        /// <summary>
        /// A root has no parent, so _ThrowIfInvalid checks nothing, and it is never an eval cert.
        /// It is exported at once with its new private key and signed with sPrivateKey, whose
        /// public half must be the built-in key for LoadChain to accept it.
        /// </summary>
        public static XmlDocument CreateRoot(string sPrivateKey, string sOrgName, string sOrgUnit, string sOrgSiteName, bool fVerified, DateTime dtExpires, List<string> lstAllowedPortals, List<Permission> lstPermissions)
        {
            Certificate cert = new Certificate(null, sOrgName, sOrgUnit, sOrgSiteName, false, fVerified, dtExpires, lstAllowedPortals, lstPermissions);
            return cert._ExportChain(true, sPrivateKey);
        }


        /// <summary>
        /// Looks up Certificate by exact tag name anywhere in the document and returns null when
        /// there is none. More than one throws. For Certificate &gt; Cert(root), Cert(child),
        /// PrivateKey, it returns the child, whose Parent is the root and which holds the private
        /// key.
        /// </summary>
        public static Certificate LoadChain(XmlDocument xml)
        {
            XmlNodeList nl = xml.GetElementsByTagName(c_CertificateElementName);
            if (nl.Count == 0)
                return null;
            if (nl.Count > 1)
                throw new ArgumentException("There is more than one certificate defined in this document.");
            XmlElement elCert = nl[0] as XmlElement;
            if (elCert == null)
                throw new ArgumentException("The cert element must be defined.");
            if (!elCert.Name.Equals(c_CertificateElementName, StringComparison.OrdinalIgnoreCase))
                throw new XmlException("The certificate is not in the proper format.");

            Certificate cert = null;
            for (int i = 0; i < elCert.ChildNodes.Count; i++)
            {
                XmlElement el = elCert.ChildNodes[i] as XmlElement;
                if (el == null)
                    throw new XmlException("The certificate is not in the proper format.");
                // Only a PrivateKey element in the last position is treated as a key; in any other
                // position it is parsed as a Cert and rejected.
                if (i == elCert.ChildNodes.Count - 1 && el.Name.Equals(c_PrivateKeyElementName, StringComparison.OrdinalIgnoreCase))
                    cert._sPrivateKey = el.InnerText;
                else
                    cert = new Certificate(el, cert);
            }
            
            return cert;
        }

        /// <summary>
        /// Removes the single Certificate element; a document without one is left unchanged.
        /// </summary>
        public static void RemoveCertificate(XmlDocument xml)
        {
            if (xml == null)
                throw new ArgumentException("The xml document must be defined.");
            
            XmlNodeList nl = xml.GetElementsByTagName(c_CertificateElementName);
            if (nl.Count == 0)
                return;
            if (nl.Count > 1)
                throw new ArgumentException("More than one certificate is defined in this document.");
            XmlNode nd = nl[0];
            nd.ParentNode.RemoveChild(nd);
        }

        /// <summary>
        /// A null key makes each link that was not loaded from XML be signed with its parent's
        /// private key; loaded links reuse their stored XML.
        /// </summary>
        public XmlDocument ExportChain(bool fIncludePrivateInfo)
        {
            return _ExportChain(fIncludePrivateInfo, null);
        }

        /// <summary>
        /// A root and child both marked verified give true; if any link is unmarked the result is
        /// false.
        /// </summary>
        public bool IsVerified()
        {
            // If anything in the chain is not verified we are not verified. Although we would assume
            // the we are not the only one verified in a chain...
            if (!_fVerified)
                return false;
            if (Parent == null)
                return true;
            return Parent.IsVerified();
        }

        /// <summary>
        /// Absent or expired both count as not held; a date parsed from XML is compared with UTC
        /// now as-is.
        /// </summary>
        public bool HasPermission(Permission.Value ePerm)
        {
            if (!_hshPermissions.ContainsKey(ePerm))
                return false;
            if (_hshPermissions[ePerm].Expires < DateTime.UtcNow)
                return false;
            return true;
        }

        /// <summary>
        /// Each candidate must match one of this cert's portals through Util.DoesDomainMatch or an
        /// entry of "*". A candidate of "*" also needs AllowAllPortalHosts. For example, if this
        /// cert lists "*" but lacks that permission, "a.com" passes and "*" fails. An empty
        /// candidate list returns true.
        /// </summary>
        public bool IsValidAllowedPortals(IEnumerable<string> lstAllowedPortals)
        {
            bool fCanAllowAny = HasPermission(Permission.Value.AllowAllPortalHosts);
            foreach (string sAllowedPortal in lstAllowedPortals)
            {
                string sFixed = sAllowedPortal.Trim().ToLowerInvariant();

                // "allowAll" is not a domain but we deal with it here anyway...
                bool fFoundMatch = false;
                foreach (string sAllowedPortal2 in AllowedPortals)
                {
                    if (Util.DoesDomainMatch(sFixed, sAllowedPortal2) || sAllowedPortal2 == "*")
                    {
                        fFoundMatch = true;
                        break;
                    }
                }
                if (!fFoundMatch)
                    return false;
                if (!fCanAllowAny && sFixed == "*")
                    return false;
            }
            return true;
        }
        
        #endregion

        #region Private methods

        /// <summary>
        /// Roots return at once, so the version, chain-length and eval checks below apply only to
        /// child certs.
        /// </summary>
        private void _ThrowIfInvalid()
        {
            // Rules for a valid cert:
            // - Each child cert is created after the parent cert
            // - The max chain length is not exceeded
            // - Each child cert does not have more permissions
            // - Each child cert does not have allowed portals outside of all the parents
            if (_certParent == null)
                return;
            if (!_certParent.IsValidAllowedPortals(_lstAllowedPortals))
                throw new ArgumentException("The cert has invalid allowed portals.");
            // The child's permissions are checked against the current time as well, so a stored
            // child with any expired permission fails to load.
            if (!_certParent._IsValidPermissions(_hshPermissions.Values))
                throw new ArgumentException("The cert has invalid permissions.");
            Permission perm;
            // The parent must have held AllowCreateCert, unexpired, at the child's creation time.
            _certParent._hshPermissions.TryGetValue(Permission.Value.AllowCreateCert, out perm);
            if (perm == null || perm.Expires < _dtCreated)
                throw new ArgumentException("The parent cert is not valid.");
            // Created values read from XML have no time of day, so a child created on the same day
            // as its parent compares equal and passes.
            if (_certParent._dtCreated > _dtCreated)
                throw new ArgumentException("The parent cert must be created before the child.");
            if (_verCurrent.Major != LatestVersion.Major || _verCurrent.Minor > LatestVersion.Minor)
                throw new ArgumentException("The cert has an invalid version.");
            if (_iChainLength > MaxChainLength)
                throw new ArgumentException("The maximum chain length has been exceeded.");
            if (_fIsEval && _dtExpires == DateTime.MaxValue)
                throw new ArgumentException("Eval certs must have an expiration date.");
        }

        /// <summary>
        /// The chain is written root first, and the optional PrivateKey is added as the last child,
        /// the position LoadChain expects.
        /// </summary>
        private XmlDocument _ExportChain(bool fIncludePrivateInfo, string sPrivateKey)
        {
            XmlDocument xml = new XmlDocument();
            XmlElement elCert = xml.CreateElement(c_CertificateElementName);
            elCert.SetAttribute(c_CertificateVersionAttribName, LatestVersion.ToString());
            xml.AppendChild(elCert);
            _AppendCertChainElement(elCert, sPrivateKey);
            if (fIncludePrivateInfo)
            {
                // Only this cert's private key is written, never a parent's.
                if (string.IsNullOrEmpty(_sPrivateKey))
                    throw new InvalidOperationException("Cannot export private info from a public cert.");
                XmlElement elPrivateKey = xml.CreateElement(c_PrivateKeyElementName);
                elPrivateKey.InnerText = _sPrivateKey;
                elCert.AppendChild(elPrivateKey);
            }

            return xml;
        }

        /// <summary>
        /// Builds the fields in a scratch document, signs them if a key is available, and wraps the
        /// result in a new Cert element in the target document.
        /// </summary>
        private void _AppendCertElement(XmlElement elParent, string sPrivateKey)
        {
            if (_elXml != null)
            {
                // If we already have XML loaded then just export it off
                elParent.AppendChild(elParent.OwnerDocument.ImportNode(_elXml, true));
                return;
            }

            XmlDocument xml = new XmlDocument();
            XmlElement elCert = xml.CreateElement(c_CertElementName);
            xml.AppendChild(elCert);

            XmlElement elDocRoot = xml.CreateElement(c_CertIdElementName);
            elDocRoot.InnerText = _guidId.ToString();
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertCreatedElementName);
            // Written as a date only, so a cert created at 14:00 reloads with Created at midnight
            // of the same day.
            elDocRoot.InnerText = _dtCreated.ToString("M/d/yyyy", CultureInfo.InvariantCulture); // We can loose some precision here
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertVersionElementName);
            elDocRoot.InnerText = _verCurrent.ToString();
            elCert.AppendChild(elDocRoot);

            // Only the presence of Verified matters on load, so it is written as an empty element
            // and only when set.
            if (_fVerified)
            {
                elDocRoot = xml.CreateElement(c_CertVerifiedElementName);
                elCert.AppendChild(elDocRoot);
            }

            elDocRoot = xml.CreateElement(c_CertOrgNameElementName);
            elDocRoot.InnerText = _sOrgName;
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertOrgUnitElementName);
            elDocRoot.InnerText = _sOrgUnit;
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertOrgSiteNameElementName);
            elDocRoot.InnerText = _sOrgSiteName;
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertPublicKeyElementName);
            elDocRoot.InnerText = _sPublicKey;
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertExpiresElementName);
            elDocRoot.InnerText = _dtExpires.ToString("M/d/yyyy", CultureInfo.InvariantCulture); // We can loose some precision here
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertIsEvalElementName);
            elDocRoot.InnerText = _fIsEval.ToString(CultureInfo.InvariantCulture);
            elCert.AppendChild(elDocRoot);

            elDocRoot = xml.CreateElement(c_CertAllowedPortalsElementName);
            StringBuilder sb = new StringBuilder();
            foreach (string sAllowedPortal in _lstAllowedPortals)
            {
                if (sb.Length > 0)
                    sb.Append(AllowedPortalsDeliminator);
                sb.Append(sAllowedPortal);
            }
            elDocRoot.InnerText = sb.ToString();
            elCert.AppendChild(elDocRoot);

            // Permission elements are written in dictionary enumeration order.
            elDocRoot = xml.CreateElement(c_CertPermissiosnElementName);
            foreach (Permission perm in _hshPermissions.Values)
                perm.AppendXmlElement(elDocRoot);
            elCert.AppendChild(elDocRoot);
            
            XmlElement elSignedCert = elCert;
            // Uses the explicit key if given, otherwise the parent's private key; with neither,
            // the bare Cert element is added unsigned.
            if (String.IsNullOrEmpty(sPrivateKey) && _certParent != null)
                sPrivateKey = _certParent._sPrivateKey;
            if (!String.IsNullOrEmpty(sPrivateKey))
                elSignedCert = SignXml2(elCert, c_CertElementName + "-" + Guid.NewGuid(), sPrivateKey);

            // The outer Cert wraps the Signature because the loading constructor expects a Cert
            // element whose child is the Signature.
            elCert = elParent.OwnerDocument.CreateElement(c_CertElementName);
            elCert.AppendChild(elParent.OwnerDocument.ImportNode(elSignedCert, true));
            elParent.AppendChild(elCert);
        }

        /// <summary>
        /// Returns the ds:Object inside the Signature whose Id equals the single reference's "#id".
        /// It returns null if there is no signature, if there is not exactly one same-document
        /// reference, or if no matching Object or more than one is found.
        /// </summary>
        private static XmlElement _GetSignedDataElement(XmlNode oNode)
        {
            XmlElement elSignature = null;
            foreach (XmlNode nd in oNode.ChildNodes)
            {
                if (nd.Name.Equals("Signature", StringComparison.OrdinalIgnoreCase))
                {
                    elSignature = nd as XmlElement;
                    break;
                }
            }
            if (elSignature == null)
                return null;

            SignedXml oSignedXml = new SignedXml();
            oSignedXml.LoadXml(elSignature);
            if (oSignedXml.SignedInfo.References.Count != 1)
                return null;
            Reference oRef = oSignedXml.SignedInfo.References[0] as Reference;
            if (oRef == null || String.IsNullOrEmpty(oRef.Uri) || !oRef.Uri.StartsWith("#", StringComparison.Ordinal))
                return null;
            string sId = oRef.Uri.Substring(1);

            XmlElement elFound = null;
            foreach (XmlNode nd in elSignature.ChildNodes)
            {
                XmlElement el = nd as XmlElement;
                if (el == null || el.LocalName != "Object" || el.NamespaceURI != SignedXml.XmlDsigNamespaceUrl)
                    continue;
                if (!String.Equals(el.GetAttribute("Id"), sId, StringComparison.Ordinal))
                    continue;
                if (elFound != null)
                    return null;
                elFound = el;
            }
            return elFound;
        }

        /// <summary>
        /// Recursing before appending puts ancestors first, so the root's Cert comes first in the
        /// output.
        /// </summary>
        private void _AppendCertChainElement(XmlElement elParent, string sPrivateKey)
        {
            if (_certParent != null)
                _certParent._AppendCertChainElement(elParent, sPrivateKey);

            _AppendCertElement(elParent, sPrivateKey);
        }


        /// <summary>
        /// Each permission must be unexpired now and held, unexpired, by this cert; expiry dates
        /// are not compared between child and parent.
        /// </summary>
        private bool _IsValidPermissions(IEnumerable<Permission> lstPermissions)
        {
            foreach (Permission perm in lstPermissions)
            {
                if (perm.Expires < DateTime.UtcNow)
                    return false;
                if (!HasPermission(perm.Perm))
                    return false;
            }

            return true;
        }

        #endregion
    }
}
