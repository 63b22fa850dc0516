using System;
using Braretro.Common.Shared;
using PelvaZa.Config;

namespace TelvoVex.Common
{
	/// <summary>
	/// The studio's sign-in: a credential for a hub server, or a sign-in held by the Braretro client
	/// (IsClientSignIn), whose requests then go through the client.
	/// </summary>
	public class StudioCredential : Credential
	{
		private static ServiceTopology s_braretroNet;

		public bool IsClientSignIn { get; private set; }

		/// <summary>True when the credential is for the public hub (BraretroExeOutputOptions.DefaultHub).</summary>
		public bool IsBraretroNet
		{
			get
			{
				return Server != null && Server.Domain != null &&
					String.Equals(Server.Domain.Host, new Uri(BraretroExeOutputOptions.DefaultHub).Host, StringComparison.OrdinalIgnoreCase);
			}
		}

		public StudioCredential(Credential cred)
			: base(cred.Server, cred.Username, cred.Ticket, cred.IsTempUser, cred.Created)
		{
			var studio = cred as StudioCredential;
			IsClientSignIn = studio != null && studio.IsClientSignIn;
		}

		public static StudioCredential ForClientSignIn(Uri server, string user)
		{
			return new StudioCredential(new Credential(new ServiceTopology(server), user, false)) { IsClientSignIn = true };
		}

		/// <summary>
		/// The public hub's services, resolved once (falling back to the bare domain when its
		/// service settings can't be had).
		/// </summary>
		public static ServiceTopology GetBraretroNetTopology()
		{
			if (s_braretroNet == null)
			{
				s_braretroNet = ServiceTopology.GetTopologyFromDomainWithFallback(new Uri(BraretroExeOutputOptions.DefaultHub));
			}
			return s_braretroNet;
		}
	}

	/// <summary>
	/// The remembered sign-in, kept through Persistence between runs.
	/// </summary>
	public static class LoginManager
	{
		private const string c_CredentialValue = "Login";
		private const string c_ClientSignInValue = "LoginThroughClient";
		private static bool s_loaded;
		private static StudioCredential s_credential;

		public static StudioCredential GetCredentials()
		{
			if (!s_loaded)
			{
				s_loaded = true;
				try
				{
					var text = Persistence.GetValue(c_CredentialValue);
					var cred = String.IsNullOrEmpty(text) ? null : Credential.Parse(text);
					if (cred != null)
					{
						s_credential = Persistence.GetBool(c_ClientSignInValue, false) && cred.Server != null
							? StudioCredential.ForClientSignIn(cred.Server.Domain, cred.Username)
							: new StudioCredential(cred);
					}
				}
				catch (Exception)
				{
					s_credential = null;
				}
			}
			return s_credential;
		}

		/// <summary>Remembers the credential; null forgets the sign-in.</summary>
		public static void Remember(StudioCredential cred)
		{
			s_loaded = true;
			s_credential = cred;
			Persistence.SetValue(c_CredentialValue, cred == null ? String.Empty : cred.ToString());
			Persistence.SetValue(c_ClientSignInValue, (cred != null && cred.IsClientSignIn).ToString());
		}

		public static bool IsLoggedIn
		{
			get { return GetCredentials() != null; }
		}
	}
}
