/*
 * Loads the service settings for a domain from the server's /service/settings JSON, or builds
 * local defaults when that request fails. The topology is kept in its JSON form and converted to
 * or from ServiceTopology on every access of the Topology property.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Common.Authentication;
using PelvaZa.Core;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;

namespace Braretro.Cmd
{
    [DataContract]
    public class ServiceSettings
    {
        [DataMember(Name = "topology")]
        private ServiceTopologyJson _topology;

        [DataMember(Name = "auth")]
        public ProviderInfo Auth;

        [DataMember(Name = "client")]
        public ClientSettings Client;

        public ServiceTopology Topology
        {
            get {
                return ServiceTopology.FromJson(_topology);
            }
            set {
                _topology = value.ToJson();
            }
        }

        public static ServiceSettings Get(Uri domain)
        {
            try
            {
                var b = new UriBuilder(domain);
                b.Path = "/service/settings";
                var req = WebRequest.Create(b.Uri);
                using (var res = ProxyHelper.GetWebResponse((HttpWebRequest) req))
                {
                    var js = new DataContractJsonSerializer(typeof(ServiceSettings));
                    return (ServiceSettings) js.ReadObject(res.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether from the network, the HTTP status or JSON parsing, falls
                // back to settings built from the domain itself. The fallback uses default client
                // settings and ends with Auth set to the Braretro provider type.
                LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Exception fetching service/settings, trying with fallback {0}", ex.Message);
                var ss = new ServiceSettings
                {
                    Topology=new ServiceTopology(domain),
                    Auth = null,
                    Client = new ClientSettings()
                };
                if (ss.Auth != null)
                {
                    ss.Client.DefaultLaunchLocation = "local";
                    ss.Client.DefaultLaunchLocationWindows = "local";
                    ss.Client.ShowLibrary = false;
                }
                else
                {
                    ss.Auth = new ProviderInfo{ AuthType = ProviderInfo.ProviderType.Braretro };
                }
                return ss;
            }
        }
    }

    [DataContract]
    public class ClientSettings
    {
        [DataMember(Name = "defaultLaunchLocation")]
        public string DefaultLaunchLocation;

        [DataMember(Name = "defaultLaunchLocationWindows")]
        public string DefaultLaunchLocationWindows;

        /// <summary>
        /// Nullable, so that an absent key stays distinct from false.
        /// </summary>
        [DataMember(Name = "showLibrary")]
        public Nullable<bool> ShowLibrary;

        [DataMember(Name = "showDashboard")]
        public Nullable<bool> ShowDashboard;
    }
}
