using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using PelvaZa.Config.Extensions;


namespace PelvaZa.Config
{
    /// <summary>
    /// Represents the configuration of a IP network proxy.
    /// </summary>
    public class NetworkProxy : IConfigHandler
    {
        /// <summary>
        /// Name of the NetworkProxy Xml element.
        /// </summary>
        public const string XmlName = "Proxy";

        #region Configuration Xml Element/Attribute Names
        private const string c_EnableTCPAttribute = "enableTCP";
        private const string c_EnableUDPAttribute = "enableUDP";
        private const string c_sServerAddressAttribute = "serverAddress";
        private const string c_sServerPortAttribute = "serverPort";
        private const string c_sTypeAttribute = "type";
        private const string c_sEnableAuthenticationAttribute = "enableAuthentication";
        private const string c_sUsernameAttribute = "username";
        private const string c_sPasswordAttribute = "password";
        private const string c_sUseSpoonTicketAttribute = "useSpoonTicket";
        private const string c_sResolveHostnamesViaProxyAttribute = "resolveHostnamesViaProxy";
        private const string c_sTryLocalDnsFirstAttribute = "tryLocalDnsFirst";
        private const string c_sDnsUdpModeAttribute = "dnsUdpMode";
        private const string c_sUseTlsAttribute = "useTls";
        private const string c_sTlsSkipVerifyAttribute = "tlsSkipVerify";
        #endregion Configuration Xml Element/Attribute Names

        #region Data Members
        private bool _enableTCP;
        private bool _enableUDP;
        private string _serverAddress;
        private ushort _serverPort;
        private NetworkProxyType _type;
        private bool _enableAuthentication;
        private string _username;
        private string _password;
        private bool _useSpoonTicket;
        private bool _resolveHostnamesViaProxy;
        private bool _tryLocalDnsFirst;
        private NetworkDnsUdpMode _dnsUdpMode;
        private bool _useTls;
        private bool _tlsSkipVerify;

        private bool _fChanged;
        #endregion Data Members

        #region Construction
        /// <summary>
        /// Creates a NetworkProxy instance with default settings
        /// </summary>
        public NetworkProxy()
        {
            // _useSpoonTicket is not set here and stays at the bool default of false.
            _enableTCP = false;
            _enableUDP = false;
            _serverAddress = string.Empty;
            _serverPort = 0;
            _type = NetworkProxyType.Socks5;
            _enableAuthentication = false;
            _username = string.Empty;
            _password = string.Empty;
            _resolveHostnamesViaProxy = true;
            _tryLocalDnsFirst = false;
            _dnsUdpMode = NetworkDnsUdpMode.Enabled;
            _useTls = false;
            _tlsSkipVerify = false;

            _fChanged = false;
        }
        #endregion Construction

        #region Properties

