/*
 * Network wraps a single NetworkProxy, and together they map the Network section of the
 * configuration to and from XML. The setters of NetworkProxy set its changed flag only when the
 * new value differs. Network reports a change when either its own flag or the proxy's flag is set,
 * and ResetChanged clears both. The proxy is stored as the attributes of one Proxy element. The
 * server, type, authentication and ticket attributes are written and read only when TCP or UDP is
 * enabled, and the credentials only when authentication is also enabled, so a disabled proxy is
 * written as just its two enable flags.
 */
using System;
using System.Xml;
using Braretro.Common.Config.Extensions;

namespace Braretro.Common.Config
{
    public class NetworkProxy : IConfigHandler
    {
        public const string XmlName = "Proxy";

        /// <summary>
        /// Attribute names used by both Save and Load. Renaming one breaks the reading of files
        /// written under the old name.
        /// </summary>
        private const string c_EnableTCPAttribute = "enableTCP";
        private const string c_EnableUDPAttribute = "enableUDP";
        private const string c_sServerAddressAttribute = "serverAddress";
        private const string c_sServerPortAttribute = "serverPort";
        private const string c_sTypeAttribute = "type";
        private const string c_sEnableAuthenticationAttribute = "enableAuthentication";
        private const string c_sUsernameAttribute = "username";
        private const string c_sPasswordAttribute = "password";
        private const string c_sUseSpoonTicketAttribute = "useSpoonTicket";

        private bool _enableTCP;
        private bool _enableUDP;
        private string _serverAddress;
        private ushort _serverPort;
        private NetworkProxyType _type;
        private bool _enableAuthentication;
        private string _username;
        private string _password;
        private bool _useSpoonTicket;

        /// <summary>
        /// Set by any setter whose value differs, or by MarkChanged. Load never sets it.
        /// </summary>
        private bool _fChanged;

        /// <summary>
        /// The defaults match the fallbacks Load uses for a disabled proxy: no address, port 0,
        /// Socks5 and no credentials.
        /// </summary>
        public NetworkProxy()
        {
            _enableTCP = false;
            _enableUDP = false;
            _serverAddress = string.Empty;
            _serverPort = 0;
            _type = NetworkProxyType.Socks5;
            _enableAuthentication = false;
            _username = string.Empty;
            _password = string.Empty;
            _fChanged = false;
        }

        /// <summary>
        /// Every setter follows the same rule: assigning the current value again leaves Changed as
        /// it is.
        /// </summary>
        public bool EnableTCP
        {
            get { return _enableTCP; }
            set
            {
                if (value != _enableTCP)
                {
                    _enableTCP = value;
                    this.MarkChanged();
                }
            }
        }
        public bool EnableUDP
        {
            get { return _enableUDP; }
            set
            {
                if (value != _enableUDP)
                {
                    _enableUDP = value;
                    this.MarkChanged();
                }
            }
        }

        public string ServerAddress
        {
            get { return _serverAddress; }
            set
            {
                if (value != _serverAddress)
                {
                    _serverAddress = value;
                    this.MarkChanged();
                }
            }
        }

        public ushort ServerPort
        {
            get { return _serverPort; }
            set
            {
                if (value != _serverPort)
                {
                    _serverPort = value;
                    this.MarkChanged();
                }
            }
        }

        public NetworkProxyType Type
        {
            get { return _type; }
            set
            {
                if (value != _type)
                {
                    _type = value;
                    this.MarkChanged();
                }
            }
        }

