/*
 * Sends a string as a UTF-8 octet-stream POST to one fixed URL, with the credential's Username and
 * Ticket in custom headers. Post blocks until a response arrives or the 5-second timeout passes. A
 * non-OK status, and any exception raised inside the request, is only traced as an error.
 */
using System;
using System.Net;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using System.Text;
using System.IO;

namespace Braretro.Cmd.WebStream
{
    internal class HttpRequestPoster
    {
        private string _webUrl;
        private Credential _creds;

        public HttpRequestPoster(string webUrl, Credential creds)
        {
            _creds = creds;
            _webUrl = webUrl;
        }

        public void Post(string contents)
        {
            // Encoded before the try, so a null contents throws to the caller instead of being
            // logged.
            var postData = Encoding.UTF8.GetBytes(contents);

            try
            {
                //POST
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(_webUrl);
                request.Method = "POST";
                request.Timeout = 5000; //ms
                request.ContentType = "application/octet-stream";
                // This is the byte count, not the character count; multi-byte UTF-8 characters
                // make the two differ.
                request.ContentLength = postData.Length;
                request.Headers.Add("X-Spoon-User", this._creds.Username);
                request.Headers.Add("X-Spoon-Ticket", this._creds.Ticket);

                using (Stream rs = request.GetRequestStream())
                {
                    rs.Write(postData, 0, postData.Length);
                    rs.Flush();
                }

                // Get the response.
                using (WebResponse response = request.GetResponse())
                {
                    // GetResponse throws a WebException for error statuses, and the catch below
                    // traces it; this branch handles other non-OK codes such as 204.
                    if (!((HttpWebResponse)response).StatusCode.Equals(HttpStatusCode.OK))
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Log sync http request failed, reponse code was: {0}", ((HttpWebResponse)response).StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while syncing log to {0}: {1}\n{2}", _webUrl, ex.Message, ex.StackTrace);
            }
        }
    }
}
