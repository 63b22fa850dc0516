/*
 * Works out how a server authenticates by fetching OAuth protected-resource metadata from a fixed
 * path on its scheme, host and port. Detect gets the response through _GetResponse, which returns
 * error-status responses instead of throwing, then passes status, content type and body to
 * Classify. A failure with no response at all gives Unreachable, and any other exception gives
 * Unknown.
 */
using System;
using System.IO;
using System.Net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TelvoVex.Common.Logging;

namespace TelvoVex.Common {
	/// <summary>
	///   How a server lets its users in.
	/// </summary>
	public enum ServerAuthKind {
		Ticket,
		OAuth,
		Unknown,
		Unreachable,
	}

	public static class ServerAuth {
		public const string MetadataPath = "/api/.well-known/oauth-protected-resource";

		/// <summary>
		///   Asks the server which way to sign in.
		/// </summary>
		public static ServerAuthKind Detect(Uri server, TimeSpan? timeout = null) {
			// Any path or query on the server URI is dropped, and the metadata path replaces it.
			var uri = new UriBuilder(server.Scheme, server.Host, server.Port, MetadataPath).Uri;

			try {
				HttpWebResponse response;

				using (response = _GetResponse(uri, timeout ?? DefaultTimeout)) {
					using (var reader = new StreamReader(response.GetResponseStream())) {
						var kind = Classify(server, response.StatusCode, response.ContentType, reader.ReadToEnd());

						LogManager.Current.Trace(LogManager.TraceLevel.Info, "Server {0} signs in with {1} ({2} {3} from {4})", server, kind, (int)response.StatusCode, response.ContentType, uri);

						return kind;
					}
				}
			} catch (WebException e) when (e.Response == null) {
				// Nothing answered, or the connection was dropped.
				LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Server {0} didn't answer at {1}: {2}", server, uri, e);

				return ServerAuthKind.Unreachable;
			} catch (Exception e) {
				LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Can't tell how server {0} signs in, from {1}: {2}", server, uri, e);

				return ServerAuthKind.Unknown;
			}
		}

		private static HttpWebResponse _GetResponse(Uri uri, TimeSpan timeout) {
			for (int attempt = 1; ; attempt++) {
				var request = (HttpWebRequest)WebRequest.Create(uri);
				request.Accept = "application/json";
				// Redirects are not followed, so a 3xx comes back with its own status and Classify
				// rates it Unknown.
				request.AllowAutoRedirect = false;
				// WebRequest defaults to 100 seconds.
				request.Timeout = (int)timeout.TotalMilliseconds;

				try {
					return (HttpWebResponse)request.GetResponse();
				} catch (WebException e) when (e.Response is HttpWebResponse knownStatus) {
					return knownStatus;
				} catch (WebException e) when (e.Status == WebExceptionStatus.NameResolutionFailure && attempt == 1) {
					LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Couldn't resolve {0}; trying once more", uri.Host);
				}
			}
		}

		/// <summary>
		///   Decides the answer from the document the server returned.
		/// </summary>
		public static ServerAuthKind Classify(Uri server, HttpStatusCode status, string contentType, string body) {
			if (status == HttpStatusCode.NotFound) {
				// A missing metadata document is taken to mean ticket sign-in.
				return ServerAuthKind.Ticket;
			}

			// Anything other than 200 with a content type containing json, such as a 500 or an
			// HTML page, is Unknown.
			if (status != HttpStatusCode.OK || contentType == null || contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0) {
				return ServerAuthKind.Unknown;
			}

			try {
				var document = JObject.Parse(body);
				var authorities = document["authorization_servers"] as JArray;

				if (authorities == null) {
					return ServerAuthKind.Unknown;
				}

				// The server must name itself among its authorization servers.
				foreach (var token in authorities.Children()) {
					Uri authority;

					// Only scheme, host and port are compared, ignoring case, so an authority that
					// names the same host with a path still matches.
					if (token.Type == JTokenType.String && Uri.TryCreate((string)token, UriKind.Absolute, out authority) && Uri.Compare(authority, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0) {
						return ServerAuthKind.OAuth;
					}
				}
			} catch (JsonException) {
				return ServerAuthKind.Unknown;
			}

			return ServerAuthKind.Unknown;
		}

		/// <summary>
		///   How long a single attempt at reading the metadata waits, if the caller doesn't say.
		/// </summary>
		private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15.0);
	}
}
