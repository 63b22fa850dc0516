using System.Net;

namespace Braretro.Common.Net
{
    public static class Util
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
