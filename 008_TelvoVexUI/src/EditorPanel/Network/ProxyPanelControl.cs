/*
 * Binds the proxy section of the config to a form. Each control's handler writes its value into
 * Config.Network.NetworkProxy and then calls _Update, while RefreshSettings fills the form from
 * the config. The _loading flag is raised around these programmatic fills so that the text, port
 * and radio handlers don't write the values back. _Update reads the config, not the controls, to
 * decide which panels are enabled and what the credential boxes show, and it ends by refreshing
 * the title.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using TelvoVex.UI;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel.Network
{
    /// <summary>
    /// ProxyPanelControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ProxyPanelControl : UserControl
    {
        private IConfigApp _configApp;
        /// <summary>
        /// True only while code is setting controls. The guarded handlers return at once while it
        /// is set.
        /// </summary>
        private bool _loading;
        public ProxyPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;
            // Sets a default protocol before any config is loaded; it is not written into the
            // config.
            _loading = true;
            radioProxySOCKSv5.IsChecked = true;
            _loading = false;
            // Sets the enabled state from the config as it stands at construction.
            _Update();
        }
        public void RefreshSettings()
        {
            NetworkProxy proxy = _configApp.Config.Network.NetworkProxy;
            // Nothing set below is written back into the config.
            _loading = true;
            // The TCP and UDP handlers have no _loading guard; if they fire here, they store the
            // same value that was just read.
            checkBoxEnableTCP.IsChecked = proxy.EnableTCP;
            checkBoxEnableUDP.IsChecked = proxy.EnableUDP;
            // With TCP and UDP both off the stored proxy fields are not shown, and the form falls
            // back to blank, port 0, SOCKSv5 and no authentication; these resets are not written
            // back into the config.
            if (proxy.EnableTCP || proxy.EnableUDP)
            {
                textProxyServer.Text = proxy.ServerAddress;
                numericProxyPort.Value = proxy.ServerPort;

                // A type not listed here leaves whichever protocol radio was checked before.
                switch (proxy.Type)
                {
                    case NetworkProxyType.SOCKSv5:
                        radioProxySOCKSv5.IsChecked = true;
                        break;
                    case NetworkProxyType.SOCKSv4:
                        radioProxySOCKSv4.IsChecked = true;
                        break;
                    case NetworkProxyType.HTTPS:
                        radioProxyHTTPS.IsChecked = true;
                        break;
                    case NetworkProxyType.HTTP:
                        radioProxyHTTP.IsChecked = true;
                        break;
                }

                if (proxy.EnableAuthentication)
                {
                    radioBasicAuth.IsChecked = true;
                    textProxyUsername.Text = proxy.Username;
                    textProxyPassword.Text = proxy.Password;
                }
                else
                {
                    radioNoAuth.IsChecked = true;
                    textProxyUsername.Text = string.Empty;
                    textProxyPassword.Text = string.Empty;
                }
            }
            else
            {
                textProxyServer.Text = string.Empty;
                numericProxyPort.Value = 0;
                radioProxySOCKSv5.IsChecked = true;
                radioNoAuth.IsChecked = true;
                textProxyUsername.Text = string.Empty;
                textProxyPassword.Text = string.Empty;
            }
            _loading = false;

            // Called after _loading is cleared, as in the constructor.
            _Update();
        }

        /// <summary>
        /// Panel state depends only on the stored flags: with TCP and UDP both off, the server,
        /// protocol and auth panels are disabled. The credentials are shown and editable only when
        /// the proxy is on and authentication is enabled.
        /// </summary>
        private void _Update()
        {
            NetworkProxy proxy = _configApp.Config.Network.NetworkProxy;
            bool enableAnything = proxy.EnableTCP || proxy.EnableUDP;
            proxyServerPanel.IsEnabled = enableAnything;
            protocolPanel.IsEnabled = enableAnything;
            authModePanel.IsEnabled = enableAnything;

            if (enableAnything && proxy.EnableAuthentication)
            {
                credsPanel.IsEnabled = true;
                textProxyUsername.Text = proxy.Username;
                textProxyPassword.Text = proxy.Password;
            }
            else
            {
                credsPanel.IsEnabled = false;
                textProxyUsername.Text = string.Empty;
                textProxyPassword.Text = string.Empty;
            }
            _configApp.RefreshTitle();
        }

        #region Event handlers

        private void CheckBoxEnableTCP_Checked(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault turns an indeterminate check state into false.
            _configApp.Config.Network.NetworkProxy.EnableTCP = checkBoxEnableTCP.IsChecked.GetValueOrDefault(false);
            _Update();
        }

        private void CheckBoxEnableUDP_Checked(object sender, RoutedEventArgs e)
        {
            _configApp.Config.Network.NetworkProxy.EnableUDP = checkBoxEnableUDP.IsChecked.GetValueOrDefault(false);
            _Update();
        }
        private void TextProxyServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            _configApp.Config.Network.NetworkProxy.ServerAddress = textProxyServer.Text;
            _Update();
        }

        private void NumericProxyPort_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_loading) return;
            // An empty value is stored as port 0.
            _configApp.Config.Network.NetworkProxy.ServerPort = (UInt16)numericProxyPort.Value.GetValueOrDefault();
            _Update();
        }

        private void RadioProtocol_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            _configApp.Config.Network.NetworkProxy.Type = _GetSelectedProxyType();
            _Update();
        }

        /// <summary>
        /// Returns the type of the first checked radio in this order, or SOCKSv5 when none is
        /// checked.
        /// </summary>
        private NetworkProxyType _GetSelectedProxyType()
        {
            if (radioProxySOCKSv5.IsChecked.GetValueOrDefault(false))
                return NetworkProxyType.SOCKSv5;
            else if (radioProxySOCKSv4.IsChecked.GetValueOrDefault(false))
                return NetworkProxyType.SOCKSv4;
            else if (radioProxyHTTPS.IsChecked.GetValueOrDefault(false))
                return NetworkProxyType.HTTPS;
            else if (radioProxyHTTP.IsChecked.GetValueOrDefault(false))
                return NetworkProxyType.HTTP;
            return NetworkProxyType.SOCKSv5;
        }

        private void RadioAuth_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Any auth radio other than basic stores false.
            _configApp.Config.Network.NetworkProxy.EnableAuthentication = radioBasicAuth.IsChecked.GetValueOrDefault(false);
            _Update();
        }

        private void TextProxyUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            _configApp.Config.Network.NetworkProxy.Username = textProxyUsername.Text;
            _Update();
        }

        private void TextProxyPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            _configApp.Config.Network.NetworkProxy.Password = textProxyPassword.Text;
            _Update();
        }
        #endregion
    }
}
