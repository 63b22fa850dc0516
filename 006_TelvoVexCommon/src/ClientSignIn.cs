using System;
using System.ComponentModel;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TelvoVex.Common.Container;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common {
	/// <summary>
	/// Signs in through the Braretro client. Failures come back as a Result with Error set instead
	/// of exceptions, except cancellation by the caller.
	/// </summary>
	public static class ClientSignIn {
		/// <summary>
		///   Where the Braretro client comes from.
		/// </summary>
		public const string DownloadUrl = "https://start.client.example/install";

		/// <summary>
		///   Signs in to the server through the Braretro client.
		/// </summary>
		public static Result SignIn(Uri server, CancellationToken cancelToken) {
			try {
				var version = BraretroCli.RunAt(server, cancelToken, "version");

				// A failed command or a missing or unparsable "version" field is treated as an
				// unreadable client version.
				if (!version.IsSuccess || !System.Version.TryParse((string)version.Result["version"], out var installed)) {
					LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Can't read the Braretro client's version: {0}", version.ErrorMessage);

					return _Failed("Braretro Studio can't tell which Braretro client is installed, so it can't sign in to {0}. Update the Braretro client from {1}, then sign in again.", server.Host, DownloadUrl);
				}

				// Version compare is component-wise: 26.10.5 is older than 26.11, while 26.11.0 is
				// not.
				if (installed < FirstBrowserSignIn) {
					LogManager.Current.Trace(LogManager.TraceLevel.Critical, "The Braretro client {0} can't sign in to {1}: browser sign-in needs {2}", installed, server, FirstBrowserSignIn);

					return _Failed("The installed Braretro client ({0}) can't sign in to {1}. Update the Braretro client from {2}, then sign in again.", installed, server.Host, DownloadUrl);
				}

				BraretroCli.CommandResult login;

				// The linked source adds the sign-in time limit without cancelling the caller's
				// token.
				using (var limited = CancellationTokenSource.CreateLinkedTokenSource(cancelToken)) {
					limited.CancelAfter(SignInLimit);

					try {
						login = BraretroCli.RunAt(server, limited.Token, "login", "--switch");
					} catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested) {
						LogManager.Current.Trace(LogManager.TraceLevel.Critical, "The browser sign-in to {0} didn't finish within {1}", server, SignInLimit);

						return _Failed("The sign-in in the browser didn't finish within {0} minutes.", SignInLimit.TotalMinutes);
					}
				}

				if (!login.IsSuccess) {
					LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Sign-in to {0} through the Braretro client failed: {1}", server, login.ErrorMessage);

					return _Failed("Signing in to {0} failed. Please try again.", server.Host);
				}

				// Success of the login command alone isn't trusted; the status check must also
				// report a non-guest user.
				var user = GetSignedInUser(server, cancelToken);

				if (user == null) {
					return _Failed("Signing in to {0} failed. Please try again.", server.Host);
				}

				LogManager.Current.Trace(LogManager.TraceLevel.Info, "Signed in to {0} as {1} through the Braretro client", server, user);

				return new Result {
					Username = user
				};
			} catch (Win32Exception e) {
				LogManager.Current.Trace(LogManager.TraceLevel.Critical, "Can't run the Braretro client to sign in to {0}: {1}", server, e);

				return _Failed("Signing in to {0} needs the Braretro client. Install it from {1}, then sign in again.", server.Host, DownloadUrl);
			}
		}

		/// <summary>
		///   Who the Braretro client is signed in to the server as - null when nobody is.
		/// </summary>
		public static string GetSignedInUser(Uri server, CancellationToken cancelToken = default) {
			try {
				return _UserOf(BraretroCli.RunAt(server, cancelToken, "login", "--status"));
			} catch (Win32Exception e) {
				LogManager.Current.Trace(LogManager.TraceLevel.Medium, "Can't run the Braretro client to check the sign-in at {0}: {1}", server, e.Message);

				return null;
			}
		}

		/// <summary>
		///   The answer's login name, unless it is missing or a guest.
		/// </summary>
		internal static string _UserOf(BraretroCli.CommandResult status) {
			if (!status.IsSuccess) {
				return null;
			}

			// A missing or non-object "user" means nobody is signed in.
			if (!(status.Result["user"] is JObject user)) {
				return null;
			}

			var guest = user["guest"];

			// A guest counts as not signed in; a non-boolean "guest" value is ignored.
			if (guest != null && guest.Type == JTokenType.Boolean && (bool)guest) {
				return null;
			}

			var login = user["login"];

			// An empty or whitespace-only login name also counts as not signed in.
			return login != null && login.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)login) ? (string)login : null;
		}

		private static Result _Failed(string format, params object[] args) {
			return new Result {
				Error = string.Format(format, args)
			};
		}

		/// <summary>
		///   The first client release that signs in through the browser.
		/// </summary>
		public static readonly Version FirstBrowserSignIn = new Version(26, 11);

		/// <summary>
		///   How long a sign-in in the browser may take before Studio stops waiting for it.
		/// </summary>
		public static readonly TimeSpan SignInLimit = TimeSpan.FromMinutes(10.0);

		/// <summary>
		/// Username is set on success and Error on failure; never both.
		/// </summary>
		public class Result {
			public string Username { get; set; }

			public string Error { get; set; }
		}
	}
}
