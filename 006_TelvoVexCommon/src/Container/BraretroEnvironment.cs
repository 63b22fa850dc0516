/*
 * Copies a Credential into a child process's environment: a null credential sets nothing, a
 * credential without a ticket sets only BRARETRO_DOMAIN (scheme, host and port), and one with a
 * ticket also sets the access token and the TURBO variables, with the hub and web URLs only when
 * present.
 */
using System;
using System.Collections.Specialized;
using Braretro.Common.Shared;

namespace TelvoVex.Common.Container
{
	public static class BraretroEnvironment
	{
		public static void SetCredential(StringDictionary env, Credential cred)
		{
			if (cred == null)
				return;

			env["BRARETRO_DOMAIN"] = cred.Server.Domain.GetLeftPart(UriPartial.Authority);

			if (String.IsNullOrEmpty(cred.Ticket))
				return;

			env["BRARETRO_ACCESS_TOKEN"] = cred.Ticket;

			env["TURBOUSER"] = cred.Username;
			env["TURBOTICKET"] = cred.Ticket;
			env["TURBODOMAIN"] = cred.Server.Domain.AbsoluteUri;
			if (cred.Server.IoWebServiceRoot != null)
			{
				env["TURBOHUBURL"] = cred.Server.IoWebServiceRoot.AbsoluteUri;
			}
			if (cred.Server.PortalRoot != null)
			{
				env["TURBOWEBURL"] = cred.Server.PortalRoot.AbsoluteUri;
			}
		}
	}
}
