/*
 * Describes the single sign-on providers a portal may use and looks them up by portal or by email
 * domain. ProviderInfo is a data contract, filled either from a JSON provider list or by its
 * factory methods. ProviderInfoManager fetches that list on the first lookup, unless Load was
 * already called. It indexes the list in two case-insensitive dictionaries guarded by locks, one
 * by portal authority and one by email suffix. When loading ends, whether it succeeded or not, it
 * signals a ManualResetEvent. A failed load is logged and clears the request flag, so a later
 * lookup tries again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using Braretro.Common.Logging;
using Braretro.Common.Net;

namespace Braretro.Cmd.Authentication
{
    [DataContract]
    public class ProviderInfo
    {
        [DataMember(Name = "portal", EmitDefaultValue = false)]
        public Uri Portal;

        /// <summary>
        /// Kept as text and parsed only when AuthType is read, so an unrecognised value still
        /// deserializes without error.
        /// </summary>
        [DataMember(Name = "authType", EmitDefaultValue = false)]
        private string _authType;

        [DataMember(Name = "authority", EmitDefaultValue = false)]
        public string Authority;

        [DataMember(Name = "appId", EmitDefaultValue = false)]
        public string ClientID;

        [DataMember(Name = "resource", EmitDefaultValue = false)]
        public string Resource;

        [DataMember(Name = "redirectUrl", EmitDefaultValue = false)]
        public Uri RedirectUrl;

        [DataMember(Name = "issuer", EmitDefaultValue = false)]
        public string ADFSIssuer;

        [DataMember(Name = "signingCertCN", EmitDefaultValue = false)]
        public string ADFSSigningCertName;

        [DataMember(Name = "signingCertThumbprint", EmitDefaultValue = false)]
        public string ADFSSigningCertThumbprint;

        [DataMember(Name = "emailSuffix", EmitDefaultValue = false)]
        public string EmailSuffix;

        /// <summary>
        /// Parses case-insensitively, so "azuread" gives AzureAD, while null or unparsable text
        /// gives Unknown. The setter stores the enum member's name.
        /// </summary>
        public ProviderType AuthType
        {
            get
            {
                if (_authType == null)
                {
                    return ProviderType.Unknown;
                }
                ProviderType result;
                bool gotIt = Enum.TryParse(_authType, true, out result);
                return gotIt == false ? ProviderType.Unknown : result;
            }
            set { _authType = value.ToString(); }
        }

        public enum ProviderType
        {
            AzureAD,
            ADFS,
            SAML,
            Braretro,
            Anonymous,
            Unknown
        }

        public ProviderInfo() { }

        public static ProviderInfo CreateAzureAD(Uri portal, string authority, string clientId, string resource, Uri redirect, string tenantName)
        {
            return new ProviderInfo
            {
                Portal = portal,
                AuthType = ProviderType.AzureAD,
                Authority = authority,
                ClientID = clientId,
                Resource = resource,
                RedirectUrl = redirect
            };
        }

        public static ProviderInfo CreateADFS(Uri portal, string defaultDashboard, string authority, string clientId, string resource, Uri redirect,
            string issuer, string signingCertName, string signingCertThumb)
        {
            return new ProviderInfo
            {
                Portal = portal,
                AuthType = ProviderType.ADFS,
                Authority = authority,
                ClientID = clientId,
                Resource = resource,
                RedirectUrl = redirect,
                ADFSIssuer = issuer,
                ADFSSigningCertName = signingCertName,
                ADFSSigningCertThumbprint = signingCertThumb,
            };
        }

        public static ProviderInfo CreateSAML(Uri portal, string defaultDashboard)
        {
            return new ProviderInfo
            {
                Portal = portal,
                AuthType = ProviderType.SAML,
            };
        }
    }

    /// <summary>
    /// Static class which handles serializing cloud urls to SSO types.
    /// </summary>
    public static class ProviderInfoManager
    {
        /// <summary>
        /// Keyed by Uri.Authority, which is the host plus any non-default port, ignoring case.
        /// </summary>
        private static Dictionary<string, ProviderInfo> _mappings = new Dictionary<string, ProviderInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the text after the @ of an email address, ignoring case.
        /// </summary>
        private static Dictionary<string, ProviderInfo> _mappingsEmail = new Dictionary<string, ProviderInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once Load finishes, successful or not, and never reset, so every later wait returns
        /// at once.
        /// </summary>
        private static ManualResetEvent _loaded = new ManualResetEvent(false);
        /// <summary>
        /// Volatile so the value written by Load is seen by lookups on other threads. It is cleared
        /// again when a load fails.
        /// </summary>
        private static volatile bool _loadRequested = false;

        /// <summary>
        /// Loads SSO providers from the fabric url.
        /// </summary>
        public static void Load()
        {
            // Set before the fetch, so a lookup that starts in the meantime waits on _loaded
            // instead of starting its own load.
            _loadRequested = true;
            try
            {
                var provInfo = _GetSSOProviderInfo();

                // Providers without a portal are skipped. Add throws on a second provider with the
                // same authority, which ends the load through the catch below.
                lock (_mappings)
                {
                    _mappings.Clear();
                    foreach (var prov in provInfo)
                    {
                        if (prov.Portal != null)
                        {
                            _mappings.Add(prov.Portal.Authority, prov);
                        }
                    }
                }

                lock (_mappingsEmail)
                {
                    _mappingsEmail.Clear();
                    foreach (var prov in provInfo)
                    {
                        if (!string.IsNullOrEmpty(prov.EmailSuffix))
                        {
                            _mappingsEmail.Add(prov.EmailSuffix, prov);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading sso providers: {0}", ex);
                _loadRequested = false; // Although we attempted to load this did not work so allow the calling of load again.
            }
            // Runs after both success and failure and releases every waiter. After a failure the
            // maps may be empty, and lookups then return null.
            _loaded.Set();
        }

        /// <summary>
        /// Waits with no time limit, so a lookup blocks until a load has finished.
        /// </summary>
        public static ProviderInfo Get(Uri portal)
        {
            if (!_loadRequested)
            {
                Load();
            }
            // Wait until the load completes.
            _loaded.WaitOne();

            lock (_mappings)
            {
                if (_mappings.ContainsKey(portal.Authority))
                {
                    return _mappings[portal.Authority];
                }
            }
            return null;
        }

        ///--------------------------------------------------------------------------------
        /// <summary>
        /// This call assumes the @ is in the email address.
        /// </summary>
        /// <param name="email">The email address which contains the @.</param>
        /// <returns><see cref="ProviderInfo"/> which matches the provided email address.</returns>
        ///--------------------------------------------------------------------------------
        public static ProviderInfo GetMatchingEmail(string email)
        {
            if (!_loadRequested)
            {
                Load();
            }
            // Wait until the load completes or till 5 seconds has passed.
            _loaded.WaitOne(5000);

            // Find the @ in the email address
            int offset = email.IndexOf("@");
            // Input without an @ returns null before any lookup.
            if (offset < 0)
            {
                return null;
            }

            // Get the ProviderInfo to match the email address suffix.
            string emailSuffix = email.Substring(offset + 1);
            // Everything after the first @ is the key; for an @ at index 3, the suffix starts at
            // index 4.
            lock (_mappingsEmail)
            {
                if (_mappingsEmail.ContainsKey(emailSuffix))
                {
                    return _mappingsEmail[emailSuffix];
                }
            }
            return null;
        }

        /// <summary>
        /// Fetches the provider list from a fixed service address, not the caller's server, and
        /// deserializes the JSON array directly from the response stream. Any failure propagates to
        /// Load.
        /// </summary>
        private static ProviderInfo[] _GetSSOProviderInfo()
        {
            UriBuilder u = new UriBuilder(new Uri("https://api.vendor.example"));
            u.Path = "/0.1/auth/sso-provider";
            using (WebResponse response = ProxyHelper.GetWebResponse(WebRequest.Create(u.Uri) as HttpWebRequest))
            {
                DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(ProviderInfo[]));
                ProviderInfo[] spi = (ProviderInfo[])dc.ReadObject(response.GetResponseStream());
                return spi;
            }
        }
    }
}
