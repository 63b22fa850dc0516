using System;
using System.ComponentModel;
using System.Net;
using Braretro.Common.Authentication;
using Braretro.Common.Shared;
using Braretro.Launcher.UI.Controls.Signin;

namespace Braretro.Client.Controls
{
	/// <summary>
	/// The sign-in the console's SigninWindow runs (its SignInDelegate).
	/// </summary>
	public static class SigninWorker
	{
		/// <summary>
		/// Signs in on a background thread: a ticket is renewed, a password is checked by the
		/// server, an e-mail of a single-sign-on provider goes through that provider, and no user,
		/// password or ticket at all gives the anonymous credential. The outcome comes back on the
		/// calling thread. A rejected login reports UnauthorizedAccessException, a server that could
		/// not be asked a WebException with the reason.
		/// </summary>
		public static void DoSignIn(Uri server, string sUser, string sPassword, string sTicket, bool fKeepLoggedIn,
			Action<Credential> onSuccess, Action<Exception> onError, Action<bool> notifyCallback)
		{
			var worker = new BackgroundWorker();
			worker.DoWork += (s, e) => e.Result = _SignIn(server, sUser, sPassword, sTicket, fKeepLoggedIn);
			worker.RunWorkerCompleted += (s, e) =>
			{
				var samlProvider = e.Error == null ? e.Result as ProviderInfo : null;
				if (samlProvider != null)
				{
					// SAML signs in through the browser; the ticket it gives then signs in as any ticket.
					string user, ticket;
					if (SamlLoginWindow.Show(samlProvider.Portal, null, null, out user, out ticket))
					{
						DoSignIn(server, user, null, ticket, fKeepLoggedIn, onSuccess, onError, notifyCallback);
						return;
					}
					onError(new OperationCanceledException());
				}
				else if (e.Error != null)
				{
					onError(e.Error);
				}
				else
				{
					onSuccess((Credential)e.Result);
				}
				if (notifyCallback != null)
				{
					notifyCallback(samlProvider == null && e.Error == null);
				}
			};
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Returns the credential, or the provider when it needs the SAML browser login.
		/// </summary>
		private static object _SignIn(Uri server, string user, string password, string ticket, bool keepLoggedIn)
		{
			var topology = ServiceTopology.GetTopologyFromDomain(server);
			Credential cred;
			string denialReason = string.Empty;

			if (!string.IsNullOrEmpty(ticket))
			{
				cred = Braretro.Common.Shared.Util.GetCredentials(topology, ticket);
			}
			else if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
			{
				return new AnonymousCredential(topology);
			}
			else
			{
				var provider = !string.IsNullOrEmpty(user) && user.Contains("@") ? ProviderInfoManager.GetMatchingEmail(user) : null;
				if (provider != null && provider.AuthType == ProviderInfo.ProviderType.SAML)
				{
					return provider;
				}
				if (provider != null && (provider.AuthType == ProviderInfo.ProviderType.AzureAD || provider.AuthType == ProviderInfo.ProviderType.ADFS))
				{
					Api.Server = topology.GetApiWebServiceWithFallback(true);
					var userTicket = provider.Login(user, password, keepLoggedIn);
					return new Credential(topology, userTicket.Username, userTicket.Ticket, false);
				}
				cred = Braretro.Common.Shared.Util.Authenticate(topology, user, password, keepLoggedIn, string.Empty, out denialReason);
			}

			if (cred == null)
			{
				// An empty reason means the server refused the user or password.
				if (string.IsNullOrEmpty(denialReason))
					throw new UnauthorizedAccessException();
				throw new WebException(denialReason);
			}
			return cred;
		}
	}
}
