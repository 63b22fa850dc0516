using System;
using System.Net;
using System.Web.Services.Protocols;

namespace Braretro.Common.Net
{
    /// <summary>
    /// Sends web requests and web service calls through the system proxy, signed in to it with
    /// the user's own credentials.
    /// </summary>
    public static class ProxyHelper
    {
        public static WebResponse GetWebResponse(HttpWebRequest request)
        {
            request.Proxy = _GetProxy();
            return request.GetResponse();
        }

        /// <summary>
        /// Sends the request for its effect only: the response is closed unread.
        /// </summary>
        public static void GetWebResponseSimple(HttpWebRequest request)
        {
            using (GetWebResponse(request))
            {
            }
        }

        public static void CallWebService(SoapHttpClientProtocol service, Action<SoapHttpClientProtocol> call)
        {
            service.Proxy = _GetProxy();
            call(service);
        }

        private static IWebProxy _GetProxy()
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return proxy;
        }
    }
}
