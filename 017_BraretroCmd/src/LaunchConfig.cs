/*
 * Data contracts for a JSON launch description, read through DataContractJsonSerializer.
 * FromString decodes the text as UTF-8 into a LaunchConfig. Its nested objects hold remote desktop
 * credentials, a tunnel endpoint, run or install arguments, a user token and gateway addresses.
 * The JSON keys come from each DataMember name and can differ from the field names, so renaming a
 * field does not change the format.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Braretro.Cmd
{
    [DataContract]
    public class LaunchConfig
    {
        /// <summary>
        /// Stored under the short key "v"; FromString does not check its value.
        /// </summary>
        [DataMember(Name = "v")]
        public int Version;

        [DataMember(Name = "sessionId")]
        public string SessionId;

        [DataMember(Name = "host")]
        public string Host;

        [DataMember(Name = "auth")]
        public RdpAuth Auth;

        [DataMember(Name = "tnlr")]
        public TnlrJson Tnlr;

        [DataMember(Name = "app")]
        public string App;

        [DataMember(Name = "verb")]
        public string Verb;

        [DataMember(Name = "args")]
        public string Args;

        [DataMember(Name = "braretroRunArgs")]
        public BraretroRunArgs BraretroRunArgs;

        [DataMember(Name = "braretroInstallArgs")]
        public BraretroInstallArgs BraretroInstallArgs;

        [DataMember(Name = "credential")]
        public CredentialJson Credential;

        [DataMember(Name = "gateways")]
        public Gateways Gateways;

        [DataMember(Name = "loginMode")]
        public string LoginMode { get; set; }

        /// <summary>
        /// Throws a serialization exception when the text is not valid JSON for this contract;
        /// members missing from the JSON keep their default values.
        /// </summary>
        public static LaunchConfig FromString(string s)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(s)))
            {
                var js = new DataContractJsonSerializer(typeof(LaunchConfig));
                return (LaunchConfig) js.ReadObject(ms);
            }
        }
    }

    [DataContract]
    public class BraretroRunArgs
    {
        /// <summary>
        /// Its JSON key is "app", whereas BraretroInstallArgs uses "configUri".
        /// </summary>
        [DataMember(Name = "app")]
        public Uri ConfigUri;

        [DataMember(Name = "repoId")]
        public string RepoId;
    }

    [DataContract]
    public class BraretroInstallArgs
    {
        [DataMember(Name = "configUri")]
        public Uri ConfigUri;
    }

    [DataContract]
    public class RdpAuth
    {

        [DataMember(Name = "requireCredSsp")]
        public bool? _requireCredSsp; // updating to null default to true not to break existing sessions

        /// <summary>
        /// Only an explicit false in the JSON turns the requirement off; true or a missing value
        /// both give true.
        /// </summary>
        public bool RequireCredSsp
        {
            get
            {
                return _requireCredSsp ?? true;
            }
        }

        [DataMember(Name = "domain")]
        public string Domain;

        [DataMember(Name = "user")]
        public string User;

        [DataMember(Name = "password")]
        public string Password;
    }

    [DataContract]
    public class TnlrJson
    {
        [DataMember(Name = "url")]
        public string Url;

        [DataMember(Name = "user")]
        public string User;
    }

    [DataContract]
    public class CredentialJson
    {
        [DataMember(Name = "user")]
        public string User;

        [DataMember(Name = "token")]
        public string Token;
    }

    [DataContract]
    public class Gateways
    {
        [DataMember(Name = "guac")]
        public string Guac;

        [DataMember(Name = "rdp")]
        public string Rdp;

        [DataMember(Name = "rxp")]
        public string Rxp;
    }
}
