using System;
using System.Net;

namespace Braretro.Common.Net
{
    /// <summary>
    /// Opens a download in one call, through the system proxy, and hands back the error instead of
    /// throwing it, so callers can decide what a failed download means.
    /// </summary>
    public static class FastWebRequest
    {
        /// <summary>
        /// Returns the response, or null with <paramref name="error"/> set when the request fails.
        /// </summary>
        public static WebResponse GetResponse(string url, ref Exception error)
        {
            try
            {
                var request = WebRequest.Create(url);
                var http = request as HttpWebRequest;
                return http != null ? ProxyHelper.GetWebResponse(http) : request.GetResponse();
            }
            catch (Exception x)
            {
                error = x;
                return null;
            }
        }
    }
}
