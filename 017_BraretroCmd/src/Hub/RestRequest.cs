/*
 * Wraps HttpWebRequest calls to a hub service and turns each response into a string, a stream
 * callback or a deserialized JSON object. Every instance call goes through the generic DoRequest,
 * which calls DoRequestForwardError to build the request with credential and version headers, send
 * any body and check the response for an upgrade header. DoRequest then maps 403 and 401 error
 * responses to ticket exceptions. The static GetResponse builds a leaner request without version
 * headers and hands the open response to the caller. The static constructor changes the http and
 * https URI parsers for the whole process before the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Braretro.Cmd.Ticket;
using PelvaZa.Core;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Hub
{
    public class RestUtils {
        /// <summary>
        /// Called with the address taken from an upgrade response header.
        /// </summary>
        public delegate void OnClientOutdated(Uri downloadUrl);

        private readonly int _hubApiProtocolVersion;
        /// <summary>
        /// May be null, in which case upgrade headers are ignored.
        /// </summary>
        private readonly OnClientOutdated _clientUpdateRequired;
        /// <summary>
        /// Sent as X-Braretro-Api-Id when not empty. The static GetResponse never sends it.
        /// </summary>
        private readonly string _publisherKey;
        private readonly string  _userAgent;

        /// <summary>
        /// Runs once, before the first use of RestUtils. The parser change affects every Uri the
        /// process creates afterwards, not only those used here.
        /// </summary>
        static RestUtils() {
            InstallTerribleDotNet4BugWorkaround();
        }

        public RestUtils(int hubApiProtocolVersion, OnClientOutdated clientUpdateRequired, string publisherKey, string userAgent)
        {
            _hubApiProtocolVersion = hubApiProtocolVersion;
            _clientUpdateRequired = clientUpdateRequired;
            _publisherKey = publisherKey;
            _userAgent = userAgent;
            // A null or empty agent falls back to a name built from the client version, so every
            // request carries a User-Agent.
            if (String.IsNullOrEmpty(_userAgent))
            {
                _userAgent = "BraretroCmd/" + Util.ClientVersion;
            }
        }

        public static void WithCredentialHeaders(HttpWebRequest req, string user, string ticket, string publisherHubApiKey) {
            // Headers.Add appends rather than replaces, so these are cleared first to let the same
            // request be stamped more than once without duplicate values.
            req.Headers.Remove("X-Spoon-User");
            req.Headers.Remove("X-Spoon-Ticket");
            req.Headers.Remove("X-Braretro-Image-Access");

            req.Headers.Add("X-Spoon-User", user);
            req.Headers.Add("X-Spoon-Ticket", ticket);
            // The image-access header is copied as is from the environment variable and is left
            // out when that variable is empty.
            string imageAccessQuery = EnvVars.GetEnvVar(EnvVars.TURBOIMAGEACCESS);
            if (!string.IsNullOrEmpty(imageAccessQuery)) {
                req.Headers.Add("X-Braretro-Image-Access", imageAccessQuery);
            }
            if (!string.IsNullOrEmpty(publisherHubApiKey)) {
                req.Headers.Add("X-Braretro-Api-Id", publisherHubApiKey);
            }
        }

        public void Head(Uri uri, Credential creds) {
            DoRequest("HEAD", "text/plain", uri, creds);
        }

        public void Delete(Uri uri, Credential creds)
        {
            DoRequest("DELETE", "text/plain", uri, creds);
        }

        public void GetPlainText(Uri uri, Credential creds, Action<Stream> readWebStream) {
            GetPlainRequest(uri, creds, readWebStream, "text/plain");
        }

        public void GetPlainRequest(Uri uri, Credential creds, Action<Stream> readWebStream, string contentType) {
            // The callback reads the stream while the response is still open.
            // DoRequestForwardError disposes the response after the callback returns, so the
            // stream must not be kept. The returned 0 only satisfies the generic signature.
            DoRequest("GET", contentType, uri, creds, Enumerable.Empty<Tuple<string, string>>(), null, (resp) => {
                readWebStream(resp.GetResponseStream());
                return 0;
            });
        }

        public string GetJson(Uri uri, Credential creds) {
            return DoRequest("GET", "application/json", uri, creds);
        }

        public string GetJson(Uri uri, Credential creds, IEnumerable<Tuple<string, string>> additionaHeaders) {
            return DoRequest("GET", "application/json", uri, creds, additionaHeaders, null, ReadStreamAsString);
        }

        /// <summary>
        /// Reads the whole body as UTF-8 text and deserializes it with Json.NET into T. Error
        /// statuses surface as exceptions from DoRequest and do not produce a default T.
        /// </summary>
        public T GetParsedJson<T>(Uri uri, Credential creds) {
            return DoRequest("GET", "application/json", uri, creds, Enumerable.Empty<Tuple<string, string>>(), null, 
                response => {
                    using (response.GetResponseStream()) {
                        return JsonConvert.DeserializeObject<T>(ReadStreamAsString(response));
                    }
                });
        }

        public T PostParsedJson<T>(Uri uri, Credential creds, Stream body) {
            return DoRequest("POST", "application/json", uri, creds, Enumerable.Empty<Tuple<string, string>>(), body,
                response => {
                    using (response.GetResponseStream()) {
                        return JsonConvert.DeserializeObject<T>(ReadStreamAsString(response));
                    }
                });
        }

        public string PutJson(Uri uri, Credential creds) {
            return DoRequest("PUT", "application/json", uri, creds);
        }

        public string PostJsonStream(Uri url, Credential creds, Stream bodyStream) {
            var headers = Enumerable.Empty<Tuple<string, string>>();
            return DoRequest("POST", "application/json", url, creds, headers, bodyStream, ReadStreamAsString);
        }

        public string PutStream(Uri url, Credential creds, string contentType, Stream bodyStream) {
            var headers = Enumerable.Empty<Tuple<string, string>>();
            return DoRequest("PUT", contentType, url, creds, headers, bodyStream, ReadStreamAsString);
        }

        /// <summary>
        /// Decodes as UTF-8 whatever charset the response declares, and disposes the response
        /// stream, so nothing else can read the body afterwards.
        /// </summary>
        public static string ReadStreamAsString(HttpWebResponse resp) {
            using (Stream stream = resp.GetResponseStream())
            using (var streamReader = new StreamReader(stream, Encoding.UTF8)) {
                return streamReader.ReadToEnd();
            }
        }

        string DoRequest(string method, string contentType, Uri uri, Credential creds) {
            return DoRequest(method, contentType, uri, creds, Enumerable.Empty<Tuple<string, string>>(), null, ReadStreamAsString);
        }

        /// <summary>
        /// Error path: DoRequestForwardError has already run the upgrade check on the error
        /// response. Here a 403 or 401 becomes a ticket exception. Any other WebException, and any
        /// status that ThrowExceptionByResponse returns from, is logged and rethrown unchanged.
        /// </summary>
        T DoRequest<T>(string method, string contentType, Uri uri, Credential creds, IEnumerable<Tuple<string, string>> additionaHeaders, Stream body, Func<HttpWebResponse, T> transformation) {
            try {
                return DoRequestForwardError(method, contentType, uri, creds, additionaHeaders, body, transformation);
            } catch (WebException e) {
                var res = e.Response as HttpWebResponse;
                if (res != null)
                    ThrowExceptionByResponse(creds, res, e);
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0} {1} failed: {2}", method, uri.ToString(), e);
                throw;
            }
        }

        /// <summary>
        /// Throws for 403 and 401 and otherwise returns normally, leaving the caller to rethrow the
        /// original WebException. For 403, LoginUtils gets the first chance to throw a
        /// credential-specific error before the generic forbidden exception.
        /// </summary>
        static void ThrowExceptionByResponse(Credential creds, HttpWebResponse res, WebException e) {
            var message = LoginUtils.LoginRequiredMessage();
            if (res.StatusCode == HttpStatusCode.Forbidden) {
                LoginUtils.ThrowIfCredentialInvalid(creds, e, message);
                throw new TicketForbiddenException(e);
            } if (res.StatusCode == HttpStatusCode.Unauthorized) {
                throw new TicketExpiredException(message, e);
            }
            // 402 only adds a log line. It does not throw, so the caller's rethrow still reports
            // the original error.
            if (res.StatusCode == HttpStatusCode.PaymentRequired) {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Payment required return code is no longer supported");
            }

        }

        /// <summary>
        /// Protected and virtual so a subclass can replace the actual network call while keeping
        /// the error mapping in DoRequest. Other exceptions are logged here, but WebExceptions are
        /// only rethrown, because DoRequest logs them after mapping.
        /// </summary>
        protected virtual T DoRequestForwardError<T>(string method, string contentType, Uri uri, Credential creds, IEnumerable<Tuple<string, string>> extraHeaders, Stream body, Func<HttpWebResponse, T> transformation) {
            try {
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = method;
                // Null credentials send empty user and ticket values rather than dropping the
                // headers.
                var user = creds != null ? creds.Username : null;
                var ticket = creds != null ? creds.Ticket : null;
                WithCredentialHeaders(req, user, ticket, _publisherKey);
                foreach (var header in extraHeaders) {
                    req.Headers.Add(header.Item1, header.Item2);
                }
                WithVersionHeaders(req);
                req.UserAgent = _userAgent;
                req.ContentType = contentType;
                // With the Expect handshake off, a body is sent straight away instead of waiting
                // for a 100 Continue reply. The setting lives on the ServicePoint shared by
                // requests to the same host.
                req.ServicePoint.Expect100Continue = false;

                // A body passed with any method other than POST or PUT is ignored. The body is
                // copied from its current position and is not rewound.
                if (body != null)
                    if ((req.Method == "POST" || req.Method == "PUT"))
                        using (var stream = req.GetRequestStream()) {
                            body.CopyTo(stream);
                        }

                // The response is disposed after the transformation returns, so every
                // transformation must finish reading before then.
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    VersionCheck(resp.Headers);
                    return transformation(resp);
                }
            } catch (WebException e) {
                // The upgrade header is checked even on failures, so an outdated client is told
                // where to download even when the call is rejected.
                if (e.Response != null) {
                    VersionCheck(e.Response.Headers);
                }
                throw;
            } catch (Exception e) {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "{0} {1} failed: {2}", method, uri.ToString(), e);
                throw;
            }
        }

        /// <summary>
        /// An empty or missing upgrade header does nothing. A value that is not an absolute URI
        /// makes the Uri constructor throw.
        /// </summary>
        void VersionCheck(WebHeaderCollection headers) {
            if (_clientUpdateRequired == null)
                return;
            string upgradeAddress = headers.Get("X-Spoon-Upgrade");
            if (!string.IsNullOrEmpty(upgradeAddress)) {
                var downloadAddress = new Uri(upgradeAddress);

                _clientUpdateRequired(downloadAddress);
            }
        }

        void WithVersionHeaders(HttpWebRequest req) {
            //just a temporary headers just so that we have backards comp with the old server
            req.Headers.Add("X-Spoon-Version", _hubApiProtocolVersion.ToString(CultureInfo.InvariantCulture));
            req.Headers.Add("X-Braretro-Api-Version", _hubApiProtocolVersion.ToString(CultureInfo.InvariantCulture));
        } 

        /// <summary>
        /// Reaches into private UriParser members through reflection. If either member is not
        /// found, nothing changes and no error is raised. Only an ambiguous method match is caught
        /// and logged.
        /// </summary>
        static void InstallTerribleDotNet4BugWorkaround() {
            //Install a hack that fixes up the embedded malformed url because of a bug in .Net 4 Uri that affects us
            //https://connect.microsoft.com/VisualStudio/feedback/details/945329/bug-cannot-access-paths-with-line-breaks-000-001-and-137-as-absolute-paths

            //get rid of the UriSyntaxFlags.MayHaveFragment enum flag on http/https parser.
            //See http://blogs.msdn.com/b/dotnet/archive/2012/08/28/how-to-get-the-old-uri-behavior-in-net-4-5.aspx 

            try {
                // Get the method info using reflection
                MethodInfo getSyntax = typeof(UriParser).GetMethod("GetSyntax", BindingFlags.Static | BindingFlags.NonPublic);
                FieldInfo flagsField = typeof(UriParser).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);

                if (getSyntax != null && flagsField != null) {
                    foreach (string scheme in new[] {"http", "https"}) {
                        // GetSyntax returns the shared parser object for the scheme, so changing
                        // its flags changes how every later http or https Uri is parsed.
                        var parser = (UriParser)getSyntax.Invoke(null, new object[] {scheme});
                        if (parser != null) {
                            int flagsValue = (int) flagsField.GetValue(parser);
                            // We are backporting the .NET 4.5 default behaviour of not handling the # sign as a fragment delimiter,
                            // since that breaks tooling like Docker that use it in the query string.
                            const int UriSyntaxFlagsMayHaveFragment = 0x1000000;
                            // Clears only that one bit and writes the field only when the bit was
                            // set, leaving all other parser flags as they were.
                            if ((flagsValue & UriSyntaxFlagsMayHaveFragment) != 0)
                                flagsField.SetValue(parser, flagsValue & ~UriSyntaxFlagsMayHaveFragment);
                        }
                    }
                }
            } catch (AmbiguousMatchException e) {
                // This unfortunately found multiple method entry point from System.UriParser, this could means the framework has changed, so we skip it silently without causing problem
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Could not get the URI bug work around fixed! {}", e);
            }
        }

        /// <summary>
        /// Sends none of the version, user-agent or publisher headers that instance calls add, and
        /// runs no upgrade check. On success the caller owns the open response and must dispose it.
        /// </summary>
        public static HttpWebResponse GetResponse(Uri uri, Credential creds, string method = "GET", long? range = null,
            bool throwOn404 = true, string contentType = null, Stream requestStream = null) {
            try {
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = method;
                if (creds != null) {
                    WithCredentialHeaders(req, creds.Username, creds.Ticket, null);
                }

                // For a value such as 1024, this asks for the bytes from that offset to the end.
                if (range.HasValue) {
                    req.AddRange(range.Value);
                }

                if (!string.IsNullOrEmpty(contentType)) {
                    req.ContentType = contentType;
                }

                // The request stream obtained here is not disposed in this method.
                if (requestStream != null) {
                    Braretro.Common.Utility.Util.CopyStream(requestStream, req.GetRequestStream());
                }
                return (HttpWebResponse)req.GetResponse();
            } catch (WebException e) {
                var res = e.Response as HttpWebResponse;
                if (res != null) {
                    // Only when throwOn404 is false does a 404 become a null return. Other
                    // statuses go through the same ticket mapping as instance calls, then the
                    // original exception is rethrown.
                    if (!throwOn404 && res.StatusCode == HttpStatusCode.NotFound) {
                        return null;
                    }

                    ThrowExceptionByResponse(creds, res, e);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Data contract for a stream record. The DataMember names map the fields to camel-case JSON
    /// keys.
    /// </summary>
    [DataContract]
    public class StreamMeta {
        [DataMember(Name = "repoId")]
        public string Repo;
        [DataMember(Name = "userId")]
        public string User;
        [DataMember(Name = "imageId")]
        public string Hash; //ehh, not a real image id, but a tag for a stream

        [DataMember(Name = "revisions")]
        public ICollection<StreamRevision> Revisions;

        [DataMember(Name = "public")]
        public bool Public;

        /// <summary>
        /// Returns null when Revisions is null or empty.
        /// </summary>
        public StreamRevision GetLastRevisionOrNull() {
            if (Revisions == null) {
                return null;
            }

            // Orders by numeric stream id, not by string, so "10" wins over "9". Revisions whose
            // id does not parse rank at -1, below any non-negative id.
            return Revisions.OrderByDescending(rev => rev.GetStreamIdOrDefault()).FirstOrDefault();
        }
    }

    [DataContract]
    public class StreamRevision {
        [DataMember(Name = "streamId")]
        public string StreamId;

        /// <summary>
        /// Gives a numeric sort key for a stream id that may be missing or not a number.
        /// </summary>
        public int GetStreamIdOrDefault(int defaultValue = -1) {
            int streamId     = defaultValue;
            // TryParse sets streamId to 0 when it fails, overwriting the default, so the default
            // is returned explicitly below. For example, "12" gives 12, while null or "abc" gives
            // -1.
            bool canParseStreamId = Int32.TryParse(StreamId, out streamId);
            if (canParseStreamId) {
                return streamId;
            }
            return defaultValue;
        }
    }
}