        public bool EnableAuthentication
        {
            get { return _enableAuthentication; }
            set
            {
                if (value != _enableAuthentication)
                {
                    _enableAuthentication = value;
                    this.MarkChanged();
                }
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (value != _username)
                {
                    _username = value;
                    this.MarkChanged();
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (value != _password)
                {
                    _password = value;
                    this.MarkChanged();
                }
            }
        }

        public bool UseSpoonTicket
        {
            get { return _useSpoonTicket; }
            set
            {
                if (value != _useSpoonTicket)
                {
                    _useSpoonTicket = value;
                    this.MarkChanged();
                }
            }
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return XmlName; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        public void MarkChanged()
        {
            _fChanged = true;
        }

        public void Save(XmlTextWriter writer)
        {
            // The proxy is written as one element with attributes only, so it has no child
            // content.
            writer.WriteStartElement(XmlName);
            {
                writer.WriteAttribute( c_EnableTCPAttribute, _enableTCP );
                writer.WriteAttribute( c_EnableUDPAttribute, _enableUDP );
                // The server details are written only when at least one protocol is enabled, so
                // the proxy's remaining settings are not kept in the file while both protocols are
                // disabled.
                if (_enableTCP || _enableUDP)
                {
                    writer.WriteAttribute(c_sServerAddressAttribute, _serverAddress );
                    writer.WriteAttribute(c_sServerPortAttribute, _serverPort );
                    writer.WriteAttribute(c_sTypeAttribute, _type );
                    writer.WriteAttribute(c_sEnableAuthenticationAttribute, _enableAuthentication );
                    // The user name and password are written only when authentication is on, and
                    // Load reads them only in that case.
                    if (_enableAuthentication)
                    {
                        writer.WriteAttribute(c_sUsernameAttribute, _username );
                        writer.WriteAttribute(c_sPasswordAttribute, _password);
                    }

                    writer.WriteAttribute(c_sUseSpoonTicketAttribute, _useSpoonTicket);
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the attributes of the Proxy element the reader is on. Missing attributes take the
        /// given defaults, for example port 0 and type Socks5.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            _enableTCP = reader.ReadBoolAttribute(c_EnableTCPAttribute, false);
            _enableUDP = reader.ReadBoolAttribute(c_EnableUDPAttribute, false);
            // This mirrors Save. When both protocols are disabled, the server details are reset to
            // the constructor defaults instead of being read.
            if (_enableTCP || _enableUDP)
            {
                _serverAddress = reader.ReadStringAttribute(c_sServerAddressAttribute, string.Empty);
                _serverPort = reader.ReadUInt16Attribute(c_sServerPortAttribute, 0);
                _type = reader.ReadEnumAttribute(c_sTypeAttribute, NetworkProxyType.Socks5);
                _enableAuthentication = reader.ReadBoolAttribute(c_sEnableAuthenticationAttribute, false);
                if (_enableAuthentication)
                {
                    _username = reader.ReadStringAttribute(c_sUsernameAttribute, string.Empty);
                    _password = reader.ReadStringAttribute(c_sPasswordAttribute, string.Empty);
                }
                else
                {
                    _username = string.Empty;
                    _password = string.Empty;
                }

                _useSpoonTicket = reader.ReadBoolAttribute(c_sUseSpoonTicketAttribute, false);
            }
            else
            {
                _serverAddress = string.Empty;
                _serverPort = 0;
                _type = NetworkProxyType.Socks5;
                _enableAuthentication = false;
                _username = string.Empty;
                _password = string.Empty;
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }

    /// <summary>
    /// Holds the Network section. It saves and loads only its proxy, and it counts the section as
    /// changed when the proxy has changed.
    /// </summary>
    public class Network : IConfigHandler
    {
        public const string XmlName = "Network";

        private NetworkProxy _networkProxy;
        private bool _fChanged;

        public Network()
        {
            _networkProxy = new NetworkProxy();
            _fChanged = false;
        }

        public NetworkProxy NetworkProxy
        {
            get { return _networkProxy; }
        }

        #region IConfigHandler Members

        public string Name
        {
            get { return XmlName; }
        }

        public bool Changed
        {
            // A change to any proxy property shows here without Network's own flag being set.
            get { return _fChanged || _networkProxy.Changed; }
        }

        public void MarkChanged()
        {
            _fChanged = true;
        }

        public void Save(XmlTextWriter writer)
        {
            // Only the Proxy element is written here. Opening and closing the Network element is
            // left to the caller.
            _networkProxy.Save(writer);
        }

        public void Load(System.Xml.XmlTextReader reader)
        {
            // Walks the child elements until the first end tag. Proxy is loaded, a Servers subtree
            // is passed over with Skip, and any other element name throws InvalidConfigException.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case NetworkProxy.XmlName:
                            _networkProxy.Load(reader);
                            break;
                        case "Servers":
                            reader.Skip();
                            break;
                        default:
                            throw new InvalidConfigException();
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }
            }
        }

        public void ResetChanged()
        {
            _fChanged = false;
            // Both flags are cleared so that Changed, which combines them, reads false afterwards.
            _networkProxy.ResetChanged();
        }
        #endregion
    }
}
