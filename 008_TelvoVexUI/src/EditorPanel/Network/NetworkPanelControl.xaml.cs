using PelvaZa.Config;
using Xenocode.Client.Attributes;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.EditorPanel.Network
{
    /// <summary>
    /// Interaction logic for NetworkPanelControl.xaml
    /// </summary>
    public partial class NetworkPanelControl : UserControl
    {
        private IConfigApp _configApp;

        // SECTIONS
        private IpRestrictionsPanelControl _networkIp;
        private DnsPanelControl _dns;
        private ProxyPanelControl _proxy;

        /// <summary>
        /// Used by the designer. It leaves the sections null, so RefreshSettings and Reset need the
        /// IConfigApp constructor.
        /// </summary>
        public NetworkPanelControl()
        {
            // NOTE: WPF/XAML asks for a parameterless constructor so we can 'display' this thing in
            // the designer.
            InitializeComponent();
            // Remove background so we match our parent container.
            this.Background = null;
        }

        /// <summary>
        /// this() runs InitializeComponent first, so the tab items exist before content is placed
        /// in them.
        /// </summary>
        public NetworkPanelControl(IConfigApp refresh) : this()
        {
            _configApp = refresh;

            // Set up IP list
            _networkIp = new IpRestrictionsPanelControl(_configApp);
            ipPanel.Content = _networkIp;

            // Set up DNS panel
            _dns = new DnsPanelControl(_configApp);
            dnsPanel.Content = _dns;

            // Set up Proxy panel
            _proxy = new ProxyPanelControl(_configApp);
            proxyPanel.Content = _proxy;
        }

        public void RefreshSettings()
        {
            // Update IP list
            _networkIp.RefreshSettings();

            // Update DNS panel
            _dns.RefreshSettings();

            // Update Proxy panel
            _proxy.RefreshSettings();
        }

        public void Reset()
        {
            // Remove sections
            _networkIp.Reset();
            _dns.Reset();
        }
    }
}
