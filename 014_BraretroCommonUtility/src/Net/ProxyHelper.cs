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
            _SignIn(request.Proxy);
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
            service.Proxy = WebRequest.DefaultWebProxy;
            _SignIn(service.Proxy);
            call(service);
        }

        /// <summary>
        /// The proxy asks for credentials when it answers, so this works even after the request
        /// body was written.
        /// </summary>
        private static void _SignIn(IWebProxy proxy)
        {
            if (proxy != null && proxy.Credentials == null)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }
        }
    }
}
