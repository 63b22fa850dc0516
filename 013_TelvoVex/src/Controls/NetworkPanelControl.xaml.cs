/*
 * Hosts the route blocking, DNS and proxy panels, each built on the same IConfigApp, and forwards
 * RefreshSettings and Reset to all three in that order.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Config;
using TelvoVex.UI.EditorPanel;

namespace TelvoVex.Controls
{
    public partial class NetworkPanelControl : UserControl
    {
        #region Fields

        IConfigApp _refresh;
        RouteBlockingPanelControl _ctrlNetworkIp;
        DnsPanelControl _ctrlNetworkDns;
        ProxyPanelControl _ctrlNetworkProxy;

        #endregion

        #region "Control Settings"

        public NetworkPanelControl()
        {
            InitializeComponent();
            // A null background leaves the control transparent so the hosting panel's background
            // shows through.
            Background = null;
        }

        /// <summary>
        /// Child panels exist only when this constructor is used; an instance from the
        /// parameterless one has null fields, and its RefreshSettings or Reset would throw
        /// NullReferenceException.
        /// </summary>
        public NetworkPanelControl(IConfigApp refresh) : this()
        {
            _refresh = refresh;

            _ctrlNetworkIp = new RouteBlockingPanelControl(_refresh);
            ipPanel.Controls.Add(_ctrlNetworkIp);

            _ctrlNetworkDns = new DnsPanelControl(_refresh);
            dnsPanel.Controls.Add(_ctrlNetworkDns);

            _ctrlNetworkProxy = new ProxyPanelControl(_refresh);
            proxyPanel.Controls.Add(_ctrlNetworkProxy);
        }

        public void RefreshSettings()
        {
            _ctrlNetworkIp.RefreshSettings();
            _ctrlNetworkDns.RefreshSettings();
            _ctrlNetworkProxy.RefreshSettings();
        }

        public void Reset()
        {
            _ctrlNetworkIp.Reset();
            _ctrlNetworkDns.Reset();
            _ctrlNetworkProxy.Reset();
        }

        #endregion
    }
}
