using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;
using Braretro.Common.Logging;
using Braretro.Common.Net;

namespace Braretro.Common.Shared
{
    /// <summary>
    /// The stored (JSON) form of a service topology: the domain and the roots of its services.
    /// </summary>
    [DataContract]
    public class ServiceTopologyJson
    {
        [DataMember(Name = "domain")]
        public string Domain;

        [DataMember(Name = "portal")]
        public string Portal;

        [DataMember(Name = "api")]
        public string Api;

        [DataMember(Name = "io")]
        public string Io;

        [DataMember(Name = "start")]
        public string Start;
    }

    /// <summary>
    /// How a domain maps to the portal, API, Hub (io) and start-service roots. Made from a domain
    /// alone, only the portal is known; the other roots come from the domain's
    /// "/service/settings" ("topology"), and until then the With-Fallback getters use the domain.
    /// </summary>
    public class ServiceTopology
    {
        [DataContract]
        private class SettingsJson
        {
            [DataMember(Name = "topology")]
            public ServiceTopologyJson Topology;
        }

        public Uri Domain { get; private set; }
        public Uri PortalRoot { get; private set; }
        public Uri ApiWebServiceRoot { get; private set; }
        public Uri IoWebServiceRoot { get; private set; }
        public Uri StartWebServiceRoot { get; private set; }

        public ServiceTopology(Uri domain)
        {
            Domain = domain;
            PortalRoot = domain;
        }

        /// <summary>
        /// Reads the attributes that WriteXml writes on a "Server" element.
        /// </summary>
        public ServiceTopology(XmlElement elem)
        {
            _Set(new ServiceTopologyJson
            {
                Domain = elem.GetAttribute("domain"),
                Portal = elem.GetAttribute("portal"),
                Api = elem.GetAttribute("api"),
                Io = elem.GetAttribute("io"),
                Start = elem.GetAttribute("start"),
            });
        }

        private ServiceTopology(ServiceTopologyJson json)
        {
            _Set(json);
        }

        public static ServiceTopology FromJson(ServiceTopologyJson json)
        {
            return json == null ? null : new ServiceTopology(json);
        }

        public ServiceTopologyJson ToJson()
        {
            return new ServiceTopologyJson
            {
                Domain = Domain?.AbsoluteUri,
                Portal = PortalRoot?.AbsoluteUri,
                Api = ApiWebServiceRoot?.AbsoluteUri,
                Io = IoWebServiceRoot?.AbsoluteUri,
                Start = StartWebServiceRoot?.AbsoluteUri,
            };
        }

        public void WriteXml(XmlElement parent)
        {
            XmlElement elem = parent.OwnerDocument.CreateElement("Server");
            ServiceTopologyJson json = ToJson();
            _SetAttribute(elem, "domain", json.Domain);
            _SetAttribute(elem, "portal", json.Portal);
            _SetAttribute(elem, "api", json.Api);
            _SetAttribute(elem, "io", json.Io);
            _SetAttribute(elem, "start", json.Start);
            parent.AppendChild(elem);
        }

        /// <summary>
        /// The API root; when it is not known and isFallBack is set, the domain.
        /// </summary>
        public Uri GetApiWebServiceWithFallback(bool isFallBack)
        {
            return ApiWebServiceRoot ?? (isFallBack ? Domain : null);
        }

        /// <summary>
        /// The Hub (io) root; when it is not known and isFallBack is set, the domain.
        /// </summary>
        public Uri GetIoWebServiceWithFallback(bool isFallBack)
        {
            return IoWebServiceRoot ?? (isFallBack ? Domain : null);
        }

        /// <summary>
        /// True when the uri's host is the host of the domain or of one of the roots.
        /// </summary>
        public bool ContainsHost(Uri uri)
        {
            foreach (Uri root in new[] { Domain, PortalRoot, ApiWebServiceRoot, IoWebServiceRoot, StartWebServiceRoot })
            {
                if (root != null && string.Equals(root.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fetches the roots from the domain when the API or Hub root is not known yet. A failure
        /// is logged and leaves the topology as it was.
        /// </summary>
        public void ResolveIf()
        {
            if (ApiWebServiceRoot != null && IoWebServiceRoot != null)
            {
                return;
            }
            try
            {
                _Resolve();
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Could not resolve the services of {0}: {1}", Domain, ex.Message);
            }
        }

        /// <summary>
        /// The topology the domain's service settings give; throws when they can't be had.
        /// </summary>
        public static ServiceTopology GetTopologyFromDomain(Uri domain)
        {
            ServiceTopology topology = new ServiceTopology(domain);
            topology._Resolve();
            return topology;
        }

        /// <summary>
        /// As GetTopologyFromDomain, but falls back to the topology of the bare domain.
        /// </summary>
        public static ServiceTopology GetTopologyFromDomainWithFallback(Uri domain)
        {
            ServiceTopology topology = new ServiceTopology(domain);
            topology.ResolveIf();
            return topology;
        }

        private void _Resolve()
        {
            UriBuilder b = new UriBuilder(Domain);
            b.Path = "/service/settings";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(b.Uri);
            using (WebResponse res = ProxyHelper.GetWebResponse(req))
            {
                SettingsJson settings = (SettingsJson)new DataContractJsonSerializer(typeof(SettingsJson)).ReadObject(res.GetResponseStream());
                if (settings == null || settings.Topology == null)
                {
                    throw new InvalidOperationException("No topology in the service settings of " + Domain);
                }
                Uri domain = Domain;
                _Set(settings.Topology);
                // The settings may leave out the domain they were fetched from.
                Domain = Domain ?? domain;
                PortalRoot = PortalRoot ?? Domain;
            }
        }

        private void _Set(ServiceTopologyJson json)
        {
            Domain = _ToUri(json.Domain);
            PortalRoot = _ToUri(json.Portal) ?? Domain;
            ApiWebServiceRoot = _ToUri(json.Api);
            IoWebServiceRoot = _ToUri(json.Io);
            StartWebServiceRoot = _ToUri(json.Start);
        }

        private static Uri _ToUri(string s)
        {
            return string.IsNullOrEmpty(s) ? null : new Uri(s);
        }

        private static void _SetAttribute(XmlElement elem, string name, string value)
        {
            if (value != null)
            {
                elem.SetAttribute(name, value);
            }
        }
    }
}
