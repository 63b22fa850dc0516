/*
 * Wraps a versioned REST authentication service. The static Api methods build each request from
 * the shared Server address, put credentials or tickets in custom headers, send it through
 * ProxyHelper, and read the body either as a ticket string or as JSON through
 * DataContractJsonSerializer. Ticket-returning calls pass the raw body to ToUserTicket, which
 * takes the user name from a JWT's subject claim unless the body is markup. ProviderInfo describes
 * one sign-in provider and uses its auth type to choose a path: password login, an interactive
 * Azure AD or ADFS token exchanged for a ticket (creating the account on a 404), or an empty
 * anonymous ticket. ProviderInfoManager fetches the provider list from a fixed host and finds a
 * provider by portal authority or email suffix, blocking callers until a load has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Braretro.Common.Net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Jose;
using Braretro.Common.Logging;

namespace Braretro.Common.Authentication
{
	/// <summary>
	/// Stateless apart from Server. Every call creates its own HttpWebRequest, so concurrent calls
	/// share nothing except that address.
	/// </summary>
	public static class Api
	{
		/// <summary>
		/// Set this before any call that reads it, because new UriBuilder(null) throws
		/// ArgumentNullException. Each method then assigns UriBuilder.Path, which replaces any path
		/// already in Server, so only its scheme, host and port are kept.
		/// </summary>
		public static volatile Uri Server;

		/// <summary>
		/// Forwards a plain bool to the nullable overload, so rememberMe is always true or false
		/// here and never null.
		/// </summary>
		public static UserTicket GetTicket(string user, string password, bool rememberMe)
		{
			return _GetTicket(user, password, rememberMe);
		}

		/// <summary>
		/// Password login: the user name and password go in headers rather than the body, and the
		/// whole response text is the ticket.
		/// </summary>
		static UserTicket _GetTicket(string user, string password, bool? rememberMe)
		{
			var url = new UriBuilder(Server);
			url.Path = "/0.1/auth/login";

			var wr = (HttpWebRequest)HttpWebRequest.Create(url.Uri);
			wr.Headers.Add("X-Braretro-User", user);
			wr.Headers.Add("X-Braretro-Password", password);
            // A null rememberMe counts as false, and the header is omitted rather than sent as
            // false.
            if (rememberMe ?? false)
                wr.Headers.Add("X-Spoon-RememberMe", bool.TrueString);

            using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
            {
                string ticket = reader.ReadToEnd();
                // The passed-in user is kept only if the body is markup or empty; otherwise the
                // JWT subject replaces it.
                return ToUserTicket(user, ticket);
            }
		}

		/// <summary>
		/// Retrieves a ticket for the local user with Integrated Windows Auth: the request carries
		/// the current Windows identity, and the user is read from the returned ticket.
		/// </summary>
		public static UserTicket GetTicketIWA(bool rememberMe)
		{
			var url = new UriBuilder(Server);
			url.Path = "/0.1/auth/iwa";

			var wr = (HttpWebRequest)HttpWebRequest.Create(url.Uri);
			// Sends the process's Windows credentials instead of a user or password header, so the
			// server decides who the caller is.
			wr.UseDefaultCredentials = true;
			if (rememberMe)
				wr.Headers.Add("X-Spoon-RememberMe", bool.TrueString);

			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
				string ticket = reader.ReadToEnd();
				// No user name is known on this path. The Username is null unless the ticket is a
				// JWT whose "sub" claim supplies one.
				return ToUserTicket(null, ticket);
			}
		}

		/// <summary>
		/// Exchanges tokens obtained from an OpenID provider for a service ticket at the same login
		/// endpoint used for passwords; the header set tells the server which kind of login this
		/// is.
		/// </summary>
		public static UserTicket GetOpenIDTicket(string user, string idToken, string accessToken, 
			string authority, string appId, string tenantId, bool? rememberMe)
		{
			var url = new UriBuilder(Server);
			url.Path = "/0.1/auth/login";

			var wr = (HttpWebRequest)HttpWebRequest.Create(url.Uri);
			wr.Headers.Add("X-Braretro-User", user);
			// The idToken argument goes into the AccessToken header and accessToken into the
			// Bearer header, and the server reads them under those names.
			wr.Headers.Add("X-Braretro-OpenIDAccessToken", idToken);
			wr.Headers.Add("X-Braretro-OpenIDBearerToken", accessToken);
			wr.Headers.Add("X-Braretro-OpenIDAuthority", authority);
			wr.Headers.Add("X-Braretro-OpenIDAppId", appId);
			wr.Headers.Add("X-Braretro-AzureADTenantId", tenantId);
			if (rememberMe ?? false)
				wr.Headers.Add("X-Spoon-RememberMe", bool.TrueString);
			
			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
            {
                string ticket = reader.ReadToEnd();
                return ToUserTicket(user, ticket);
            }
		}

		/// <summary>
		/// ADFS counterpart of GetOpenIDTicket. It sends the provider's access token plus the
		/// issuer and signing-certificate identity so the server can check the token against them.
		/// </summary>
		public static UserTicket GetADFSTicket(string user, string token, 
			string issuer, string signingCertThumb, string signingCertCN, bool? rememberMe)
		{
			var url = new UriBuilder(Server);
			url.Path = "/0.1/auth/login";

			var wr = (HttpWebRequest)HttpWebRequest.Create(url.Uri);
			wr.Headers.Add("X-Braretro-User", user);
			wr.Headers.Add("X-Braretro-ADFSAccessToken", token);
			wr.Headers.Add("X-Braretro-ADFSIssuer", issuer);
			wr.Headers.Add("X-Braretro-ADFSSigningCertThumb", signingCertThumb);
			wr.Headers.Add("X-Braretro-ADFSSigningCertCN", signingCertCN);
			if (rememberMe ?? false)
				wr.Headers.Add("X-Spoon-RememberMe", bool.TrueString);
			
			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
            {
                string ticket = reader.ReadToEnd();
                return ToUserTicket(user, ticket);
            }
		}

		/// <summary>
		/// Returns normally only when the request succeeds; the response body is opened and
		/// discarded without being read.
		/// </summary>
		public static void ValidateTicket(string sUser, string sTicket)
		{
			var uri = new UriBuilder(Server);
			uri.Path = "/0.1/auth/validate";
			
			var wr = (HttpWebRequest) HttpWebRequest.Create(uri.Uri);
			wr.Headers.Add("X-Spoon-Ticket", sTicket);
			wr.Headers.Add("X-Spoon-User", sUser);

			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
                // the call will throw an exception if something goes wrong,
                // so no point in checking the response here
			}
		}

		/// <summary>
		/// Unlike the login calls, this returns the raw response text without passing it through
		/// ToUserTicket, so the caller keeps the user name it already has.
		/// </summary>
		public static string RenewTicket(string sUser, string sTicket, bool rememberMe)
		{
			var uri = new UriBuilder(Server);
			uri.Path = "/0.1/auth/renew";
			
			var wr = (HttpWebRequest) HttpWebRequest.Create(uri.Uri);
			wr.Headers.Add("X-Braretro-Ticket", sTicket);
			wr.Headers.Add("X-Braretro-User", sUser);
			if (rememberMe)
				wr.Headers.Add("X-Spoon-RememberMe", bool.TrueString);

			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Wraps NewUser so the JSON body is an object with a single "user" member holding the
		/// account fields.
		/// </summary>
		[DataContract]
		class NewUserContainer
		{
			[DataMember]
			public NewUser user;

			public NewUserContainer(string user, string pw, string email,
				string firstName, string lastName, string site, string ssoProviderTenant)
			{
				this.user = new NewUser()
				{
					UserName = user,
					Password = pw,
					Email = email,
					FirstName = firstName,
					LastName = lastName,
					Site = site,
					SSOProviderTenantId = ssoProviderTenant,
				};
			}
		}

		/// <summary>
		/// Field names map to lower-case JSON keys. The four optional members carry
		/// EmitDefaultValue=false, so a null first name, last name, site or provider is left out of
		/// the JSON entirely instead of being sent as null.
		/// </summary>
		[DataContract]
		class NewUser
		{
			[DataMember(Name="username")]
			public string UserName;

			[DataMember(Name="password")]
			public string Password;

			[DataMember(Name="email")]
			public string Email;

            [DataMember(Name = "firstName", EmitDefaultValue = false)]
            public string FirstName;

            [DataMember(Name = "lastName", EmitDefaultValue = false)]
            public string LastName;

            [DataMember(Name = "site", EmitDefaultValue = false)]
            public string Site;

            [DataMember(Name = "provider", EmitDefaultValue=false)]
            public string SSOProviderTenantId;
		}

		/// <summary>
		/// Creates an account with a PUT to a path ending in a freshly generated GUID, so the
		/// client chooses the new resource's id. The response body is ignored.
		/// </summary>
		public static void CreateUser(string username, string password, string email,
			string firstName=null, string lastName=null, string site=null,
			string ssoProviderTenantName=null)
		{
			var url = new UriBuilder(Server);
			url.Path = "/0.1/users/" + Guid.NewGuid().ToString();

			// Create the web request
			var wr = (HttpWebRequest)HttpWebRequest.Create(url.Uri);
			// Method and ContentType must be set before GetRequestStream is called, because
			// HttpWebRequest refuses header changes once the request stream has been obtained.
			wr.Method = "PUT";
			wr.ContentType = "application/json";

			var info = new NewUserContainer(username, password, email,
				firstName, lastName, site, ssoProviderTenantName);

			var jsonSer = new DataContractJsonSerializer(typeof(NewUserContainer));
			// Writing to the request stream sends the JSON; the request is completed by fetching
			// the response on the next line.
			jsonSer.WriteObject(wr.GetRequestStream(), info);

			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
			}
		}

		#region User operations

		/// <summary>
		/// Shape of the JSON returned by GetUser. Members without an explicit Name use the field
		/// name itself as the JSON key.
		/// </summary>
		[DataContract]
		public class User
		{
			[DataMember]
			public string userid;

			[DataMember]
			public string username { get; set; }

			[DataMember]
			public string email;

			[DataMember]
			public string firstName;

			[DataMember]
			public string lastName;

			[DataMember]
			public bool favoritesEnabled;

			[DataMember]
			public bool recentsEnabled;

			/// <summary>
			/// Not a data member, so it never comes from JSON. DataContractJsonSerializer does not
			/// run constructors, which leaves the field at its default of false on deserialized
			/// users.
			/// </summary>
			public bool isAnonymous { get; private set; }

			[DataMember(Name="orgs")]
			public Org[] Orgs;

			public User() {
				this.isAnonymous = false;
			}
			/// <summary>
			/// A single shared instance that callers can compare against or recognise by
			/// isAnonymous being true.
			/// </summary>
			public static User Anonymous = new User {
				isAnonymous = true
			};
		}

		[DataContract]
		public class Org
		{
			[DataMember(Name="id")]
			public string Id;

			[DataMember(Name="fullName")]
			public string Name;

			/// <summary>
			/// Falls back to the id when the full name is null or empty. For example, Id "42" with
			/// Name "" displays "42".
			/// </summary>
			public string DisplayName
			{
				get
				{
					if (!string.IsNullOrEmpty(Name))
						return Name;
					else
						return Id;
				}
			}

			/// <summary>
			/// Lets an Org be bound directly to list controls that show ToString.
			/// </summary>
			public override string ToString()
			{
				return DisplayName;
			}
		}

		/// <summary>
		/// The path ends at "/0.1/users/" with no id, so the account is chosen by the user and
		/// ticket headers alone.
		/// </summary>
		public static User GetUser(string user, string ticket)
		{
			var uri = new UriBuilder(Server);
			uri.Path = "/0.1/users/";

			var wr = (HttpWebRequest) HttpWebRequest.Create(uri.Uri);
			wr.Headers.Add("X-Spoon-User", user);
			wr.Headers.Add("X-Spoon-Ticket", ticket);

			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
				// The body is read fully into a string and then re-encoded as UTF-8 bytes for the
				// serializer, which needs a stream.
				string data = reader.ReadToEnd();
				var jsonSer = new DataContractJsonSerializer(typeof(Api.User));

				using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
				{
					return (Api.User)jsonSer.ReadObject(ms);
				}
			}
		}
		#endregion

		/// <summary>
		/// Generic GET helper. A null server falls back to the shared Server, and the path is
		/// "/0.1/{service}/{value}", so service "users" with value "7" requests "/0.1/users/7".
		/// </summary>
		public static string Query(Uri server, string service, string value, string query, string user, string ticket)
		{
			var uri = new UriBuilder();
			uri = new UriBuilder(server ?? Server);
			uri.Path = string.Format("/0.1/{0}/{1}", service, value);
			// The query string is passed as given, without a leading '?'; UriBuilder adds the
			// separator.
			uri.Query = query;

			var wr = (HttpWebRequest) HttpWebRequest.Create(uri.Uri);
			wr.Headers.Add("X-Braretro-User", user);
			wr.Headers.Add("X-Braretro-Ticket", ticket);

			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

        /// <summary>
        /// Uses the shared Server; a null Server still fails later inside the other overload.
        /// </summary>
        public static string Query(string service, string value, string query, string user, string ticket)
        {
            return Query(Server, service, value, query, user, ticket);
        }

		/// <summary>
		/// POSTs data serialized as JSON of type T to "/0.1/{service}/{value}" and returns the raw
		/// response text. Unlike Query, it sends no user or ticket headers.
		/// </summary>
		public static string Post<T>(string service, string value, string query, T data)
		{
			var uri = new UriBuilder();
			uri = new UriBuilder(Server);
			uri.Path = string.Format("/0.1/{0}/{1}", service, value);
			uri.Query = query;

			var wr = (HttpWebRequest) HttpWebRequest.Create(uri.Uri);
			wr.Method = "POST";
			wr.ContentType = "application/json";

			var ser = new DataContractJsonSerializer(typeof(T));
			ser.WriteObject(wr.GetRequestStream(), data);
			
			using (var resp = ProxyHelper.GetWebResponse(wr))
			using (var reader = new StreamReader(resp.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

        /// <summary>
        /// Defaults send empty user and ticket headers rather than leaving them out. The class
        /// constraint allows the cast of ReadObject's result, which is null for a JSON null body.
        /// </summary>
        public static T QueryObj<T>(string service, string value, string query = "", string user = "", string ticket = "")
            where T : class
                
        {
            string json = Query(service, value, query, user, ticket);
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }

        /// <summary>
        /// Expects the response to be a JSON array. The array is deserialized as T[] and copied
        /// into a new List, so a JSON null body makes the List constructor throw
        /// ArgumentNullException.
        /// </summary>
        public static List<T> QueryList<T>(Uri server, string service, string value, string query = "", string user = "", string ticket = "")
        {
            string json = Query(server, service, value, query, user, ticket);
            var serializer = new DataContractJsonSerializer(typeof(T[]));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new List<T>((T[]) serializer.ReadObject(ms));
            }
        }

        public static List<T> QueryList<T>(string service, string value, string query = "", string user = "", string ticket = "")
        {
            return QueryList<T>(Server, service, value, query, user, ticket);
        }

        /// <summary>
        /// T is the element type of the returned array and V is the type of the posted body; the
        /// types are independent, and both must be given explicitly.
        /// </summary>
        public static List<T> PostList<T, V>(string service, string value, string query, V data)
        {
            string json = Post<V>(service, value, query, data);            
            var serializer = new DataContractJsonSerializer(typeof(T[]));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new List<T>((T[])serializer.ReadObject(ms));
            }
        }

        /// <summary>
        /// Reads claims only. It splits the compact JWT on '.' and hands the middle (payload)
        /// segment to jose-jwt for base64url and JSON decoding, without checking any signature. A
        /// string with no '.' throws IndexOutOfRangeException.
        /// </summary>
        public static Dictionary<string, object> ReadJwtBody(string ticket)
        {
            var encodedBody = ticket.Split('.')[1];
            return JWT.Headers<Dictionary<string, object>>(encodedBody);
        }

        /// <summary>
        /// Decides how to read a server ticket. Text beginning with '&lt;' is treated as an opaque
        /// markup ticket and kept with the given user. Otherwise a non-empty ticket is read as a
        /// JWT, and its "sub" claim becomes the user name. An empty ticket keeps the given user.
        /// </summary>
        static UserTicket ToUserTicket(string user, string ticket)
        {
            if (ticket.StartsWith("<"))
            {
                return new UserTicket(user, ticket);
            }
            else
            {
                if (!String.IsNullOrEmpty(ticket))
                {
                    var decodedBody = ReadJwtBody(ticket);
                    // Throws KeyNotFoundException if the payload has no "sub" claim, and
                    // InvalidCastException if the claim is not a string.
                    user = (string)decodedBody["sub"];
                }

                return new UserTicket(user, ticket);
            }
        }
    }

    /// <summary>
    /// Immutable pairing of the user name with the ticket text that later calls send back in their
    /// user and ticket headers.
    /// </summary>
    public class UserTicket
    {
        public readonly string Username;
        public readonly string Ticket;

        public UserTicket(string username, string ticket)
        {
            this.Username = username;
            this.Ticket = ticket;
        }        
    }

    /// <summary>
    /// Settings for one sign-in provider, deserialized from the provider list or built by the
    /// Create factories. Every data member is omitted from JSON when null.
    /// </summary>
    [DataContract]
    public class ProviderInfo
    {
        public enum ProviderType { AzureAD, ADFS, SAML, Braretro, Anonymous, Unknown }

        [DataMember(Name="portal", EmitDefaultValue=false)]
        public Uri Portal;

        /// <summary>
        /// Raw auth type string from JSON, kept private so callers go through the parsing in
        /// AuthType.
        /// </summary>
        [DataMember(Name="authType", EmitDefaultValue = false)]
        string _authType;

        public ProviderType AuthType
        {
            get
            {
                // Parsing ignores case, so "azuread" yields AzureAD. Null, or any text that is not
                // an enum name, yields Unknown. Enum.TryParse also accepts numeric text, so "1"
                // yields ADFS.
                if (this._authType != null)
                {
                    ProviderType pt;
                    if (!Enum.TryParse(this._authType, true, out pt))
                        return ProviderType.Unknown;
                    else
                        return pt;
                }
                else return ProviderType.Unknown;
            }
            set
            {
                // Stores the enum name, so a value set here reads back as the same enum.
                this._authType = value.ToString();
            }
        }

        [DataMember(Name = "authority", EmitDefaultValue = false)]
        public string Authority;

        [DataMember(Name = "appId", EmitDefaultValue = false)]
        public string ClientID;

        [DataMember(Name = "resource", EmitDefaultValue = false)]
        public string Resource;

        [DataMember(Name = "redirectUrl", EmitDefaultValue = false)]
        public Uri RedirectUrl;

        // This one depends on if your ADFS is registered in a certain way; 
        // it must match the issuer field of the security token
        [DataMember(Name = "issuer", EmitDefaultValue = false)]
        public string ADFSIssuer;

        [DataMember(Name = "signingCertCN", EmitDefaultValue = false)]
        public string ADFSSigningCertName;

        [DataMember(Name = "signingCertThumbprint", EmitDefaultValue = false)]
        public string ADFSSigningCertThumbprint;

        [DataMember(Name = "emailSuffix", EmitDefaultValue=false)]
        public string EmailSuffix;

        /// <summary>
        /// Fills in only the Azure AD fields and leaves the ADFS fields and EmailSuffix null.
        /// </summary>
        public static ProviderInfo CreateAzureAD(Uri portal, string authority,
            string clientId, string resource, Uri redirect, string tenantName)
        {
            return new ProviderInfo
            {
                Portal = portal,
                AuthType = ProviderInfo.ProviderType.AzureAD,
                Authority = authority,
                ClientID = clientId,
                Resource = resource,
                RedirectUrl = redirect
            };
        }

        /// <summary>
        /// Also sets the issuer and signing-certificate fields, which GetADFSTicket later sends to
        /// the server.
        /// </summary>
        public static ProviderInfo CreateADFS(Uri portal, String defaultDashboard, string authority, 
            string clientId, string resource, Uri redirect,
            string issuer, string signingCertName, string signingCertThumb)
        {
            return new ProviderInfo
            {
                Portal = portal,
                AuthType = ProviderInfo.ProviderType.ADFS,
                Authority = authority,
                ClientID = clientId,
                Resource = resource,
                RedirectUrl = redirect,
                ADFSIssuer = issuer,
                ADFSSigningCertName = signingCertName,
                ADFSSigningCertThumbprint = signingCertThumb,
            };
        }

        /// <summary>
        /// Sets only the portal and type, because a SAML Login throws and the sign-in is carried
        /// out elsewhere.
        /// </summary>
        public static ProviderInfo CreateSAML(Uri portal, string defaultDashboard)
        {
            return new ProviderInfo
            {
                Portal = portal,
                AuthType = ProviderInfo.ProviderType.SAML,
            };
        }

        /// <summary>
        /// Chooses the sign-in path from AuthType. For Azure AD and ADFS the password is ignored
        /// and the username serves only as a hint and the default email. Anonymous returns a ticket
        /// with empty user and ticket. For Unknown, empty username and password act like anonymous
        /// and anything else is a password login.
        /// </summary>
        public UserTicket Login(string username, string password, bool rememberMe, bool createIfExternal = true)
        {
            switch (AuthType)
            {
                case ProviderType.AzureAD:
                    {
                        var authInfo = this._GetSsoToken(username);
                        return this._LoginOrCreateUserAzureAD(username, authInfo, rememberMe, createIfExternal);
                    }

                case ProviderType.ADFS:
                    {
                        var authInfo = this._GetSsoToken(username);
                        return this._LoginOrCreateUserADFS(username, authInfo, rememberMe, createIfExternal);
                    }

                case ProviderType.Braretro:
                    return Api.GetTicket(username, password, rememberMe);

                case ProviderType.Anonymous:
                    // No server call is made; the empty strings stand for an anonymous session.
                    return new UserTicket(string.Empty, string.Empty);

                case ProviderType.Unknown:   // to support pre-1.5 schema tenant
                    if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                        return new UserTicket(string.Empty, string.Empty);

                    return Api.GetTicket(username, password, rememberMe);

                case ProviderType.SAML:
                    throw new InvalidOperationException("SAML authentication requires handling by the login form");

                default:
                    // Reached only for an AuthType outside the named values, such as one parsed
                    // from numeric text.
                    throw new InvalidOperationException("Invalid provider type");
            }
        }

        AuthenticationResult _GetSsoToken(string username)
        {
            // acquire token data via login with provider
            var tokenAcquisition = TokenAcquirer.Create(this, username);
            // Blocks the calling thread until the interactive login finishes. Task.Wait wraps any
            // failure in an AggregateException.
            var loginTask = tokenAcquisition.DoInteracticeLoginAsync();
            loginTask.Wait();

            var authInfo = loginTask.Result;
            // A null result is treated as the user cancelling the login, which surfaces as
            // OperationCanceledException.
            if (authInfo == null)
                throw new OperationCanceledException();
            return authInfo;
        }

        /// <summary>
        /// Tries to log in with the OpenID tokens. If the server answers 404 and create is true, it
        /// creates the account and tries once more; the second attempt is not caught, so its
        /// failure reaches the caller.
        /// </summary>
        UserTicket _LoginOrCreateUserAzureAD(string email, AuthenticationResult authInfo, 
            bool rememberMe, bool create)
        {
            // The username argument from Login becomes the email here and defaults to the
            // provider's displayable id when blank.
            if (string.IsNullOrEmpty(email))
                email = authInfo.UserInfo.DisplayableId;

            string username = authInfo.UserInfo.DisplayableId;
            // Falls back to the provider's unique id when there is no displayable id, so the
            // account name is never the blank Login argument.
            if (string.IsNullOrEmpty(username))
                username = authInfo.UserInfo.UniqueId;

            try
            {
                return Api.GetOpenIDTicket(username, authInfo.IdToken, authInfo.AccessToken, this.Authority,
                   this.ClientID, authInfo.TenantId, rememberMe);
            }

            catch (WebException ex)
            {
                var webResponse = ex.Response as HttpWebResponse;
                // Rethrows, with its original stack, every failure except an HTTP 404 when
                // creation is allowed. A WebException with no HTTP response, such as a connection
                // failure, is also rethrown.
                if (!(webResponse != null && create && webResponse.StatusCode == HttpStatusCode.NotFound))
                    throw;
            }

            // not found; create an account for them
            var password = _CreateDefaultPassword();
            // Missing name parts become empty strings, not nulls, so they are still sent in the
            // new-user JSON.
            var firstName = authInfo.UserInfo == null ? "" : (authInfo.UserInfo.GivenName ?? "");
            var lastName = authInfo.UserInfo == null ? "" : (authInfo.UserInfo.FamilyName ?? "");
            var site = "https://vendor.example";
            // The Azure AD tenant id is recorded as the account's provider, and the same tenant id
            // is sent with the retried login.
            var ssoProvider = authInfo.TenantId;
            Api.CreateUser(username, password, email, firstName, lastName, site, ssoProvider);

            return Api.GetOpenIDTicket(username, authInfo.IdToken, authInfo.AccessToken, this.Authority,
                   this.ClientID, authInfo.TenantId, rememberMe);
        }

        /// <summary>
        /// Same login, create-on-404 and single-retry flow as the Azure AD path, but it exchanges
        /// only the access token plus this provider's issuer and certificate details.
        /// </summary>
        UserTicket _LoginOrCreateUserADFS(string email, AuthenticationResult authInfo, 
            bool rememberMe, bool create)
        {
            if (string.IsNullOrEmpty(email))
                email = authInfo.UserInfo.DisplayableId;

            string username = authInfo.UserInfo.DisplayableId;
            if (string.IsNullOrEmpty(username))
                username = authInfo.UserInfo.UniqueId;

            try
            {
                return Api.GetADFSTicket(username, 
                    authInfo.AccessToken, this.ADFSIssuer, this.ADFSSigningCertThumbprint, this.ADFSSigningCertName,
                    rememberMe);
            }

            catch (WebException ex)
            {
                var webResponse = ex.Response as HttpWebResponse;
                if (!(webResponse != null && create && webResponse.StatusCode == HttpStatusCode.NotFound))
                    throw;
            }

            // not found; create an account for them
            var password = _CreateDefaultPassword();
            var firstName = authInfo.UserInfo == null ? "" : (authInfo.UserInfo.GivenName ?? "");
            var lastName = authInfo.UserInfo == null ? "" : (authInfo.UserInfo.FamilyName ?? "");
            var site = "https://vendor.example";
            // ADFS accounts record the configured issuer as their provider instead of a tenant id.
            var ssoProvider = ADFSIssuer;
            Api.CreateUser(username, password, email, firstName, lastName, site, ssoProvider);

            return Api.GetADFSTicket(username, 
                authInfo.AccessToken, this.ADFSIssuer, this.ADFSSigningCertThumbprint, this.ADFSSigningCertName,
                rememberMe);
        }

        // Generate a random password.
        //   Note that this random password will never be used, since 
        //   the external SSO auth will occur instead. We simply must create some
        //   valid password since we cannot create a user with an empty password
        //   under the current implementation.
        static string _CreateDefaultPassword()
        {
            // Holds 57 characters. Each of the 10 random bytes picks one by remainder, so byte 200
            // gives 200 % 57 = 29, the sixth upper-case letter, 'F'. The result is always 10
            // characters.
            const string alphanumeric = "abcdefghijkmnopqrstuwxyzABCDEFGHJKLMNOPQRSTUWXYZ023456789";
            var randomBytes = new byte[10];
            // Bytes come from the cryptographic generator rather than System.Random.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }

            var pwb = new StringBuilder();
            foreach (var b in randomBytes)
            {
                pwb.Append(alphanumeric[b % alphanumeric.Length]);
            }
            return pwb.ToString();
        }
    }

    public static class ProviderInfoManager
    {        
        /// <summary>
        /// Both maps compare keys without case. This one is keyed by a portal's Uri.Authority: the
        /// host plus the port when the port is not the scheme default.
        /// </summary>
        static Dictionary<string,ProviderInfo> _mappings = new Dictionary<string,ProviderInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the text after '@' in an address, taken from each provider's EmailSuffix.
        /// </summary>
        static Dictionary<string, ProviderInfo> _mappingsEmail = new Dictionary<string, ProviderInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts unset and is never reset, so once the first Load has finished, successfully or
        /// not, later waits return at once.
        /// </summary>
        static System.Threading.ManualResetEvent _loaded = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Set before fetching, so later Get calls skip starting a load of their own. It is cleared
        /// again on failure so the next lookup retries.
        /// </summary>
        static volatile bool _loadRequested = false;

        /// <summary>
        /// Fetches providers synchronously and rebuilds both maps, each under its own lock.
        /// Providers without a portal or suffix are skipped. A duplicate key makes Add throw: the
        /// error is logged, the map keeps the entries added so far, and the next lookup loads
        /// again.
        /// </summary>
        public static void Load()
        {
            _loadRequested = true;

            try {
                var providers = _GetSSOProviderInfo();
                lock (_mappings)
                {
                    _mappings.Clear();
                    foreach (var p in providers)
                    {
                        if (p.Portal != null)
                            _mappings.Add(p.Portal.Authority, p);
                    }
                }

                lock (_mappingsEmail)
                {
                    _mappingsEmail.Clear();
                    foreach (var p in providers)
                    {
                        if (!string.IsNullOrEmpty(p.EmailSuffix))
                            _mappingsEmail.Add(p.EmailSuffix, p);
                    }
                }
            } catch(Exception ex) {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading sso providers: {0}", ex);
                _loadRequested = false;
            }

            // Runs after both success and failure, so threads waiting in Get are released even
            // when the fetch threw.
            _loaded.Set();
        }

        /// <summary>
        /// Loads on the calling thread if no load has been started, then waits with no timeout. It
        /// returns null when no provider has this portal's authority, and throws
        /// NullReferenceException for a null portal.
        /// </summary>
        public static ProviderInfo Get(Uri portal)
        {
            // go straight to loading; sync loading makes for a smoother user experience
            if (!_loadRequested)
                Load();

            _loaded.WaitOne();

            lock (_mappings)
            {
                if (_mappings.ContainsKey(portal.Authority))
                {
                    return _mappings[portal.Authority];
                }
                else
                    return null;
            }
        }

        public static ProviderInfo GetMatchingEmail(string email)
        {
            // go straight to loading; sync loading makes for a smoother user experience
            if (!_loadRequested)
                Load();

            // Unlike Get, this waits at most five seconds and then searches whatever the email map
            // holds at that moment.
            _loaded.WaitOne(5000);

            // Input without '@' returns null. The suffix is everything after the first '@', and a
            // null email throws NullReferenceException.
            int i = email.IndexOf("@");
            if (i < 0)
                return null;
            var emailSuffix = email.Substring(i + 1);

            lock (_mappingsEmail)
            {
                if (_mappingsEmail.ContainsKey(emailSuffix))
                {
                    return _mappingsEmail[emailSuffix];
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Asks a fixed host rather than Server for the provider list and deserializes the JSON
        /// array straight from the response stream.
        /// </summary>
        static ProviderInfo[] _GetSSOProviderInfo()
        {
            // we need to sneak around the "Server" concept since we don't know the
            // server actually supports the SSO API yet
            var official = new Uri("https://api.vendor.example");

            var url = new UriBuilder(official);
            url.Path = "/0.1/auth/sso-provider";

            var wr = (HttpWebRequest)HttpWebRequest.Create(url.Uri);

            using (var resp = ProxyHelper.GetWebResponse(wr))
            {
                var jsonSer = new DataContractJsonSerializer(typeof(ProviderInfo[]));
                return (ProviderInfo[])jsonSer.ReadObject(resp.GetResponseStream());
            }
        }
    }
}
