using System.Net;

namespace Braretro.Common.Net
{
    /// <summary>
    /// Named apart from the other parts' Util classes, which files import beside this namespace.
    /// </summary>
    public static class WebExceptionExtensions
    {
        /// <summary>
        /// True when the exception carries an HTTP response with the given status code.
        /// </summary>
        public static bool IsWebExceptionStatusCode(this WebException e, HttpStatusCode code)
        {
            var response = e.Response as HttpWebResponse;
            return response != null && response.StatusCode == code;
        }
    }
}
