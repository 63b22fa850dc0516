/*
 * Wraps the server's authentication and user endpoints as static calls. Each one builds an
 * HttpWebRequest on the given server URI, sends it through ProxyHelper and reads the whole
 * response body. The username/password and Windows-identity logins wrap the returned ticket in a
 * UserTicket, decoding it as a JWT to find the username unless the ticket text starts with '<'.
 * The API-key login and renewal return the raw text. Every network call checks the Offline flag
 * first and throws OfflineException instead of contacting the server. Nested data contracts hold
 * the JSON sent to and read from the user endpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Jose;
using Braretro.Cmd.Commands;
using Braretro.Common.Net;

namespace Braretro.Cmd.Authentication
{
    public static class Api
    {
        /// <summary>
        /// When true, skip all web requests.
        /// </summary>
        public static bool Offline = false;

        /// <summary>
        /// Tries the newer path first and retries the older path when the first attempt throws any
        /// WebException; an exception from the second attempt reaches the caller. The same
        /// UriBuilder is reused, so only the path differs between the two tries.
        /// </summary>
        public static UserTicket GetTicket(Uri server, string user, string password, bool rememberMe)
        {
            if (Offline)
            {
                throw new OfflineException();
            }
            // First try the auth/login endpoint, which should exist if the user is logging into an SSO-enabled cloud
            UriBuilder ub = new UriBuilder(server);
            ub.Path = "/api/auth/login";
            try
            {
                return _GetTicket(ub.Uri, user, password, rememberMe);
            }
            catch (WebException)
            {
                // Fallback to the 0.1/auth/login endpoint instead if this is a non-SSO cloud or older core
                ub.Path = "/0.1/auth/login";
                return _GetTicket(ub.Uri, user, password, rememberMe);
            }
        }

        /// <summary>
        /// Sends the username and password as request headers on a default GET and turns the whole
        /// response body into a UserTicket through ToUserTicket.
        /// </summary>
        private static UserTicket _GetTicket(Uri uri, string user, string password, bool rememberMe)
        {
            if (Offline)
            {
                throw new OfflineException();
            }
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
            request.Headers.Add("X-Braretro-User", user);
            request.Headers.Add("X-Braretro-Password", password);
            // The header is added only when rememberMe is true, and its value is the string
            // "True".
            if (rememberMe)
            {
                request.Headers.Add("X-Spoon-RememberMe", bool.TrueString);
            }

            // The body is read to the end before the reader and response are disposed, which
            // releases the connection.
            using (WebResponse response = ProxyHelper.GetWebResponse(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string ticket = reader.ReadToEnd();
                    return ToUserTicket(user, ticket);
                }
            }
        }

        /// <summary>
        /// Unlike the login calls, returns the response body as raw ticket text without wrapping or
        /// decoding it.
        /// </summary>
        public static string GetTicketApiKey(Uri server, string apiKey)
        {
            if (Offline)
            {
                throw new OfflineException();
            }
            UriBuilder ub = new UriBuilder(server);
            ub.Path = "/api/api-keys/login";

            HttpWebRequest request = WebRequest.Create(ub.Uri) as HttpWebRequest;
            request.Headers.Add("X-Braretro-Api-Key", apiKey);

            using (WebResponse response = ProxyHelper.GetWebResponse(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Retrieves a ticket for the local user using Integrated Windows Auth
        /// </summary>
        /// <param name="server"></param>
        /// <param name="rememberMe"></param>
        /// <returns></returns>
        public static UserTicket GetTicketIWA(Uri server, bool rememberMe)
        {
            if (Offline)
            {
                throw new OfflineException();
            }

            UriBuilder ub = new UriBuilder(server);
            ub.Path = "/api/auth/iwa";
            HttpWebRequest request = WebRequest.Create(ub.Uri) as HttpWebRequest;
            if (rememberMe)
            {
                request.Headers.Add("X-Spoon-RememberMe", bool.TrueString);
            }
            // Sends the current Windows identity's credentials, so no username is passed in; the
            // username comes from the returned JWT's sub claim instead.
            request.UseDefaultCredentials = true;

            using (WebResponse response = ProxyHelper.GetWebResponse(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string ticket = reader.ReadToEnd();
                    return JwtToUserTicket(ticket);
                }
            }
        }

        /// <summary>
        /// Creates a new user.
        /// </summary>
        /// <param name="server">The server to create the user on.</param>
        /// <param name="username">User's username.</param>
        /// <param name="password">User's password.</param>
        /// <param name="email">User's email.</param>
        /// <param name="firstName">User's optional first name.</param>
        /// <param name="lastName">User's optional last name.</param>
        /// <param name="site">Site this user will be joining on the server.</param>
        public static void CreateUser(Uri server, string username, string password, string email, string firstName = null, string lastName = null, string site = null, string ssoProviderTenantName = null)
        {
            if (Offline)
            {
                throw new OfflineException();
            }
            UriBuilder ub = new UriBuilder(server);
            // Each call PUTs to a freshly generated GUID path, so every request names a new user
            // resource id.
            ub.Path = "/api/users/" + (Guid.NewGuid()).ToString();
            HttpWebRequest request = WebRequest.Create(ub.Uri) as HttpWebRequest;
            request.Method = "PUT";
            request.ContentType = "application/json";

            NewUserContainer newUser = new NewUserContainer(username, password, email, firstName, lastName, site, ssoProviderTenantName);
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(NewUserContainer));
            // The body takes the form {"user":{...}}, and firstName, lastName, site and provider
            // are omitted when null. The body has to be written to the request stream before the
            // response is requested.
            serializer.WriteObject(request.GetRequestStream(), newUser);

            using (WebResponse response = ProxyHelper.GetWebResponse(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    //We don't really need this call, but this will force any exceptions to natural up to the user
                }
            }
        }

        /// <summary>
        /// Requests basic information about the currently logged in user.
        /// </summary>
        /// <param name="user">Username to query for</param>
        /// <param name="ticket">Ticket for the current user. </param>
        /// <returns></returns>
        public static User GetUser(Uri server, string user, string ticket)
        {
            if (Offline)
            {
                throw new OfflineException();
            }
            UriBuilder ub = new UriBuilder(server);
            ub.Path = "/api/users/";
            HttpWebRequest request = WebRequest.Create(ub.Uri) as HttpWebRequest;
            // This call uses the X-Spoon header names, while the login and renew calls use
            // X-Braretro.
            request.Headers.Add("X-Spoon-User", user);
            request.Headers.Add("X-Spoon-Ticket", ticket);
            using (WebResponse response = ProxyHelper.GetWebResponse(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is read as a string and re-encoded as UTF-8 for the serializer.
                    // JSON that does not fit User makes ReadObject throw.
                    string userInfo = reader.ReadToEnd();
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(User));
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(userInfo)))
                    {
                        return serializer.ReadObject(ms) as User;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the renewed ticket as raw text; the old ticket is sent in X-Braretro-Ticket.
        /// </summary>
        public static string RenewTicket(Uri server, string sTicket, bool rememberMe)
        {
            if (Offline)
            {
                throw new OfflineException();
            }
            UriBuilder ub = new UriBuilder(server);
            ub.Path = "/api/auth/renew";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ub.Uri);
            request.Headers.Add("X-Braretro-Ticket", sTicket);
            if (rememberMe)
            {
                request.Headers.Add("X-Spoon-RememberMe", bool.TrueString);
            }
            using (WebResponse response = ProxyHelper.GetWebResponse(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Takes the middle dot-separated segment of a JWT, which holds the claims, and passes it
        /// alone to Jose's header decoder. That decoder parses it as the first segment, so the
        /// claims come back as a dictionary. A ticket with no dot throws IndexOutOfRangeException
        /// at the index.
        /// </summary>
        public static Dictionary<string, object> ReadJwtBody(string ticket)
        {
            string body = ticket.Split('.')[1];
            Dictionary<string, object> payload = Jose.JWT.Headers<Dictionary<string, object>>(body);
            return payload;
        }

        /// <summary>
        /// A ticket that starts with '&lt;' is kept as-is under the username the caller supplied.
        /// Any other ticket is treated as a JWT, and its sub claim replaces the username.
        /// </summary>
        private static UserTicket ToUserTicket(string user, string ticket)
        {
            if (ticket.StartsWith("<"))
            {
                return new UserTicket(user, ticket);
            }
            return JwtToUserTicket(ticket);
        }

        private static UserTicket JwtToUserTicket(string jwt)
        {
            string user = string.Empty;
            // A null or empty token skips decoding and produces a ticket with an empty username.
            if (!string.IsNullOrEmpty(jwt))
            {
                // Throws KeyNotFoundException if the payload has no sub claim, and
                // InvalidCastException if sub is not a string.
                user = (string)ReadJwtBody(jwt)["sub"];
            }
            return new UserTicket(user, jwt);
        }

        #region Data Contracts

        /// <summary>
        /// Shape of the JSON read by GetUser. Only the DataMember fields and the username property
        /// are filled from the response.
        /// </summary>
        [DataContract]
        public class User
        {
            [DataMember]
            public string userid;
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
            [DataMember(Name = "orgs")]
            public Org[] Orgs;

            //Not Serialize
            public bool isAnonymous { get; private set; }
            [DataMember]
            public string username { get; set; }

            /// <summary>
            /// The serializer does not build instances through this constructor. isAnonymous still
            /// reads false on deserialized users, because it is not a data member and false is its
            /// default.
            /// </summary>
            public User()
            {
                isAnonymous = false;
            }

            //This is a singleton, Anonymous because no one is logged in
            public static User Anonymous = new User()
            {
                isAnonymous = true
            };
        }

        [DataContract]
        public class Org
        {
            [DataMember(Name = "id")]
            public string Id;
            [DataMember(Name = "fullName")]
            public string Name;

            /// <summary>
            /// Falls back to Id when fullName is null or empty; for Name "" and Id "42" it returns
            /// "42".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!string.IsNullOrEmpty(Name))
                    {
                        return Name;
                    }
                    else
                    {
                        return Id;
                    }
                }
            }

            public override string ToString()
            {
                return DisplayName;
            }
        }

        /// <summary>
        /// Wraps NewUser so the serialized fields sit under a "user" key.
        /// </summary>
        [DataContract]
        private class NewUserContainer
        {
            public NewUserContainer(string user, string pw, string email, string firstName, string lastName, string site, string ssoProviderTenant)
            {
                this.user = new NewUser()
                {
                    UserName = user,
                    Password = pw,
                    Email = email,
                    FirstName = firstName,
                    LastName = lastName,
                    Site = site,
                    SSOProviderTenantId = ssoProviderTenant
                };
            }

            [DataMember]
            public NewUser user;
        }

        [DataContract]
        private class NewUser
        {
            [DataMember(Name = "username")]
            public string UserName;
            [DataMember(Name = "password")]
            public string Password;
            [DataMember(Name = "email")]
            public string Email;
            [DataMember(Name = "firstName", EmitDefaultValue = false)]
            public string FirstName;
            [DataMember(Name = "lastName", EmitDefaultValue = false)]
            public string LastName;
            [DataMember(Name = "site", EmitDefaultValue = false)]
            public string Site;
            [DataMember(Name = "provider", EmitDefaultValue = false)]
            public string SSOProviderTenantId;
        }

        #endregion
    }
}
