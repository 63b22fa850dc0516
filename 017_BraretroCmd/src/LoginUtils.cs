using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Braretro.Common.Authentication;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Newtonsoft.Json.Linq;

using Braretro.Cmd.Ticket;

namespace Braretro.Cmd
{
    /// <summary>
    /// Utilities for performing authentication operations
    /// </summary>
    public class LoginUtils
    {
        /// <summary>
        /// Server configuration context under which the authentication commands are being performed
        /// </summary>
        private readonly Braretro.Common.Shared.ServiceTopology _server;

        /// <summary>
        /// Initialized paths for accessing the Braretro client on the user's machine
        /// </summary>
        private readonly Paths _paths;

        /// <summary>
        /// Full constructor for the LoginUtils class
        /// </summary>
        /// <param name="paths">Initialized Braretro client path structure</param>
        /// <param name="server">Server configuration data to use during the authentication
        /// operation</param>
        public LoginUtils(Paths paths, Braretro.Common.Shared.ServiceTopology server)
        {
            _paths = paths;
            _server = server;
        }

        /// <summary>
        /// Quickly generate the correct 'not logged in' message.
        /// </summary>
        /// <returns>Localized string that wasn't logged in error message</returns>
        public static string LoginRequiredMessage()
        {
            var commandToExecute = EnvVars.HasNamedArgs() ? "login" : "braretro login";
            return string.Format(Properties.Resources.Error_LoginRequiredToComplete1, commandToExecute);
        }

        /// <summary>
        /// Get the filename to log in
        /// </summary>
        /// <param name="paths">Paths object for querying the state of user logins</param>
        /// <returns>The path to the logged in file</returns>
        public static string GetLoggedInUserFile(Paths paths)
        {
            // The per-user file wins whenever it exists; the all-users file is only a fallback,
            // and when neither exists the per-user path is returned so callers write there.
            var file = paths.UserFile(false);
            if (LongFile.FileExists(file))
            {
                return file;
            }
            var secondFile = paths.UserFile(true);
            if (LongFile.FileExists(secondFile))
            {
                return secondFile;
            }
            return file;
        }

        /// <summary>
        /// Get the filename to log in
        /// </summary>
        /// <returns>The path to the logged in file</returns>
        public string GetLoggedInUserFile()
        {
            return LoginUtils.GetLoggedInUserFile(_paths);
        }
        
        /// <summary>
        /// Login operation to access a Braretro user account based on an API key
        /// </summary>
        /// <param name="apiKey">API key string that is being used to log in to a
        /// Braretro user account</param>
        /// <returns>Logged in user result object</returns>
        public Return<User> LoginApiKey(string apiKey)
        {
            // The exchanged credential is saved together with the API key so LoadCredentials can
            // mint a fresh ticket once this one expires.
            Return<Braretro.Common.Shared.Credential> credResult = GetCredentialForApiKey(_server, apiKey);
            if (credResult.IsFailure)
            {
                return credResult.AsFailed();
            }

            Common.Shared.Credential cred = credResult.Value;

            var userObj =
                new User(_server.Domain, cred.Username, credResult.Value.Ticket, DateTime.UtcNow, apiKey);
            userObj.Save(_paths.UserFile());

            return userObj;
        }

        /// <summary>
        /// Directly set the login state with a username and ticket
        /// </summary>
        /// <param name="username">Username to use while writing the login state</param>
        /// <param name="ticket">Ticket string to use while writing the login state</param>
        /// <returns>The object representing the login state</returns>
        public Return<User> LoginTicket(string username, string ticket)
        {
            // No server call is made here; the ticket is stored as given and is only checked for
            // validity when credentials are loaded.
            var userObj = new User(_server.Domain, username, ticket, DateTime.UtcNow, null);
            userObj.Save(_paths.UserFile());

            return userObj;
        }

        /// <summary>
        /// Login operation to access a Braretro user account based on a username/password combination
        /// </summary>
        /// <param name="username">Username portion of the login credentials</param>
        /// <param name="password">Password portion of the login credentials</param>
        /// <returns>Logged in user result object</returns>
        public Return<User> Login(string username, string password)
        {
            string error = null;
            Braretro.Common.Shared.Credential creds = Common.Shared.Util.Authenticate(_server, username, password, true,
                Common.Shared.Util.GetDeviceId(), out error);
            if (creds == null)
            {
                // A null credential with no error text is reported as wrong credentials for this
                // domain; any server-supplied error is passed through unchanged.
                if (string.IsNullOrEmpty(error))
                {
                    return Return.Failed(Properties.Resources.Login_Command_Error_WrongCredentials, _server.Domain.ToString());
                }
                else
                {
                    return Return.Failed(error);
                }
            }

            var userObj =
                new User(creds.Server.Domain, creds.Username, creds.Ticket, DateTime.UtcNow);
            userObj.Save(_paths.UserFile());

            return userObj;
        }

