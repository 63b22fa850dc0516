using System;
using System.Net;

namespace Braretro.Common.Shared
{
    /// <summary>
    /// The proxy the client is set to use: the "ProxyServer" value (a URL) under the client's
    /// registry key, signed in with the user's own credentials. Null when none is set, so
    /// requests keep their default proxy.
    /// </summary>
    public static class Proxy
    {
        public const string ProxyServerValueName = "ProxyServer";

        public static WebProxy GetProxy()
        {
            string sProxy;
            if (!Util.GetStringValueFromStartRegistry(ProxyServerValueName, out sProxy) || string.IsNullOrEmpty(sProxy))
            {
                return null;
            }

            WebProxy proxy = new WebProxy(new Uri(sProxy), true);
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return proxy;
        }
    }
}
