/*
 * Implements device-key login. It generates an RSA key pair, registers the public half with the
 * service's device-keys endpoint, and stores the private half on disk as a DPAPI-protected JSON
 * list indexed by domain, namespace and user. To log in, it signs a short-lived RS256 JWT with a
 * stored private key and exchanges it at the login endpoint for a service ticket. That ticket is
 * cached in a second file by public-key hash and reused while still valid. CreateKeyAndLoginIf
 * looks for an existing key first and only creates and saves a new one when none is stored or the
 * service answers 401. DevicePrivateKeyJson is the on-disk form and DevicePrivateKey the in-memory
 * form; converting between them encrypts or decrypts the private key XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Jose;
using Newtonsoft.Json;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Images;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Cmd.Ticket;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Subscriptions
{
    /// <summary>
    /// Body of the registration request, and also the type the registration response is read into;
    /// only PublicKeySha256 is read back from that response. Member and User are omitted from the
    /// JSON while null, so they are sent only when CreateKey registers under a namespace that
    /// differs from the signed-in user.
    /// </summary>
    [DataContract]
    public class DevicePublicKey
    {
        [DataMember(Name = "device")]
        public string Device;

        [DataMember(Name = "operatingSystem")]
        public string OperatingSystem;

        [DataMember(Name = "publicKey")]
        public string PublicKey;

        [DataMember(Name = "publicKeySha256")]
        public string PublicKeySha256;

        [DataMember(Name = "windowsUser")]
        public string WindowsUser;

        [DataMember(Name = "member", EmitDefaultValue = false)]
        public string Member;

        [DataMember(Name = "user", EmitDefaultValue = false)]
        public string User;
    }

    /// <summary>
    /// One entry of the login-cache file: it pairs a public-key hash with the ticket last obtained
    /// by logging in with that key. LoadCachedLogins indexes entries by the hash.
    /// </summary>
    [DataContract]
    public class CachedDeviceLogin
    {
        [DataMember(Name = "publicKeySha256")]
        public readonly string PublicKeySha256;

        [DataMember(Name = "cachedTicket")]
        public readonly string CachedLoginTicket;

        public CachedDeviceLogin(string publicKeySha256, string cachedLoginTicket)
        {
            PublicKeySha256 = publicKeySha256;
            CachedLoginTicket = cachedLoginTicket;
        }
    }

    /// <summary>
    /// On-disk record of one device key in the keys file. The key may be in PrivateKey as plain XML
    /// or in PrivateKeyEncrypted. ToJson fills only the encrypted field, while ToDeviceKey accepts
    /// either and prefers the plain one when it is non-empty.
    /// </summary>
    [DataContract]
    public class DevicePrivateKeyJson
    {
        [DataMember(Name = "user")]
        public string User;

        [DataMember(Name = "namespace")]
        public string Namespace;

        [DataMember(Name = "domain")]
        public string Domain;

        [DataMember(Name = "machineName")]
        public string MachineName;

        /// <summary>
        /// Plaintext XML serialization of RSA private key.
        /// </summary>
        [DataMember(Name = "privateKey", EmitDefaultValue = false)]
        public string PrivateKey;

        /// <summary>
        /// Base64 encoded bytes, that can be decrypted by calling ProtectedData.Unprotect
        /// </summary>
        [DataMember(
            Name = "privateKeyEncrypted")]
        public string PrivateKeyEncrypted;

        [DataMember(Name = "windowsUser")]
        public string WindowsUser;

        [DataMember(Name = "publicKeySha256")]
        public string PublicKeySha256;

        /// <summary>
        /// Copies the identifying fields unchanged and recovers the private key XML. A record whose
        /// PrivateKey is null or empty must carry PrivateKeyEncrypted, which is Base64-decoded and
        /// unprotected.
        /// </summary>
        public DevicePrivateKey ToDeviceKey()
        {
            var key = new DevicePrivateKey
            {
                User = User,
                Namespace = Namespace,
                Domain = Domain,
                MachineName = MachineName,
                WindowsUser = WindowsUser,
                PublicKeySha256 = PublicKeySha256
            };

            if (!string.IsNullOrEmpty(PrivateKey))
            {
                key.PrivateKeyXml = PrivateKey;
            }
            else
            {
                // LocalMachine is passed on unprotect even for keys protected under CurrentUser;
                // DPAPI blobs record their own scope, so this flag does not choose between them.
                // Mono's managed protection keeps one key per scope, so there the user's is tried next.
                byte[] protectedData = Convert.FromBase64String(PrivateKeyEncrypted);

                // since entropy is "optional entropy" and has no supporting wiki or insructions on when it's needed or how to use it
                // you can exclude it and it works fine.

                byte[] privateKeyXmlBytes;
                // On Windows a CryptographicException from this call is not caught here, so it
                // leaves ToDeviceKey and makes LoadKeys fail for the whole file.
                try { privateKeyXmlBytes = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.LocalMachine); }
                catch (CryptographicException) when (!Braretro.Common.Utility.Util.IsWindows) { privateKeyXmlBytes = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser); }
                // The protected bytes decode as UTF-8 because ToJson encodes the XML that way
                // before protecting it.
                string privateKeyXml = Encoding.UTF8.GetString(privateKeyXmlBytes);
                key.PrivateKeyXml = privateKeyXml;
            }

            return key;
        }
    }

    /// <summary>
    /// In-memory device key. Domain, Namespace and User form its DeviceKeyId in the keys file, and
    /// PrivateKeyXml holds the full RSA key in the format produced by ToXmlString(true).
    /// </summary>
    public class DevicePrivateKey
    {
        public string User;
        public string Namespace;
        public string Domain;
        public string MachineName;

        public string PrivateKeyXml;

        public string WindowsUser;
        public string PublicKeySha256;

        public DevicePrivateKey() { }

        public DevicePrivateKey(string privateKeyXml)
        {
            PrivateKeyXml = privateKeyXml;
        }

        /// <summary>
        /// The scope defaults to CurrentUser. SaveKey passes LocalMachine for the all-users file,
        /// so any account on the machine can unprotect those entries. The plain PrivateKey field is
        /// left null, so only the encrypted form reaches disk.
        /// </summary>
        public DevicePrivateKeyJson ToJson(DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            var json = new DevicePrivateKeyJson
            {
                User = User,
                Namespace = Namespace,
                Domain = Domain,
                MachineName = MachineName,
                WindowsUser = WindowsUser,
                PublicKeySha256 = PublicKeySha256
            };

            // since entropy is "optional entropy" and has no supporting wiki or insructions on when it's needed or how to use it
            // you can exclude it and it works fine.

            byte[] rawData = System.Text.Encoding.UTF8.GetBytes(PrivateKeyXml);
            byte[] protectedData = ProtectedData.Protect(rawData, null, scope);
            // Base64 lets the protected bytes sit in a JSON string; ToDeviceKey reverses it with
            // FromBase64String.
            string protectedDataString = Convert.ToBase64String(protectedData);
            json.PrivateKeyEncrypted = protectedDataString;
            return json;
        }

        /// <summary>
        /// Builds a new RSACryptoServiceProvider from the XML on every read, so each caller gets
        /// its own instance. LoginWithDeviceKeyRequest uses it to sign the device JWT.
        /// </summary>
        public RSA PrivateKey
        {
            get
            {
                var rsaProvider = new RSACryptoServiceProvider();
                rsaProvider.FromXmlString(PrivateKeyXml);
                return rsaProvider;
            }
        }
    }

    /// <summary>
    /// Holds no state of its own. The keys files and the login-cache file are the shared state, and
    /// every save loads the current file and then rewrites it whole.
    /// </summary>
    public class DeviceKeys
    {
        /// <summary>
        /// Generates a 2048-bit RSA pair and registers the public half with the service; the
        /// private key is kept only in the returned object, and saving it is up to the caller.
        /// </summary>
        public static Return<DevicePrivateKey> CreateKey(Credential creds, string @namespace, bool allUser)
        {
            // A null credential gives the same login-required failure that CreateKeyAndLoginIf
            // returns, before any key is generated.
            if (creds == null)
            {
                return Return.Failed(new TicketExpiredException(LoginUtils.LoginRequiredMessage(), null));
            }

            try
            {
                var rsa = new RSACryptoServiceProvider(2048);
                var windowsUser = System.Environment.UserName;
                // For all-user keys, the Windows user recorded in both key halves is the literal
                // SYSTEM instead of the current account name.
                if (allUser)
                {
                    windowsUser = "SYSTEM";
                }

                string domain = creds.Server.Domain.Host;

                // ToXmlString(true) includes the private parameters, while the public key sent
                // below uses ToXmlString(false). PublicKeySha256 stays unset until the service
                // returns it.
                var keyValue = new DevicePrivateKey(rsa.ToXmlString(true))
                {
                    User        = creds.Username,
                    Namespace   = @namespace,
                    Domain      = domain,
                    MachineName = System.Environment.MachineName,
                    WindowsUser = windowsUser,
                };
                var pubKeyValue = new DevicePublicKey()
                {
                    Device          = System.Environment.MachineName,
                    OperatingSystem = Util.OsProductName,
                    PublicKey       = rsa.ToXmlString(false),
                    WindowsUser     = windowsUser
                };
                // When registering under a namespace other than the signed-in user, the namespace
                // is sent as user and the signed-in user as member. For example, alice with
                // namespace team-x sends user=team-x and member=alice. A null namespace, or one
                // equal to the username, sends neither field.
                if (@namespace != null && !string.Equals(creds.Username, @namespace))
                {
                    pubKeyValue.User   = @namespace;
                    pubKeyValue.Member = creds.Username;
                }
                string path = "/0.1/device-keys";
                // Uses the fallback API address of the credential's server; the device-keys path
                // is appended to any path that base address already has.
                var manageHostsUri = new UriBuilder(creds.Server.GetApiWebServiceWithFallback(isFallBack: true));
                manageHostsUri.Path = Paths.UrlCombine(manageHostsUri.Path, path);

                string pubKeyJson = JsonConvert.SerializeObject(pubKeyValue);
                byte[] requestBodyBytes = Encoding.UTF8.GetBytes(pubKeyJson);

                WebRequest request = WebRequest.Create(manageHostsUri.Uri);
                request.Method = "POST";
                request.ContentType = "application/json";

                // The registration is authorised with the caller's existing ticket and username
                // headers.
                request.Headers.Add("X-Braretro-Ticket", creds.Ticket);
                request.Headers.Add("X-Braretro-User", creds.Username);

                using (Stream requestStream = request.GetRequestStream())
                {
                    using (var memoryStream = new MemoryStream(requestBodyBytes))
                    {
                        memoryStream.CopyTo(requestStream);
                    }
                }

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        string json = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                        // An empty body and a body without publicKeySha256 are both reported as
                        // registration failures, and no key is returned.
                        if (string.IsNullOrEmpty(json))
                        {
                            return Return.Failed(Resources.DeviceRegisterFailureFormat, "server returned empty response");
                        }

                        var response2 = JsonConvert.DeserializeObject<DevicePublicKey>(json);
                        if (string.IsNullOrEmpty(response2.PublicKeySha256))
                        {
                            return Return.Failed(Resources.DeviceRegisterFailureFormat, "server returned unexpected response");
                        }

                        // The hash computed by the service identifies this key from now on: it
                        // goes into the login JWT and is the key of the login cache.
                        keyValue.PublicKeySha256 = response2.PublicKeySha256;
                        return keyValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a non-success HTTP status that GetResponse raises as a
                // WebException, becomes a generic registration failure that wraps the exception.
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while creating device key: {0}", ex);
                return Return.Failed(new ErrorMsgException(Resources.DeviceRegisterFailure, ex));
            }
        }

        /// <summary>
        /// Registers a new key, writes it to the keys file, then logs in through
        /// LoginWithDeviceKeyRequest directly, so the ticket from this first login is not written
        /// to the login cache. SaveKey throws ErrorMsgException on failure instead of returning a
        /// failed result.
        /// </summary>
        private static Return<Credential> CreateKeyAndLogin(Credential cred, string @namespace,  bool allUsers)
        {
            //// need to create and enroll device token
            var createRes = CreateKey(cred, @namespace, allUsers);
            if (createRes.IsFailure)
            {
                return createRes.AsFailed();
            }

            SaveKey(createRes.Value, allUsers);
            return LoginWithDeviceKeyRequest(cred.Server, createRes.Value);
        }

        /// <summary>
        /// Looks up a stored key whose domain, namespace and user match the credential, in the
        /// per-user or all-users file as allUsers selects. If there is none, or the service rejects
        /// the stored key with 401, it creates and saves a new key, replacing the entry under the
        /// same id. Any other login failure gives a generic device-login failure without the
        /// original exception.
        /// </summary>
        public static  Return<Credential> CreateKeyAndLoginIf(Credential cred, string @namespace, bool allUsers)
        {
            if (cred == null)
            {
                return Return.Failed(new TicketExpiredException(LoginUtils.LoginRequiredMessage(), null));
            }

            DevicePrivateKey key = null;
            var keys = LoadKeys(Paths.Current.DeviceKeysFile(allUsers));

            var findKey = new DeviceKeyId(cred.Server.Domain.Host, (Namespace)@namespace, cred.Username);
            if (keys.ContainsKey(findKey))
            {
                key = keys[findKey];
            }

            if (key == null)
            {
                return CreateKeyAndLogin(cred, @namespace, allUsers);
            }

            // renewTicket skips the cached ticket and always sends a login request, so a key the
            // service no longer accepts shows up here as a 401.
            var loginRes = LoginWithDeviceKey(cred.Server, key, renewTicket: true);
            if (loginRes.IsSuccess)
            {
                return loginRes;
            }

            // LoginWithDeviceKeyRequest wraps the WebException inside an ErrorMsgException, so the
            // HTTP status is read from the inner exception's response.
            var ex = loginRes.Error.InnerException as WebException;
            HttpWebResponse response = null;
            if (ex != null)
            {
                response = ex.Response as HttpWebResponse;
            }

            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return CreateKeyAndLogin(cred, @namespace, allUsers);
            }
            else
            {
                return Return.Failed(new ErrorMsgException(Resources.DeviceLoginFailure));
            }
        }

        /// <summary>
        /// Searches the per-user keys file, then the all-users file (only once if both paths are
        /// equal), and returns the first successful login. In each file it tries an exact id match
        /// first. It then tries entries whose domain and namespace match when the id has no user,
        /// and entries whose user and namespace match when either side has no domain. An
        /// unspecified namespace in the id matches any entry. Failed attempts are dropped, and only
        /// 'could not find' is reported at the end.
        /// </summary>
        public static Return<Credential> LoginWithDeviceKeyId(DeviceKeyId key)
        {
            // Logs in against the configured service topology, so LoginWithDeviceKey rejects any
            // key whose domain differs from that topology's host.
            var topology = Paths.Current.Settings.ServiceTopology;
            var paths = Paths.Current;
            var allKeyLocations = new[] { paths.DeviceKeysFile(false), paths.DeviceKeysFile(true) };

            foreach (string location in allKeyLocations.Distinct())
            {
                var keys = LoadKeys(location);

                if (keys.ContainsKey(key))
                {
                    var dev = keys[key];
                    var loginRes = LoginWithDeviceKey(topology, dev);
                    if (loginRes.IsSuccess)
                    {
                        return loginRes;
                    }
                }

                foreach (var entry in keys)
                {
                    // These domain and user comparisons are ordinal and case-sensitive, whereas
                    // LoginWithDeviceKey compares the domain ignoring case.
                    bool namespaceMatch = key.Namespace.IsUnspecified || string.Equals((string)key.Namespace, entry.Value.Namespace);
                    if (string.IsNullOrEmpty(key.User) && namespaceMatch && string.Equals(key.Domain, entry.Value.Domain))
                    {
                        var dev = entry.Value;
                        var loginRes = LoginWithDeviceKey(topology, dev);
                        if (loginRes.IsSuccess)
                        {
                            return loginRes;
                        }
                    }

                    if ((string.IsNullOrEmpty(key.Domain) || string.IsNullOrEmpty(entry.Value.Domain))
                        && namespaceMatch && string.Equals(key.User, entry.Value.User))
                    {
                        var dev = entry.Value;
                        var loginRes = LoginWithDeviceKey(topology, dev);
                        if (loginRes.IsSuccess)
                        {
                            return loginRes;
                        }
                    }
                }
            }

            return Return.Failed(Resources.CouldNotFindDeviceKey, key.ToString());
        }

        /// <summary>
        /// Signs a JWT with the device private key using RS256. It carries the key's user as
        /// subject, the machine name as issuer, the domain as audience, an expiry 30 minutes ahead
        /// in seconds since 1970, and the public-key hash returned at registration. The JWT is sent
        /// in a header with a plain GET, the WebRequest default, and the whole response body is
        /// taken as the new ticket.
        /// </summary>
        private static Return<Credential> LoginWithDeviceKeyRequest(ServiceTopology topology, DevicePrivateKey deviceKey)
        {
            string devTicket = JWT.Encode(new Dictionary<string, object>
            {
                {"sub", deviceKey.User},
                {"iss", deviceKey.MachineName},
                {"aud", deviceKey.Domain},
                {"exp", TicketUtils.SecondsSince1970(DateTime.UtcNow.AddMinutes(30))},
                {"deviceKey", new Dictionary<string, object>
                {
                    {"sha256", deviceKey.PublicKeySha256}
                }}
            }, deviceKey.PrivateKey, JwsAlgorithm.RS256);

            var baseUrl = topology.GetApiWebServiceWithFallback(isFallBack: true).AbsoluteUri;
            var uri = Paths.UrlCombine(baseUrl, "/0.1/device-keys/login");
            var request = WebRequest.Create(uri);
            request.Headers.Add("X-Braretro-Device-Key", devTicket);

            // Only the HTTP exchange is inside the try; the signing step above is not, and only
            // WebException is turned into a failed result.
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        string braretroTicket = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                        // The username of the returned credential comes from the ticket's sub
                        // claim, not from the key's stored user.
                        return Return.Success(TicketToCredentials(topology, braretroTicket));
                    }
                }
            }
            catch (WebException ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to login with device key. User {0}. Api: {1}. Error: {2}",
                    deviceKey.User, uri, ex);
                return Return.Failed(new ErrorMsgException(Resources.DeviceLoginFailure, ex));
            }
        }

        /// <summary>
        /// A key with a domain must match the topology's domain host, ignoring case; a key with no
        /// domain is accepted against any topology. Unless renewTicket is set, a cached ticket for
        /// the same public-key hash is reused while TicketUtils reports it valid. Otherwise, or
        /// once that ticket has expired, a new login is requested.
        /// </summary>
        private static Return<Credential> LoginWithDeviceKey(ServiceTopology topology, DevicePrivateKey deviceKey, bool renewTicket = false)
        {
            string domain = deviceKey.Domain;
            if (!string.IsNullOrEmpty(domain)
                && !string.Equals(domain, topology.Domain.Host, StringComparison.OrdinalIgnoreCase))
            {
                return Return.Failed("The specified device key {0} does not match the domain {1}", domain, topology.Domain.Host);
            }

            // The cache is reloaded on each call, and after a successful login the whole file is
            // rewritten from this map, so entries for other keys are kept.
            var cache = LoadCachedLogins();
            if (!renewTicket && cache.ContainsKey(deviceKey.PublicKeySha256))
            {
                var cachedEntry = cache[deviceKey.PublicKeySha256];
                if (TicketUtils.IsJwtTicketValid(cachedEntry.CachedLoginTicket))
                {
                    return TicketToCredentials(topology, cachedEntry.CachedLoginTicket);
                }
            }

            var loginRes = LoginWithDeviceKeyRequest(topology, deviceKey);
            if (loginRes.IsSuccess)
            {
                cache[deviceKey.PublicKeySha256] = new CachedDeviceLogin(deviceKey.PublicKeySha256, loginRes.Value.Ticket);
                SaveCachedLogins(cache);
            }

            return loginRes;
        }

        /// <summary>
        /// Reads the ticket's body to take its sub claim as the credential's username.
        /// </summary>
        private static Credential TicketToCredentials(ServiceTopology topology, string ticket)
        {
            string userName = (string)TicketUtils.ReadJwtBody(ticket)["sub"];
            return new Credential(topology, userName, ticket, false);
        }

        /// <summary>
        /// Loads the current file, adds or replaces the entry with the same domain, namespace and
        /// user, and rewrites the whole list. Every entry is protected again on save, with
        /// LocalMachine scope for the all-users file and CurrentUser otherwise, so older entries
        /// take the same scope as the new one. Errors while writing become ErrorMsgException;
        /// errors while loading happen before the try and are not wrapped.
        /// </summary>
        private static void SaveKey(DevicePrivateKey key, bool allUsers)
        {
            var keys = LoadKeys(Paths.Current.DeviceKeysFile(allUsers));
            keys[new DeviceKeyId(key.Domain, (Namespace)key.Namespace, key.User)] = key;

            try
            {
                string path = Paths.Current.DeviceKeysFile(allUsers);

                var keysAsDeviceJson = new List<DevicePrivateKeyJson>();
                foreach (var keyEntry in keys.Values)
                {
                    var encryptionScope = allUsers ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
                    var keyAsDeviceJson = keyEntry.ToJson(encryptionScope);
                    keysAsDeviceJson.Add(keyAsDeviceJson);
                }

                string json = JsonConvert.SerializeObject(keysAsDeviceJson);
                using (FileStream writer = FileExt.RetryingCreate(path))
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    writer.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                throw new ErrorMsgException(Resources.DeviceRegisterFailure, ex);
            }
        }

        /// <summary>
        /// Returns an empty map when the cache file is absent. If the file holds two entries with
        /// the same hash, the later one wins.
        /// </summary>
        private static IDictionary<string, CachedDeviceLogin> LoadCachedLogins()
        {
            string path = Paths.Current.DeviceLoginCacheFile;

            if (LongFile.FileExists(path))
            {
                string json;
                using (FileStream reader = FileExt.RetryingOpenRead(path))
                {
                    json = new StreamReader(reader, Encoding.UTF8).ReadToEnd();
                }
                var cachedEntries = JsonConvert.DeserializeObject<IList<CachedDeviceLogin>>(json);

                var dictionary = new Dictionary<string, CachedDeviceLogin>();
                foreach (var entry in cachedEntries)
                {
                    dictionary[entry.PublicKeySha256] = entry;
                }
                return dictionary;
            }

            return new Dictionary<string, CachedDeviceLogin>();
        }

        /// <summary>
        /// A missing file yields an empty map. Each record is decrypted as it loads through
        /// ToDeviceKey. Dictionary.Add throws if two records produce equal DeviceKeyId values,
        /// unlike the cache loader, which overwrites.
        /// </summary>
        internal static Dictionary<DeviceKeyId, DevicePrivateKey> LoadKeys(string path)
        {
            var dictionary = new Dictionary<DeviceKeyId, DevicePrivateKey>();

            if (LongFile.FileExists(path))
            {
                string json;
                using (FileStream reader = FileExt.RetryingOpenRead(path))
                {
                    json = new StreamReader(reader, Encoding.UTF8).ReadToEnd();
                }

                var keysJsons = JsonConvert.DeserializeObject<List<DevicePrivateKeyJson>>(json);
                foreach (var keyJson in keysJsons)
                {
                    var key = keyJson.ToDeviceKey();
                    var deviceId = new DeviceKeyId(key.Domain, (Namespace)key.Namespace, key.User);
                    dictionary.Add(deviceId, key);
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Writes only the entries as a JSON list; LoadCachedLogins rebuilds the hash index from
        /// each entry's PublicKeySha256.
        /// </summary>
        private static void SaveCachedLogins(IDictionary<string, CachedDeviceLogin> cache)
        {
            string path = Paths.Current.DeviceLoginCacheFile;

            string json = JsonConvert.SerializeObject(cache.Values);
            using (FileStream writer = FileExt.RetryingCreate(path))
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                writer.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
