/*
 * Static helpers for a Windows client. They read and write typed values under HKCU\Software\Code
 * Systems, mostly in its Braretro subkey, log in against a web API to obtain a Credential, join
 * argument lists into one command line, and issue device ids and short-lived HMAC identity tokens.
 * Every registry reader goes through _GetValueFromRegistry, which returns the value's kind and
 * leaves its outputs at an empty string and Int32.MinValue when nothing is read; the public
 * getters turn any kind mismatch into false. Writers go through _SetValueToRegistry, which creates
 * missing keys. GetDeviceId and the identity-token key use these helpers to keep state between
 * calls and runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Microsoft.Win32;
using Xenocode.Client.Attributes;

using Braretro.Common.Logging;
using Braretro.Common.Net;


namespace Braretro.Common.Shared
{
    /// <summary>
    /// static helper methods class
    /// </summary>
    public static class Util
    {
        #region Constants

        /// <summary>
        /// Forms the last segment of the default value path Software\Code Systems\Braretro, used by
        /// every registry helper that is not given its own relative path.
        /// </summary>
        public const string ClientRegistryHiveName = "Braretro";
        public const string AppScopePrefix = "$";
        public const string ShortDateFormatSpecifier = "M/d/yyyy";
        /// <summary>
        /// Key under Software in the chosen root hive, HKCU by default. The CodeSystems variants
        /// read and write directly here; all the others go one level down into the Braretro subkey.
        /// </summary>
        private const string c_RootCodeSystemsRegKeyName = @"Code Systems";

        #endregion Constants

        public static bool IsAdminNonUac()
        {
            // Both conditions must hold: Imports.IsUserAnAdmin must report admin and the OS major
            // version must be greater than 5.
            return Imports.IsUserAnAdmin() && System.Environment.OSVersion.Version.Major > 5;
        }

        public static bool IsAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Tests the current process identity for membership of the built-in Administrators
            // role.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool GetBoolValueFromStartRegistry(String sValueName, out bool fRetVal)
        {
            fRetVal = false;

            String sRetVal;
            int iRetVal;

            // A null root key means HKCU, so this reads Software\Code Systems\Braretro.
            RegistryValueKind enumKind = _GetValueFromRegistry(null, sValueName, out sRetVal, out iRetVal);
            // Only a DWORD counts. A missing value, a string such as "true", or a failed read all
            // return false and leave fRetVal false.
            if (enumKind != Microsoft.Win32.RegistryValueKind.DWord)
            {
                return false;
            }

            // Any nonzero number reads as true, so a stored 2 gives true just as 1 does.
            fRetVal = iRetVal != 0;
            
            return true;
        }

        public static bool GetIntValueFromStartRegistry(String sValueName, out int iRetVal)
        {
            return GetIntValueFromStartRegistry(null, sValueName, out iRetVal);
        }

        public static bool GetIntValueFromStartRegistry(RegistryKey oRootKey, String sValueName, out int iRetVal)
        { 
            // Every failure path leaves 0 here, not the Int32.MinValue marker the lower helper
            // uses.
            iRetVal = 0;

            String sRetVal;
            int iValue;

            RegistryValueKind enumKind = _GetValueFromRegistry(oRootKey, sValueName, out sRetVal, out iValue);
            if (enumKind != Microsoft.Win32.RegistryValueKind.DWord)
            {
                return false;
            }

            iRetVal = iValue;
            return true;
        }

        public static bool GetStringValueFromStartRegistry(String sValueName, out String sRetVal)
        {
            return GetStringValueFromStartRegistry(null, sValueName, out sRetVal);
        }

        public static bool GetStringValueFromStartRegistry(RegistryKey oRootKey, String sValueName, out String sRetVal)
        {
            sRetVal = String.Empty;

            int iRetVal;

            // The out value comes straight from the helper, so it is empty whenever the value is
            // missing or is not of kind String. An ExpandString value also makes this return
            // false.
            RegistryValueKind enumKind = _GetValueFromRegistry(oRootKey, sValueName, out sRetVal, out iRetVal);
            if (enumKind != Microsoft.Win32.RegistryValueKind.String)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads directly from HKCU\Software\Code Systems, not from its Braretro subkey.
        /// </summary>
        public static bool GetStringValueFromCodeSystemsRegistery(String sValueName, out string sRetVal)
        {
            sRetVal = String.Empty;

            int iRetVal;

            // Uses the overload with the bare "Code Systems" path, so the value sits beside the
            // Braretro subkey rather than inside it.
            RegistryValueKind enumKind = _GetValueFromRegistry(null, c_RootCodeSystemsRegKeyName, sValueName, out sRetVal, out iRetVal);
            if (enumKind != Microsoft.Win32.RegistryValueKind.String)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets eValue from a string value, parsed by name with case ignored, or from a DWORD equal
        /// to one of T's defined values. Every other outcome gives eDefaultValue: a missing value,
        /// an unknown name, an out-of-range number or any exception. For an enum {A=0, B=1}, DWORD
        /// 1 gives B, while DWORD 7 gives the default and writes a trace line.
        /// </summary>
        public static void GetEnumValueFromStartRegistry<T>(ref T eValue, String sKeyName, T eDefaultValue)
        {

            // Build the data
            try
            {
                // Read the registry

                String sRetVal;
                int iRetVal;

                RegistryValueKind enumKind = _GetValueFromRegistry(null, sKeyName, out sRetVal, out iRetVal);
                if (enumKind == RegistryValueKind.String)
                {
                    try
                    {
                        // The third argument true makes the name match ignore case, so "b" and "B"
                        // both parse.
                        eValue = (T)Enum.Parse(typeof(T), sRetVal, true);
                    }
                    catch
                    {
                        System.Diagnostics.Trace.WriteLine(String.Format("Invalid enum value '{0}' in registry '{1}'.",
                             sRetVal, sKeyName));
                        eValue = eDefaultValue;
                    }
                }
                else if (enumKind == RegistryValueKind.DWord)
                {
                    // The helper leaves Int32.MinValue when no DWORD was read. A stored DWORD of
                    // exactly that number is therefore also treated as absent.
                    if (iRetVal == Int32.MinValue) // no such value
                    {
                        eValue = eDefaultValue;
                    }
                    else
                    {
                        // We are not so lucky ... we need to verify the value is in range
                        int[] aValues = ((int[])Enum.GetValues(typeof(T)));

                        // The cast to int[] holds only for enums whose underlying type is int. For
                        // any other underlying type it throws, and the outer catch applies the
                        // default.
                        bool fFoundInRange = false;
                        for (int i = 0; i < aValues.Length; ++i)
                        {
                            if (aValues[i] == iRetVal)
                            {
                                // Turns the matching number back into its name and parses that
                                // name, which gives the enum member for iRetVal.
                                eValue = (T)Enum.Parse(typeof(T), Enum.GetName(typeof(T), aValues[i]));
                                fFoundInRange = true;
                                break;
                            }
                        }

                        if (!fFoundInRange)
                        {
                            System.Diagnostics.Trace.WriteLine(String.Format("Invalid enum value {0} in registry '{1}'.",
                                iRetVal, sKeyName));
                            eValue = eDefaultValue;
                        }

                    }
                }
                else
                {
                    // Any other kind falls through to the default. That includes Unknown, which
                    // the helper returns for a missing key or value.
                    eValue = eDefaultValue;
                }

            }
            catch
            {
                eValue = eDefaultValue;
            }

        }

        public static void SetIntValueToStartRegistry(String sValueName, int iValue)
        {
            SetIntValueToStartRegistry(null, sValueName, iValue);
        }

        public static void SetIntValueToStartRegistry(RegistryKey oRootKey, String sValueName, int iValue)
        {
            // Writes a DWORD and creates the key path if it is absent. The setters catch nothing,
            // so registry errors reach the caller.
            _SetValueToRegistry(oRootKey, sValueName, Microsoft.Win32.RegistryValueKind.DWord, iValue);
        }

        public static void SetBoolValueToStartRegistry(String sValueName, bool bValue)
        {
            // Stored as DWORD 1 or 0, the form GetBoolValueFromStartRegistry reads back.
            SetIntValueToStartRegistry(null, sValueName, bValue ? 1 : 0);
        }

        public static void SetStringValueToStartRegistry(String sValueName, String sValue)
        {
            _SetValueToRegistry(null, sValueName, RegistryValueKind.String, sValue);
        }

        public static void SetStringValueToCodeSystemsRegistry(String sValueName, String sValue)
        {
            // Writes beside the Braretro subkey, where GetStringValueFromCodeSystemsRegistery
            // reads.
            _SetValueToRegistry(null, c_RootCodeSystemsRegKeyName, sValueName, RegistryValueKind.String, sValue);
        }

        public static bool IsAbsoluteUrl(String s)
        {
            return Regex.Match(s, @"^.+://.*").Success;
        }

        /// <summary>
        /// Accepted pattern forms: "*" matches everything; a pattern without '*' must equal the
        /// domain, ignoring case; "*.x.y" matches x.y itself and any subdomain of it. A '*'
        /// anywhere else, more than one '*', or a pattern with only one dot such as "*.com" throws
        /// ArgumentException.
        /// </summary>
        public static bool DoesDomainMatch(String sDomainToCheck, String sDomainPattern)
        {
            // If the user has access to everything ...
            if (sDomainPattern == "*")
                return true;

            int iNumOfWildCards = _CountCharacters(sDomainPattern, '*');
            if (iNumOfWildCards == 0)
            {
                return sDomainToCheck.Equals(sDomainPattern, StringComparison.OrdinalIgnoreCase);
            }
            else if (iNumOfWildCards > 1 || !sDomainPattern.StartsWith("*."))
            {
                throw new ArgumentException(String.Format("Invalid domain pattern '{0}'. " +
                    "Wildcards are only allowed at the beginning of a domain pattern.",
                    sDomainPattern));
            }
            else if(_CountCharacters(sDomainPattern, '.') == 1)
            {
                throw new ArgumentException(String.Format("Invalid domain pattern '{0}'. " +
                   "Wildcard matching not valid for patterns which represent top-level domains.",
                   sDomainPattern));
            }


            String sPartialDomain = sDomainPattern.Substring(2); // remove *.

            return sDomainToCheck.Equals(sPartialDomain) ||
                sDomainToCheck.EndsWith("." + sPartialDomain, StringComparison.OrdinalIgnoreCase);
        }

        #region Authentication


        [RenameSymbol(false)]
        public enum AuthenticateTokenResult
        {
            AuthenticatedUser, // i.e. not Anonymous user.
            AnnonymousUser,
            InternalError,
        }


        [RenameSymbol(false)]
        public enum UpdateAppSessionResult
        {
            Success,
            InvalidApp,
            InvalidTicket,
            InvalidUser,
            InvalidSession,
            Failed,
            UsageLimitExceeded,
            TicketRequired,
            UnverifiedAccount,
        }


        public static Credential Authenticate(ServiceTopology server, string sUser, string sPassword, bool fKeepLoggedIn, string deviceId, out string sDenialReason)
        {
            // Login form that may send the remember-me and device-id headers but never a container
            // header.
            return _Authenticate(server, sUser, sPassword, null, fKeepLoggedIn, deviceId, out sDenialReason);
        }


        public static Credential Authenticate(ServiceTopology server, string sUser, string sPassword, string containerId, out string sDenialReason)
        {
            // Login form that names a container and sends neither the remember-me nor the
            // device-id header.
            return _Authenticate(server, sUser, sPassword, containerId, null, null, out sDenialReason);
        }


        /// <summary>
        /// Makes two requests. The first sends user and password headers to 0.1/auth/login and
        /// takes the response body as the ticket. If that ticket is non-empty, the second sends
        /// user and ticket to 0.1/users/ to find the user id. A WebException returns null with
        /// sDenialReason set. Any other exception returns null with an empty reason, even one
        /// raised in the second step after a ticket was obtained.
        /// </summary>
        private static Credential _Authenticate(ServiceTopology server, string sUser, string sPassword, string containerId, bool? fKeepLoggedIn, string deviceId, out string sDenialReason)
        {
            Credential cred = null;

            Uri apiServerRoot = server.GetApiWebServiceWithFallback(true);
            string sTicket = String.Empty;

            sDenialReason = string.Empty;

            // login and get ticket
            try
            {
                // build uri path
                UriBuilder uriAuthPath = new UriBuilder(apiServerRoot);
                // UrlCombine keeps any path already on the API root, so a root path of "/api/"
                // gives "/api/0.1/auth/login".
                uriAuthPath.Path = UrlCombine(apiServerRoot.LocalPath, "0.1/auth/login");

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uriAuthPath.Uri);
                // The same proxy, if any, is applied again to the second request.
                WebProxy webProxy = Proxy.GetProxy();
                if (webProxy != null)
                {
                    request.Proxy = webProxy;
                }

                request.Headers.Add("X-Spoon-User", sUser);
                request.Headers.Add("X-Spoon-Password", sPassword);

                if (!String.IsNullOrEmpty(containerId))
                {
                    request.Headers.Add("X-Spoon-Container", containerId);
                }

                // fKeepLoggedIn is nullable. Both null (from the container overload) and false
                // leave the header out.
                if (fKeepLoggedIn == true)
                {
                    request.Headers.Add("X-Spoon-RememberMe", true.ToString());
                }

                if (!String.IsNullOrEmpty(deviceId))
                    request.Headers.Add("Spoon-Device-Id", deviceId); // For device activation

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The whole body is taken as the ticket, with no parsing or trimming.
                        sTicket = reader.ReadToEnd();
                    }
                }

                // get user id 
                if (!String.IsNullOrEmpty(sTicket))
                {
                    // If neither JSON field below is found, the login name stands in as the user
                    // id.
                    string sUserId = sUser; // default value

                    // build uri path
                    UriBuilder uriUsersPath = new UriBuilder(apiServerRoot);
                    uriUsersPath.Path = UrlCombine(apiServerRoot.LocalPath, "0.1/users/");

                    request = (HttpWebRequest)HttpWebRequest.Create(uriUsersPath.Uri);
                    if (webProxy != null)
                    {
                        request.Proxy = webProxy;
                    }

                    request.Headers.Add("X-Spoon-User", sUser);
                    request.Headers.Add("X-Spoon-Ticket", sTicket);

                    // Unlike the login call, this request goes through ProxyHelper.GetWebResponse.
                    using (WebResponse response = ProxyHelper.GetWebResponse(request))
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            string sResponse = reader.ReadToEnd();
                            // A plain regex over the JSON text, with "userid" preferred and
                            // "username" tried next. Each must be a quoted string with no embedded
                            // quote placed directly after the colon; a space after the colon
                            // prevents the match.
                            Match match = Regex.Match(sResponse, @"""userid"":""([^""]+)""");
                            if (match.Success)
                            {
                                sUserId = match.Groups[1].Value;
                            }
                            else
                            {
                                match = Regex.Match(sResponse, @"""username"":""([^""]+)""");
                                if (match.Success)
                                {
                                    sUserId = match.Groups[1].Value;
                                }
                            }
                        }
                    }

                    cred = new Credential(server, sUserId, sTicket, false);
                }
            }
            catch (WebException ex)
            {
                _LogAuthenticationError(ex);
                // Only WebExceptions produce a user-facing reason. A 401 or 404 still yields an
                // empty reason, the same as other exception types.
                sDenialReason = _GetAuthenticationError(ex, apiServerRoot);
            }
            catch (Exception ex)
            {
                _LogAuthenticationError(ex);
            }

            return cred;
        }

        /// <summary>
        /// Maps a failed request to a message. A name-resolution failure and other non-HTTP
        /// statuses use fixed resource texts. An HTTP error other than 401 or 404 is formatted with
        /// the server root, the numeric code and the description, for example 500 and its status
        /// text. Success returns null.
        /// </summary>
        private static string _GetAuthenticationError(WebException ex, Uri serverRoot)
        {
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return Resource.AuthError_NameResolutionFailure;

                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        switch (httpResponse.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                return string.Empty;

                            case HttpStatusCode.NotFound:
                                return string.Empty;

                        }
                        return String.Format(Resource.AuthError_StatusCodeFormat3, serverRoot, (int)httpResponse.StatusCode, httpResponse.StatusDescription);
                    }
                    // A ProtocolError without an HttpWebResponse falls back to the generic network
                    // message.
                    return String.Format(Resource.AuthError_NetworkIssuesFormat1, ex.Status);
                case WebExceptionStatus.Success:
                    return null;
                default:
                    return String.Format(Resource.AuthError_NetworkIssuesFormat1, ex.Status);
            }
        }

        private static void _LogAuthenticationError(Exception ex)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                "Exception in Authenticate: {0}",
                ex.Message);
        }


        private static string UrlCombine(string a, string b)
        {
            // Trimming on both sides ensures exactly one slash at the join. For example, "/api/"
            // and "/0.1/auth/login" give "/api/0.1/auth/login".
            a = a.TrimEnd('/');
            b = b.TrimStart('/');

            // A root path of "/" trims to empty, so the result is "0.1/auth/login" with no leading
            // slash.
            if (string.IsNullOrEmpty(a)) return b;
            if (string.IsNullOrEmpty(b)) return a;

            return a + '/' + b;
        }

        /// <summary>
        /// Sends the existing ticket to auth/renew and builds a Credential from the response body,
        /// used as the new ticket, and the X-Spoon-User response header. Any failure is logged, and
        /// an empty body returns null.
        /// </summary>
        public static Credential GetCredentials(ServiceTopology server, String sUserTicket)
        {
            AuthenticateTokenResult er = AuthenticateTokenResult.InternalError;

            String sTicket = String.Empty;
            String sUserId = String.Empty;


            Uri apiServerRoot = server.GetApiWebServiceWithFallback(true);

            try
            {
                HttpWebRequest request;

                // Renew the ticket
                UriBuilder authPath = new UriBuilder(apiServerRoot);
                // Assigning the path replaces any path already on the API root rather than
                // appending to it.
                authPath.Path = "/0.1/auth/renew";

                request = (HttpWebRequest)HttpWebRequest.Create(authPath.Uri);
                request.Headers.Add("X-Spoon-Ticket", sUserTicket);

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        sTicket = reader.ReadToEnd();
                        // The header indexer gives null if the response has no X-Spoon-User
                        // header.
                        sUserId = response.Headers["X-Spoon-User"];
                    }
                }
            }
            catch (Exception Ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose,
                    "Exception in GetCredentials: {0}",
                    Ex.Message);
            }

            if (!String.IsNullOrEmpty(sTicket))
            {
                bool fIsAnnonymous = er == AuthenticateTokenResult.AnnonymousUser;
                return new Credential(server, sUserId, sTicket, fIsAnnonymous);
            }

            return null;
        }

        /// <summary>
        /// Quotes each argument with _ArgvQuote and follows it with a space, then removes the final
        /// space. An empty sequence gives an empty string, and {"a", "b c"} gives a "b c".
        /// </summary>
        public static string ArgvToCommandLine(IEnumerable<string> argv)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string arg in argv)
            {
                _ArgvQuote(arg, sb);
                sb.Append(' ');
            }
            if (sb.Length != 0)
                sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Quotes one argument so the Windows C runtime argv parser gives it back unchanged.
        /// Arguments with no space, tab or quote are appended bare. An empty argument becomes "" so
        /// it still counts as an argument. Mono splits a command line as a shell does (a bare
        /// backslash escapes the next character, a single quote quotes), so there an argument holding
        /// either is quoted too; inside double quotes a backslash that is not before a quote or
        /// another backslash is kept, as Windows keeps it.
        /// </summary>
        private static void _ArgvQuote(string argument, StringBuilder commandLine)
        {
            // Unless we're told otherwise, don't quote unless we actually
            // need to do so --- hopefully avoid problems if programs won't
            // parse quotes properly
            char[] special = Braretro.Common.Utility.Util.IsWindows ? new char[]{' ', '\t', '\"'} : new char[]{' ', '\t', '\"', '\\', '\''};
            // An argument is appended bare only when it is non-empty and contains none of the
            // special characters for the current platform.
            if (argument.Length != 0 && argument.IndexOfAny(special) == -1)
            {
                commandLine.Append(argument);
            }
            else
            {
                commandLine.Append('"');
                // Walks the argument, counting each run of backslashes and choosing how many to
                // emit from what follows the run. The loop ends only through the break at the end
                // of the argument.
                for (int i = 0; ; ++i)
                {
                    int nrBackslashes = 0;
                    while (i != argument.Length && argument[i] == '\\')
                    {
                        ++i;
                        ++nrBackslashes;
                    }

                    if (i == argument.Length)
                    {
                        // Backslashes before the closing quote are doubled so they are not read as
                        // escaping it. For example, C:\dir\ becomes "C:\dir\\".
                        commandLine.Append('\\', nrBackslashes*2);
                        break;
                    }
                    else if (argument[i] == '"')
                    {
                        // Backslashes before a literal quote are doubled and one more is added to
                        // escape the quote itself. For example, a\"b becomes "a\\\"b" and say "hi"
                        // becomes "say \"hi\"".
                        commandLine.Append('\\', nrBackslashes*2 + 1);
                        commandLine.Append(argument[i]);
                    }
                    else
                    {
                        // A run of backslashes followed by any other character is copied
                        // unchanged.
                        commandLine.Append('\\', nrBackslashes);
                        commandLine.Append(argument[i]);
                    }
                }
                commandLine.Append('"');
            }
        }

        #endregion

        /// <summary>
        /// Lookup order is the Code Systems key, then the older Braretro subkey, then a new id. An id
        /// found in the Braretro subkey is copied forward so the next call finds it first. Once
        /// written, later calls return the same id.
        /// </summary>
        public static string GetDeviceId()
        {
            string sDeviceId;
            if (GetStringValueFromCodeSystemsRegistery("DeviceId", out sDeviceId))
            {
                return sDeviceId;
            }
            else if (GetStringValueFromStartRegistry("DeviceId", out sDeviceId))
            {
                // Migrate forward
                SetStringValueToCodeSystemsRegistry("DeviceId", sDeviceId);
                return sDeviceId;
            }
            else
            {
                // Generate device id to be something unqiue.  Only important for device activation
                string sDeviceSeed = System.Environment.MachineName;
                // Replaces every character not allowed in a file name with '-', so a name such as
                // A:B becomes A-B.
                foreach (var invalidFilenameChar in Path.GetInvalidFileNameChars())
                {
                    sDeviceSeed = sDeviceSeed.Replace(invalidFilenameChar, '-');
                }

                // The id is the cleaned machine name, an underscore, and the current UTC time
                // formatted yyyy-MM-dd_HH-mm-ss.
                sDeviceId = sDeviceSeed + "_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss");
                // Stored in the Code Systems key, so the first lookup succeeds on every later
                // call.
                SetStringValueToCodeSystemsRegistry("DeviceId", sDeviceId);

                return sDeviceId;
            }
        }


        /// <summary>
        /// The highest version among the folders named by a version under
        /// sInstallRoot\braretro (one folder per installed client revision); null when none.
        /// </summary>
        public static Version FindLatestSandmanRevision(string sInstallRoot)
        {
            Version latest = null;
            string sDir = Path.Combine(sInstallRoot, "braretro");
            // If the braretro folder is absent, the result stays null.
            if (Directory.Exists(sDir))
            {
                foreach (string sSubDir in Directory.GetDirectories(sDir))
                {
                    Version ver;
                    // Skips folder names that do not parse as a version; Version.TryParse needs at
                    // least major.minor, such as "2.1". Versions compare numerically by component,
                    // so 10.0 ranks above 9.5.
                    if (Version.TryParse(Path.GetFileName(sSubDir), out ver) && (latest == null || ver > latest))
                    {
                        latest = ver;
                    }
                }
            }
            return latest;
        }

        /// <summary>
        /// True when the operating system is 64-bit.
        /// </summary>
        public static bool IsOS64Bit
        {
            get { return System.Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// The HMAC key is kept under this value name in the Braretro key of HKCU.
        /// </summary>
        private const string c_IdentityTokenKeyValueName = "IdentityTokenKey";
        /// <summary>
        /// Validation rejects tokens whose timestamp is more than this far from the current time,
        /// in either direction.
        /// </summary>
        private static readonly TimeSpan s_IdentityTokenLifetime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// A token that proves a message comes from this user on this machine: the UTC time in
        /// ticks (hex), a '.', and an HMAC of it keyed by a per-user secret kept in the registry.
        /// </summary>
        public static string GenerateIdentityToken()
        {
            // The MAC is computed over this exact lowercase hex text, so the validator must hash
            // the same characters it receives.
            string sTime = DateTime.UtcNow.Ticks.ToString("x");
            return sTime + "." + _IdentityTokenMac(sTime);
        }

        /// <summary>
        /// True when the token was made by GenerateIdentityToken for this user within the last
        /// five minutes.
        /// </summary>
        public static bool ValidateIdentityToken(string sToken)
        {
            // Requires a non-empty hex part before the first '.'. Anything else returns false
            // before any hashing.
            int nDot = sToken.IndexOf('.');
            long ticks;
            if (nDot <= 0 || !long.TryParse(sToken.Substring(0, nDot), System.Globalization.NumberStyles.HexNumber, null, out ticks))
            {
                return false;
            }
            string sTime = sToken.Substring(0, nDot);
            // Recomputes the MAC from the received hex text with this user's key and compares it
            // as an exact string. A token made under a different key fails here.
            if (sToken.Substring(nDot + 1) != _IdentityTokenMac(sTime))
            {
                return false;
            }
            // Duration() makes the check symmetric, so a timestamp up to five minutes in the
            // future is also accepted.
            TimeSpan age = DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
            return age.Duration() <= s_IdentityTokenLifetime;
        }

        /// <summary>
        /// Loads the base64 key from the registry, creating and storing 32 random bytes on first
        /// use, so the first call for a user writes to the registry. Returns the HMAC-SHA256 of the
        /// UTF-8 text as 64 lowercase hex characters.
        /// </summary>
        private static string _IdentityTokenMac(string sTime)
        {
            string sKey;
            if (!GetStringValueFromStartRegistry(c_IdentityTokenKeyValueName, out sKey) || string.IsNullOrEmpty(sKey))
            {
                // The key is also regenerated when the stored value is empty. Replacing the key
                // makes every token issued under the old one fail validation.
                byte[] abKey = new byte[32];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(abKey);
                }
                sKey = Convert.ToBase64String(abKey);
                SetStringValueToStartRegistry(c_IdentityTokenKeyValueName, sKey);
            }
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(sKey)))
            {
                byte[] abMac = hmac.ComputeHash(Encoding.UTF8.GetBytes(sTime));
                // BitConverter produces "AB-CD-…"; removing the dashes and lowering the case gives
                // a plain lowercase hex string.
                return BitConverter.ToString(abMac).Replace("-", "").ToLowerInvariant();
            }
        }

        #region Private Methods

        /// <summary>
        /// Counts occurrences of one character; DoesDomainMatch uses it to count '*' and '.'.
        /// </summary>
        private static int _CountCharacters(String sString, char cChar)
        {
            int count = 0;
            foreach (char c in sString.ToCharArray())
            {
                if (c == cChar)
                    count++;
            }

            return count;
        }

        private static void _SetValueToRegistry(RegistryKey keyRoot,
            String sValueName, RegistryValueKind eKind, object oValue)
        {
            // Start registry values live in HKCU\Software\Code Systems\Braretro unless another root
            // key is passed.
            string sRelativeKeyPath = String.Format(@"{0}\{1}\", c_RootCodeSystemsRegKeyName, ClientRegistryHiveName);
            // Targets Software\Code Systems\Braretro under the root hive.
            _SetValueToRegistry(keyRoot, sRelativeKeyPath, sValueName, eKind, oValue);
        }

        private static void _SetValueToRegistry(RegistryKey keyRoot, string sRelativeKeyPath, 
            String sValueName, RegistryValueKind eKind, object oValue)
        {
            // A null root means HKCU, matching the readers.
            if (keyRoot == null) { keyRoot = Registry.CurrentUser; }

            // Opens Software for writing. CreateSubKey then creates every missing key along the
            // relative path and opens it writable. Nothing here catches exceptions, so access and
            // IO errors reach the caller.
            using (RegistryKey software = keyRoot.OpenSubKey("Software", true))
            {
                // This will also create the key if it doens't exist
                using (RegistryKey key = software.CreateSubKey(sRelativeKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    key.SetValue(sValueName, oValue, eKind);
                }
            }
        }
        
        private static RegistryValueKind _GetValueFromRegistry(RegistryKey keyRoot, 
            String sValueName, out String sValue, out int iValue)
        {
            string sRelativeKeyPath = String.Format(@"{0}\{1}\", c_RootCodeSystemsRegKeyName, ClientRegistryHiveName);
            return _GetValueFromRegistry(keyRoot, sRelativeKeyPath, sValueName, out sValue, out iValue);
        }

        //
        // returns 'Unknown' on failure, otherwise, the kind of registry value we retrieved. 
        //
        private static RegistryValueKind _GetValueFromRegistry(RegistryKey keyRoot, string sRelativeKeyPath, 
            String sValueName, out String sValue, out int iValue)
        {
            sValue = String.Empty;
            // These are the defaults the caller sees for every outcome other than a String or
            // DWORD read: an empty string and Int32.MinValue.
            iValue = Int32.MinValue;

            if (keyRoot == null) { keyRoot = Registry.CurrentUser; }

            try
            {
                using (RegistryKey software = keyRoot.OpenSubKey("Software", false))
                {
                    using (RegistryKey key = software.OpenSubKey(sRelativeKeyPath, false))
                    {
                        if (key == null)
                        {
                            return RegistryValueKind.Unknown;
                        }

                        bool fFound = false;
                        // Scans the value names ignoring case first, so a missing value returns
                        // Unknown instead of making GetValueKind throw.
                        foreach (string sKeyName in key.GetValueNames())
                        {
                            if (sKeyName.Equals(sValueName, StringComparison.OrdinalIgnoreCase))
                            {
                                fFound = true;
                                break;
                            }
                        }

                        if (!fFound)
                        {
                            return RegistryValueKind.Unknown;
                        }

                        RegistryValueKind kind = key.GetValueKind(sValueName);
                        if (kind == RegistryValueKind.String)
                        {
                            sValue = (string)key.GetValue(sValueName, string.Empty);
                        }
                        else if (kind == RegistryValueKind.DWord)
                        {
                            iValue = (int)key.GetValue(sValueName, Int32.MinValue);
                        }

                        // Other kinds, such as QWord or MultiString, are returned with both
                        // outputs left at their defaults, so the typed getters report false.
                        return kind;
                    }
                }
            }
            catch
            {
                // Any error, such as a missing Software key or denied access, is reported as
                // Unknown, the same as an absent value.
                return RegistryValueKind.Unknown;
            }

        }
        #endregion

        
    }
}