        /// <summary>
        /// Fully complete a login operation based on the current user's Windows login
        /// </summary>
        /// <returns>Result object with the logged in user</returns>
        public Return<User> LoginIWA()
        {
            string error = Properties.Resources.LoginError_Generic;
            // The authentication API reads its server from static state, so it must be pointed at
            // this topology before the ticket request.
            Braretro.Common.Authentication.Api.Server = _server.ApiWebServiceRoot;
            try
            {
                UserTicket userTicket = Braretro.Common.Authentication.Api.GetTicketIWA(true);

                if (userTicket != null)
                {
                    var userObj =
                        new User(_server.Domain, userTicket.Username, userTicket.Ticket, DateTime.UtcNow);
                    userObj.Save(_paths.UserFile());

                    return userObj;
                }
                LogManager.Current.Trace("Unknown user returned from GetTicketIWA");
            }
            catch (WebException we)
            {
                // Any failure not mapped below, including a null ticket or a non-web exception,
                // ends with the generic error set at the start of the method.
                error = Properties.Resources.LoginError_Generic;
                if (we.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = we.Response as HttpWebResponse;
                    if (response != null)
                    {
                        LogManager.Current.Trace(
                            "WebException with HttpWebResponse from GetTicketIWA: {0} {1}",
                            response.StatusCode, response.StatusDescription);

                        // A 404 means the server has no Windows-login endpoint, which is reported
                        // separately from a rejected account.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            error = Properties.Resources.LoginError_NoSupport;
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized ||
                                 response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            // Get the username of the current thread's windows login
                            System.Security.Principal.WindowsIdentity wi =
                                System.Security.Principal.WindowsIdentity.GetCurrent();
                            // The Windows account name is put in the message so the user can see
                            // which identity the server refused.
                            string username = wi == null ? "unknown" : wi.Name;

                            error = String.Format(
                                Properties.Resources.Login_Command_ErrorIWAFormat2,
                                _server.Domain.ToString(), username);
                        }
                    }
                }
                else
                {
                    LogManager.Current.Trace("WebException from GetTicketIWA: {0}", we.Status);
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(
                    "Unknown exception occurred during login: {0}\n{1}", e.Message,
                    e.StackTrace);
            }

            return Return.Failed(error);
        }

        /// <summary>
        /// Execute the logout operation
        /// </summary>
        public void Logout()
        {
            // Only the per-user file is removed; a login stored in the all-users file is not
            // touched here.
            var loggedInFile = _paths.UserFile();

            if (LongFile.FileExists(loggedInFile))
            {
                LongFile.DeleteFile(loggedInFile, true);
            }
        }

        /// <summary>
        /// Attempt to restore credentials cached at log in
        /// </summary>
        /// <param name="server">Server configuration context</param>
        /// <param name="allowEnvVarOverride">Whether environment variables are allowed to be
        /// taken into account for the login state.  This should be set to false for the input
        /// pipe scenario where its critical that the session login state doesn't change.</param>
        /// <returns>The logged in user's credential object if successful</returns>
        public static Braretro.Common.Shared.Credential LoadCredentials(Common.Shared.ServiceTopology server, bool allowEnvVarOverride = true, bool allowDomainSwitch = false)
        {
            // Using Current.BraretroUser and BraretroTicket allows the Windows IWA login session pipe
            // to update the environment variables and alter the config settings at runtime
            var username = allowEnvVarOverride ? EnvVars.GetEnvVar(EnvVars.TURBOUSER) : null;
            // Both user and ticket must come from the environment to be used; if either is
            // missing, everything, including the domain, is reloaded from the saved file.
            var ticket = allowEnvVarOverride ? EnvVars.GetEnvVar(EnvVars.TURBOTICKET) : null;
            var domain = allowEnvVarOverride ? EnvVars.GetEnvVar(EnvVars.TURBODOMAIN) : null;
            var apiKey = null as string;
            var created = DateTime.UtcNow;

            Uri domainOverride = null;
            if (!String.IsNullOrEmpty(domain))
            {
                // An unparsable domain leaves domainOverride null, so the given server is used as
                // is.
                Uri.TryCreate(domain, UriKind.Absolute, out domainOverride);
            }

            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(ticket))
            {
                var file = LoginUtils.GetLoggedInUserFile(Paths.Current);
                if (!LongFile.FileExists(file))
                {
                    return null;
                }

                // Load credentials from serialized settings
                var user = User.Load(file);

                // Copy to locals for uniform processing
                username = user.Username;
                ticket = user.Ticket;
                apiKey = user.ApiKey;
                domainOverride = user.Domain;
                created = user.Created;
            }

