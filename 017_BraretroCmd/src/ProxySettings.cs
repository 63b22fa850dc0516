/*
 * Turns a proxy server string and a list of target strings into proxy settings, and renders them
 * back as a URL-style string or as key=value lines. ParseFromArguments fills the fields and
 * reports bad input as a failed Return. The DataContract names give the serialized keys, and
 * ToString and ToVmOverrideApi read only the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;

using Braretro.Cmd.Properties;

namespace Braretro.Cmd
{
    [DataContract]
    public class ProxySettings
    {
        [DataMember(Name = "protocol")]
        public string Protocol;
        [DataMember(Name = "host")]
        public string Host;
        [DataMember(Name = "port")]
        public int Port;
        [DataMember(Name = "username")]
        public string Username;
        [DataMember(Name = "password")]
        public string Password;
        [DataMember(Name = "targets")]
        public string Targets;

        private ProxySettings(string protocol, string host, int port, string username, string password, string targets)
        {
            Protocol = protocol;    
            Host = host;
            Port = port;
            Username = username;
            Password = password;
            Targets = targets;
        }

        public static Return<ProxySettings> ParseFromArguments(string server, string username, string password, string[]targetsArray)
        {
            if (server == null)
                return Return.Failed(Resources.Run_Command_Error_ProxyServerMissing);

            List<string> allowedProtocol = new List<string>() { "socks5", "socks4", "https", "http" };
            string protocol = "socks5";
            int schemePos = server.IndexOf("://");
            string serverAddress = server;
            if (schemePos > -1)
            {
                protocol = server.Substring(0, schemePos);
                serverAddress = server.Substring(schemePos + 3);
            }

            if (!allowedProtocol.Contains(protocol))
                return Return.Failed(Resources.Run_Command_Error_InvalidProxyServerProtocol);

            string address = serverAddress;

            // Credentials are taken from a "user:pass@" prefix only when neither argument was
            // given. "u:p@proxy:8080" gives user u, password p and address proxy:8080, and
            // anything after a second colon in the prefix is not used.
            if (username == null && password == null)
            {
                int pos = serverAddress.IndexOf("@");
                if (pos > -1)
                {
                    string userPass = serverAddress.Substring(0, pos);
                    if (userPass.Length > 0)
                    {
                        string[] temp = userPass.Split(':');
                        username = temp[0];
                        if (temp.Length > 1)
                            password = temp[1];

                        // Invalidally formatted username, just ignore for now.

                        address = serverAddress.Substring(pos + 1);
                    }
                }
            }


            string host = address;
            // The last colon splits off the port only if the rest parses as an integer.
            // "proxy:8080" gives host proxy and port 8080, while "proxy" keeps port -1, meaning no
            // port.
            int portDelimPos = address.LastIndexOf(':');
            int port = -1;
            if (portDelimPos > -1)
            {
                if (int.TryParse(address.Substring(portDelimPos + 1), out port))
                    host = address.Substring(0, portDelimPos);
            }

            string[] targets = new string[targetsArray.Length];
            for (int i = 0; i < targetsArray.Length; ++i)
            {
                string targetString = targetsArray[i];
                if (!string.IsNullOrWhiteSpace(targetString))
                {
                    int targetSchemePos = targetString.IndexOf("://");
                    if (targetSchemePos > 0)
                    {
                        string schemeString = targetString.Substring(0, targetSchemePos);
                        if (schemeString.Equals("tcp", StringComparison.OrdinalIgnoreCase) || schemeString.Equals("ip", StringComparison.OrdinalIgnoreCase))
                        {
                            targets[i] = targetString.Substring(targetSchemePos + "://".Length);
                            continue;
                        }
                    }

                    return Return.Failed(string.Format(Resources.Run_Command_Error_InvalidProxyTargetProtocol, targetString));
                }
            }
            string targetValue = string.Join(";", targets);


            return new ProxySettings(protocol, host, port, username, password, targetValue);
        }

        public override string ToString()
        {
            string server = "";
            if (!string.IsNullOrEmpty(Protocol))
                server = Protocol + "://";

            if (!string.IsNullOrEmpty(Username))
                server = server + Username + ":" + Password + "@";

            server += Host;
            // Port -1 marks no port. A port of 0 is printed here but left out by ToVmOverrideApi,
            // which requires a positive port.
            if (Port > -1)
                server += ":" + Port.ToString();

            return server;
        }

        public StringCollection ToVmOverrideApi()
        {
            // The host is always emitted, and the other keys only when set. A password line is
            // written whenever a username is present.
            StringCollection sc = new StringCollection();

            sc.Add("host=" + Host);

            if (!string.IsNullOrEmpty(Protocol))
                sc.Add("protocol=" + Protocol);

            if (!string.IsNullOrEmpty(Username))
            {
                sc.Add("user=" + Username);
                sc.Add("password=" + Password);
            }

            if (Port > 0)
            {
                sc.Add("port=" + Port.ToString());
            }

            if (!string.IsNullOrEmpty(Targets))
            {
                sc.Add("targets=" + Targets);
            }
            return sc;
        }
    }
}
