/*
 * Keeps the proxy section of the config and its controls in step by hand. Each control's change
 * handler writes its value into NetworkProxy and calls _Update. _Update enables the panels from
 * the TCP and UDP flags, repaints the credential boxes from the config and refreshes the title.
 * The constructor and RefreshSettings go the other way, pushing config values into the controls.
 * Because those assignments raise the same handlers, both methods save values first and put them
 * back wherever the handlers would overwrite them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Xenocode.Client.Attributes;
using PelvaZa.Config;
using Braretro.Common.Logging;

namespace TelvoVex.UI.EditorPanel.Network
{
    /// <summary>
    /// Interaction logic for ProxyPanelControl.xaml
    /// </summary>
    public partial class ProxyPanelControl : UserControl
    {
        private IConfigApp _configApp;

        /// <summary>
        /// Checking SOCKSv5 below raises its Checked handler, which writes SOCKSv5 into the
        /// config's proxy type; the stored type is put back afterwards.
        /// </summary>
        public ProxyPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;

            // Default action
            var savedType = _configApp.Config.Network.NetworkProxy.Type;
            radioProxySOCKSv5.IsChecked = true;
            _configApp.Config.Network.NetworkProxy.Type = savedType;

            // Sets the panels' enabled state from the TCP and UDP flags already in the config.
            _Update();
        }

        /// <summary>
        /// Each assignment below raises the matching change handler, which writes the value back
        /// into the config. In the disabled branch the blanks are stored and then the saved values
        /// are put back, so a disabled proxy's server, port, type and credentials are kept.
        /// </summary>
        public void RefreshSettings()
        {
            var networkProxy = _configApp.Config.Network.NetworkProxy;

            // Read before the check boxes are set: their handlers blank the credentials when the
            // proxy is off.
            var savedAddress = networkProxy.ServerAddress;
            var savedPort = networkProxy.ServerPort;
            var savedType = networkProxy.Type;
            var savedAuth = networkProxy.EnableAuthentication;
            var savedUsername = networkProxy.Username;
            var savedPassword = networkProxy.Password;

            // These assignments raise the check box handlers, which store the same flags and call
            // _Update.
            checkBoxEnableTCP.IsChecked = networkProxy.EnableTCP;
            checkBoxEnableUDP.IsChecked = networkProxy.EnableUDP;

            // With either transport on, the controls show the stored values; otherwise they show
            // blanks and defaults.
            if (networkProxy.EnableTCP || networkProxy.EnableUDP)
            {
                textProxyServer.Text = networkProxy.ServerAddress;
                numericProxyPort.Value = networkProxy.ServerPort;

                // Protocol selector
                switch (networkProxy.Type)
                {
                    case NetworkProxyType.Socks5:
                        radioProxySOCKSv5.IsChecked = true;
                        break;
                    case NetworkProxyType.Socks4:
                        radioProxySOCKSv4.IsChecked = true;
                        break;
                    case NetworkProxyType.Https:
                        radioProxyHTTPS.IsChecked = true;
                        break;
                    case NetworkProxyType.Http:
                        radioProxyHTTP.IsChecked = true;
                        break;
                    // Any other type leaves the radio buttons as they were.
                    default:
                        break;
                }

                // Authentication
                if (networkProxy.EnableAuthentication)
                {
                    // Checking this raises RadioAuth_CheckChanged, which stores
                    // EnableAuthentication as true again.
                    radioBasicAuth.IsChecked = true;
                    textProxyUsername.Text = networkProxy.Username;
                    textProxyPassword.Text = networkProxy.Password;
                }
                else
                {
                    // With authentication off, the boxes are blanked and their TextChanged
                    // handlers store the blanks as the username and password. The restore of saved
                    // values runs only in the disabled branch below.
                    radioNoAuth.IsChecked = true;
                    textProxyUsername.Text = string.Empty;
                    textProxyPassword.Text = string.Empty;
                }
            }
            else
            {
                textProxyServer.Text = string.Empty;
                // Port 0 is only the blank shown while the proxy is disabled; the saved port is
                // put back below.
                numericProxyPort.Value = 0;

                // Protocol selector
                radioProxySOCKSv5.IsChecked = true;

                // Authentication
                radioNoAuth.IsChecked = true;
                textProxyUsername.Text = string.Empty;
                textProxyPassword.Text = string.Empty;

                // Keep the stored proxy settings while the proxy is disabled
                networkProxy.ServerAddress = savedAddress;
                networkProxy.ServerPort = savedPort;
                networkProxy.Type = savedType;
                networkProxy.EnableAuthentication = savedAuth;
                networkProxy.Username = savedUsername;
                networkProxy.Password = savedPassword;
            }

            _Update();
        }

        private void _Update()
        {
            var networkProxy = _configApp.Config.Network.NetworkProxy;

            // Either TCP or UDP being on enables the server, protocol and authentication panels.
            bool bEnable = networkProxy.EnableTCP || networkProxy.EnableUDP;

            proxyServerPanel.IsEnabled = bEnable;
            protocolPanel.IsEnabled = bEnable;
            authModePanel.IsEnabled = bEnable;

            // Credentials are shown only when the proxy is on and uses authentication. Otherwise
            // the boxes are cleared and their TextChanged handlers store the empty strings, so
            // turning authentication off through the controls discards the stored username and
            // password.
            if (bEnable && networkProxy.EnableAuthentication)
            {
                credsPanel.IsEnabled = true;
                textProxyUsername.Text = networkProxy.Username;
                textProxyPassword.Text = networkProxy.Password;
            }
            else
            {
                credsPanel.IsEnabled = false;
                textProxyUsername.Text = string.Empty;
                textProxyPassword.Text = string.Empty;
            }

            _configApp.RefreshTitle();
        }

        private void CheckBoxEnableTCP_Checked(object sender, RoutedEventArgs e)
        {
            // Reads IsChecked instead of assuming the box is checked, so the handler also works
            // for unchecking; an indeterminate state counts as off.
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
            _configApp.Config.Network.NetworkProxy.ServerAddress = textProxyServer.Text;
            _Update();
        }

        private void NumericProxyPort_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            // An empty numeric box stores port 0.
            _configApp.Config.Network.NetworkProxy.ServerPort = (ushort)numericProxyPort.Value.GetValueOrDefault(0);
            _Update();
        }

        private void RadioProtocol_CheckChanged(object sender, RoutedEventArgs e)
        {
            // The type comes from whichever radio button is checked, not from the sender.
            _configApp.Config.Network.NetworkProxy.Type = _GetSelectedProxyType();
            _Update();
        }

        /// <summary>
        /// Checks the radio buttons in a fixed order and returns the first checked one. With none
        /// checked it falls back to Socks5, the same choice the constructor selects.
        /// </summary>
        private NetworkProxyType _GetSelectedProxyType()
        {
            if (radioProxySOCKSv5.IsChecked.GetValueOrDefault(false))
            {
                return NetworkProxyType.Socks5;
            }
            else if (radioProxySOCKSv4.IsChecked.GetValueOrDefault(false))
            {
                return NetworkProxyType.Socks4;
            }
            else if (radioProxyHTTPS.IsChecked.GetValueOrDefault(false))
            {
                return NetworkProxyType.Https;
            }
            else if (radioProxyHTTP.IsChecked.GetValueOrDefault(false))
            {
                return NetworkProxyType.Http;
            }

            return NetworkProxyType.Socks5;
        }

        private void RadioAuth_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Only Basic auth turns authentication on; any other state of the radio buttons turns
            // it off.
            _configApp.Config.Network.NetworkProxy.EnableAuthentication = radioBasicAuth.IsChecked.GetValueOrDefault(false);
            _Update();
        }

        private void TextProxyUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            _configApp.Config.Network.NetworkProxy.Username = textProxyUsername.Text;
            _Update();
        }

        private void TextProxyPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            _configApp.Config.Network.NetworkProxy.Password = textProxyPassword.Text;
            _Update();
        }
    }
}