            // A saved or overridden domain that the server does not host yields no credential
            // unless switching domains is allowed, in which case a new topology is built for it.
            if (domainOverride != null && !server.ContainsHost(domainOverride))
            {
                if (allowDomainSwitch)
                {
                    server = new Common.Shared.ServiceTopology(domainOverride);
                }
                else
                {
                    return null;
                }
            }

            var hasCachedTicket = !string.IsNullOrEmpty(ticket);
            var isValidCachedTicket = false;

            if (hasCachedTicket)
            {
                // Validity is decided by TicketUtils alone; an expired ticket falls through to the
                // API key path.
                isValidCachedTicket = Cmd.Ticket.TicketUtils.IsValid(ticket);
            }

            // Valid cached JWT ticket, return it even if we have an API key, as ticket could
            // have elevated privileges compared to the API key
            if (isValidCachedTicket)
            {
                return new Common.Shared.Credential(server, username, ticket, false, created);
            }

            // API key path
            if (!String.IsNullOrEmpty(apiKey))
            {
                // The refreshed credential keeps the original login time rather than now, and is
                // not written back to the file.
                Return<Braretro.Common.Shared.Credential> results = GetCredentialForApiKey(server, apiKey);
                if (results.IsSuccess)
                {
                    results.Value.Created = created;
                    return results.Value;
                }
                else
                {
                    return null;
                }
            }

            // These traces only explain why null is returned; with neither a valid ticket nor an
            // API key, there is no credential.
            if (!hasCachedTicket)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Trace,
                    "LoadCredentials returned null due to no ticket");
            }
            else if (!isValidCachedTicket)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Trace,
                    "LoadCredentials returned null due to expired ticket");
            }

            return null;
        }

        /// <summary>
        /// Exchange the API key for API ticket
        /// </summary>
        /// <param name="server">Server context under which the credentials should be checked</param>
        /// <param name="apiKey">API key to exchange for a Braretro credential</param>
        /// <returns>Return object containing a credentails object if we were able to successfully
        /// exchange the API key</returns>
        public static Return<Braretro.Common.Shared.Credential> GetCredentialForApiKey(Braretro.Common.Shared.ServiceTopology server, string apiKey)
        {
            // The response body is the ticket itself; its "sub" claim becomes the username.
            var request = WebRequest.Create(Paths.UrlCombine(server.GetApiWebServiceWithFallback(true).AbsoluteUri, @"/0.1/api-keys/login"));
            request.Headers.Add("X-Braretro-Api-Key", apiKey);
            try
            {
                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        var text = new StreamReader(responseStream, System.Text.Encoding.UTF8).ReadToEnd();

                        var ticketBody = Cmd.Ticket.TicketUtils.ReadJwtBody(text);
                        var username = (string)ticketBody["sub"];

                        return new Braretro.Common.Shared.Credential(server, username, text, false);
                    }
                }
            }
            catch (WebException e)
            {
                // Only WebException is caught; a malformed body or missing "sub" claim propagates
                // to the caller.
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while attempting to login: {0}", e);
                return Return.Failed(Braretro.Cmd.Properties.Resources.Login_Command_Error_WrongCredentials, server.Domain);
            }
        }

        /// <summary>
        /// Ensures that the credentials object is valid.
        /// </summary>
        /// <param name="creds">Credentials object to check</param>
        /// <param name="inner">Exception returned by another operation explaining why it was invalid</param>
        /// <param name="message">Custom message to display instead of default</param>
        public static void ThrowIfCredentialInvalid(Braretro.Common.Shared.Credential creds, Exception inner = null, String message = null)
        {
            if (!LoginUtils.IsCredentialValid(creds))
            {
                if (String.IsNullOrEmpty(message))
                {
                    message = LoginRequiredMessage();
                }

                throw new TicketExpiredException(message, inner);
            }
        }

        /// <summary>
        /// Whether the credentials are currently valid and can be used
        /// </summary>
        /// <param name="creds">Credentials object to verify</param>
        /// <returns>True if the credential is valid and false if not</returns>
        public static bool IsCredentialValid(Braretro.Common.Shared.Credential creds)
        {
            // A null credential counts as invalid, so callers need no separate null check.
            return creds != null && Cmd.Ticket.TicketUtils.IsValid(creds.Ticket);
        }
    }
}
