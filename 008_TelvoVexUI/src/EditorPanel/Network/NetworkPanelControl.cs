/*
 * Hosts the network editor: it builds the IP restriction, DNS and proxy panels on the same
 * IConfigApp and places each in its own content area. RefreshSettings passes on to all three
 * panels, and Reset passes on to the IP and DNS panels only.
 */
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.UI;

namespace TelvoVex.UI.EditorPanel.Network
{
    public partial class NetworkPanelControl : UserControl
    {
        private IConfigApp _configApp = null;

        IpRestrictionsPanelControl _networkIp = null;
        DnsPanelControl _dns = null;
        ProxyPanelControl _proxy = null;
        public NetworkPanelControl()
        {
            InitializeComponent();
            this.Background = null;
        }

        public NetworkPanelControl(IConfigApp refresh) : this()
        {
            _configApp = refresh;
            _networkIp = new IpRestrictionsPanelControl(_configApp);
            ipPanel.Content = _networkIp;
            _dns = new DnsPanelControl(_configApp);
            dnsPanel.Content = _dns;
            _proxy = new ProxyPanelControl(_configApp);
            proxyPanel.Content = _proxy;
        }

        public void RefreshSettings()
        {
            _networkIp.RefreshSettings();
            _dns.RefreshSettings();
            _proxy.RefreshSettings();
        }

        public void Reset()
        {
            _networkIp.Reset();
            _dns.Reset();
        }
    }
}