        #region Public
        /// <summary>
        /// If true, all TCP connections are proxied.
        /// </summary>
        public bool EnableTCP
        {
            get { return _enableTCP; }
            set
            {
                // Setters mark the handler changed only on a real change; assigning the same value
                // leaves Changed false.
                if (value != _enableTCP)
                {
                    _enableTCP = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// If true, all UDP connections are proxied.
        /// </summary>
        public bool EnableUDP
        {
            get { return _enableUDP; }
            set
            {
                if (value != _enableUDP)
                {
                    _enableUDP = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the 
        /// network address of the proxy server. This can be expressed as an IP address (e.g. 10.0.0.1) or a FQDN (e.g. proxy.company.com)
        /// </summary>
        public string ServerAddress
        {
            get { return _serverAddress; }
            set
            {
                // String comparison is by value, so setting an equal string does not mark a
                // change.
                if (value != _serverAddress)
                {
                    _serverAddress = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the network port value that the proxy server is listening on.
        /// </summary>
        public ushort ServerPort
        {
            get { return _serverPort; }
            set
            {
                if (value != _serverPort)
                {
                    _serverPort = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of proxy (SOCKS4, SOCKS5, HTTP)
        /// </summary>
        public NetworkProxyType Type
        {
            get { return _type; }
            set
            {
                if (value != _type)
                {
                    _type = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether authentication is enabled or disabled for the proxy server connection.
        /// </summary>
        public bool EnableAuthentication
        {
            get { return _enableAuthentication; }
            set
            {
                if (value != _enableAuthentication)
                {
                    _enableAuthentication = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the username used to authenticate to the proxy server.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                if (value != _username)
                {
                    _username = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the password used to authenticate to the proxy server.
        /// </summary>
        public string Password
        {
            get { return _password; }
            set
            {
                if (value != _password)
                {
                    _password = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether or not a "single sign-on" is performed to the proxy server. Only works with integrated Windows Authentication within a domain environment.
        /// </summary>
        public bool UseSpoonTicket
        {
            get { return _useSpoonTicket; }
            set
            {
                if (value != _useSpoonTicket)
                {
                    _useSpoonTicket = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// If true, the proxy server resolves DNS lookups (preferred). If false, lookups are resolved locally by the host system.
        /// </summary>
        public bool ResolveHostnamesViaProxy
        {
            get { return _resolveHostnamesViaProxy; }
            set
            {
                if (value != _resolveHostnamesViaProxy)
                {
                    _resolveHostnamesViaProxy = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// When ResolveHostnamesViaProxy is true, attempt to resolve locally before asking the proxy.
        /// Redirect rules from Networkwatch take precedence over local DNS.
        /// </summary>
        public bool TryLocalDnsFirst
        {
            get { return _tryLocalDnsFirst; }
            set
            {
                if (value != _tryLocalDnsFirst)
                {
                    _tryLocalDnsFirst = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// How UDP DNS (port 53) is handled for proxied traffic: tunnel via UDP ASSOCIATE, fail fast, or omit to force drop when a TCP lookup is available.
        /// </summary>
        public NetworkDnsUdpMode DnsUdpMode
        {
            get { return _dnsUdpMode; }
            set
            {
                if (value != _dnsUdpMode)
                {
                    _dnsUdpMode = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether or not TLS is used for the connection to the proxy server.
        /// </summary>
        public bool UseTls
        {
            get { return _useTls; }
            set
            {
                if (value != _useTls)
                {
                    _useTls = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the TLS handshake to the proxy server skips verifying that the server certificate matches ServerAddress.
        /// </summary>
        public bool TlsSkipVerify
        {
            get { return _tlsSkipVerify; }
            set
            {
                if (value != _tlsSkipVerify)
                {
                    _tlsSkipVerify = value;
                    MarkChanged();
                }
            }
        }
        #endregion Public
        #endregion Properties

        #region IConfigHandler Members
        /// <summary>
        /// The name of this handler
        /// </summary>
        public string Name
        {
            get { return NetworkProxy.XmlName; }
        }

        /// <summary>
        /// States whether the configuration has been changed.
        /// </summary>
        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Method to mark a configuration setting as changed.
        /// </summary>
        public void MarkChanged()
        {
            // Once set, the flag stays true until ResetChanged; setting a property back to its old
            // value does not clear it.
            _fChanged = true;
        }

        /// <summary>
        /// Saves the configuration settings to an XmlTextWriter.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);

            writer.WriteAttribute(c_EnableTCPAttribute, _enableTCP);
            writer.WriteAttribute(c_EnableUDPAttribute, _enableUDP);

            // Server, type, authentication and DNS attributes are written only when TCP or UDP
            // proxying is on; Load relies on this and resets them to defaults otherwise.
            if (_enableTCP || _enableUDP)
            {
                writer.WriteAttribute(c_sServerAddressAttribute, _serverAddress);
                writer.WriteAttribute(c_sServerPortAttribute, _serverPort);
                writer.WriteAttribute(c_sTypeAttribute, _type);
                writer.WriteAttribute(c_sEnableAuthenticationAttribute, _enableAuthentication);

                // Credentials are written only with authentication enabled, so a disabled proxy
                // never writes the username or password to the XML.
                if (_enableAuthentication)
                {
                    writer.WriteAttribute(c_sUsernameAttribute, _username);
                    writer.WriteAttribute(c_sPasswordAttribute, _password);
                }

                writer.WriteAttribute(c_sUseSpoonTicketAttribute, _useSpoonTicket);
                writer.WriteAttribute(c_sResolveHostnamesViaProxyAttribute, _resolveHostnamesViaProxy);
                writer.WriteAttribute(c_sTryLocalDnsFirstAttribute, _tryLocalDnsFirst);
                writer.WriteAttribute(c_sDnsUdpModeAttribute, _dnsUdpMode);

                writer.WriteAttribute(c_sUseTlsAttribute, _useTls);
                // tlsSkipVerify is omitted unless TLS is on; Load then reads it as its default of
                // false.
                if (_useTls)
                {
                    writer.WriteAttribute(c_sTlsSkipVerifyAttribute, _tlsSkipVerify);
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Loads the configuration settings from an XmlTextReader.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            // Load assigns fields directly and does not touch _fChanged, so loading never marks
            // the proxy as changed.
            _enableTCP = reader.ReadBoolAttribute(c_EnableTCPAttribute, false);
            _enableUDP = reader.ReadBoolAttribute(c_EnableUDPAttribute, false);

            // This must mirror the condition in Save: when neither protocol is enabled, the
            // remaining attributes are ignored even if present.
            if (_enableTCP || _enableUDP)
            {
                _serverAddress = reader.ReadStringAttribute(c_sServerAddressAttribute, string.Empty);
                _serverPort = reader.ReadUInt16Attribute(c_sServerPortAttribute, 0);
                _type = reader.ReadEnumAttribute(c_sTypeAttribute, NetworkProxyType.Socks5);
                _enableAuthentication = reader.ReadBoolAttribute(c_sEnableAuthenticationAttribute, false);

                // Stored credentials are discarded when authentication is off, matching Save,
                // which omits them in that case.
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
                // Defaults here match the constructor, so a missing attribute yields the same
                // value as a fresh instance (ResolveHostnamesViaProxy true, DnsUdpMode Enabled).
                _resolveHostnamesViaProxy = reader.ReadBoolAttribute(c_sResolveHostnamesViaProxyAttribute, true);
                _tryLocalDnsFirst = reader.ReadBoolAttribute(c_sTryLocalDnsFirstAttribute, false);
                _dnsUdpMode = reader.ReadEnumAttribute(c_sDnsUdpModeAttribute, NetworkDnsUdpMode.Enabled);
                _useTls = reader.ReadBoolAttribute(c_sUseTlsAttribute, false);
                _tlsSkipVerify = reader.ReadBoolAttribute(c_sTlsSkipVerifyAttribute, false);
            }
            else
            {
                _serverAddress = string.Empty;
                _serverPort = 0;
                _type = NetworkProxyType.Socks5;
                _enableAuthentication = false;
                _username = string.Empty;
                _password = string.Empty;
                _useSpoonTicket = false;
                _resolveHostnamesViaProxy = true;
                _tryLocalDnsFirst = false;
                _dnsUdpMode = NetworkDnsUdpMode.Enabled;
                _useTls = false;
                _tlsSkipVerify = false;
            }
        }

        /// <summary>
        /// Marks the configuration settings as unchanged.  (saved in config xml)
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }
}
