/*
 * Binds the sandbox section of the settings editor to the shared configuration held by IConfigApp.
 * RefreshSettings copies configuration values into the text boxes and check boxes. Each change
 * handler copies one control's value back into Config and then calls RefreshTitle. The _refreshing
 * flag ties the two directions together: while RefreshSettings assigns the controls, the handlers
 * see the flag and return, so loading never writes back into Config. The environment-variable and
 * service buttons open Windows Forms dialogs on the active layer's data instead of editing that
 * data in this panel.
 */
using PelvaZa.Config;
using TelvoVex.Common;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.EditorPanel.Settings
{
    public partial class SandboxPanelControl : UserControl
    {
        /// <summary>
        /// Every value on this panel is read from and written to its Config, and each write is
        /// followed by RefreshTitle.
        /// </summary>
        private IConfigApp _configApp;
        /// <summary>
        /// Set only for the span of RefreshSettings; every change handler returns early while it is
        /// true.
        /// </summary>
        private bool _refreshing;

        public SandboxPanelControl(IConfigApp configApp)
        {
            InitializeComponent();

            _configApp = configApp;
        }

        /// <summary>
        /// Reloads all controls from Config. In WPF, assigning Text or IsChecked raises the
        /// control's change events synchronously, so the flag must be set before the first
        /// assignment. The finally block clears it even if a read throws; otherwise every later
        /// edit would be ignored.
        /// </summary>
        public void RefreshSettings()
        {
            try
            {
                _refreshing = true;

                // Only the location panel is disabled for non-executable project types. Its text
                // boxes are still filled, and the isolation check boxes stay enabled.
                var enabled = _configApp.Config.IsExecutableProjectType;

                sandboxLocationPanel.IsEnabled = enabled;

                textBoxSandboxLocation.Text = _configApp.Config.VirtualMachine.SandboxLocation;
                textBoxStubExeCacheLocation.Text = _configApp.Config.VirtualMachine.StubExeCachePath;
                textBoxSpoonCacheLocation.Text = _configApp.Config.VirtualMachine.SpoonCachePath;

                checkBoxReadShare.IsChecked = _configApp.Config.VirtualMachine.ForceReadShareFiles;
                checkBoxWipeSandbox.IsChecked = _configApp.Config.VirtualMachine.DeleteSandbox;
                checkBoxIsolateWindowClasses.IsChecked = _configApp.Config.VirtualMachine.IsolateWindowClasses;
                checkBoxIsolateClipboard.IsChecked = _configApp.Config.Clipboard.DirectionMode == ClipboardDirectionMode.Isolated;
                checkBoxIsolateProcessNames.IsChecked = _configApp.Config.VirtualMachine.IsolateProcessNames;
                checkBoxIsolateNonSystemDrives.IsChecked = _configApp.Config.VirtualMachine.IsolateNonSystemDrives;
                checkBoxIsolateNetworkShares.IsChecked = _configApp.Config.VirtualMachine.IsolateNetworkShares;
                checkBoxIsolateDDE.IsChecked = _configApp.Config.VirtualMachine.IsolateDDE;

                // The title is refreshed once after loading because the suppressed handlers
                // skipped their own calls.
                _configApp.RefreshTitle();
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Stores the raw text on every change, with no trimming or path check, so an empty box
        /// stores an empty string.
        /// </summary>
        private void TextBoxSandboxLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.SandboxLocation = textBoxSandboxLocation.Text;
            _configApp.RefreshTitle();
        }

        private void TextBoxStubExeCacheLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.StubExeCachePath = textBoxStubExeCacheLocation.Text;
            _configApp.RefreshTitle();
        }

        private void TextBoxSpoonCacheLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.SpoonCachePath = textBoxSpoonCacheLocation.Text;
            _configApp.RefreshTitle();
        }

        private void ButtonEnv_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the active layer's variable collections and the global
            // extended-variable settings. This panel refreshes the title only when the result is
            // OK, and the using block disposes the form either way.
            using (var form = new FormEnvironmentVariables(
                _configApp.Config.Layers.ActiveLayer.EnvironmentVariables,
                _configApp.Config.EnvironmentVariableExGlobalSettings,
                _configApp.Config.Layers.ActiveLayer.EnvironmentVariablesEx))
            {
                if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _configApp.RefreshTitle();
                }
            }
        }

        private void ButtonServices_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same pattern as the environment dialog, over the active layer's services
            // collection.
            using (var form = new FormServices(_configApp.Config.Layers.ActiveLayer.Services))
            {
                if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _configApp.RefreshTitle();
                }
            }
        }

        private void CheckBoxWipeSandbox_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            // IsChecked is a nullable bool, so an indeterminate (null) state counts as false.
            var deleteSandbox = checkBoxWipeSandbox.IsChecked.GetValueOrDefault(false);

            // Only turning the option on prompts. Any answer but Yes, including closing the
            // prompt, unchecks the box and returns before Config is touched. Turning the option
            // off stores false without asking.
            if (deleteSandbox && MessageBox.Show("Enabling this setting will increase container startup time. Do you want to continue?",
                CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                checkBoxWipeSandbox.IsChecked = false;
                return;
            }

            _configApp.Config.VirtualMachine.DeleteSandbox = deleteSandbox;
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateWindowClasses_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            // The check box handlers here all follow one pattern: skip during refresh, store
            // IsChecked with null read as false, then refresh the title.
            _configApp.Config.VirtualMachine.IsolateWindowClasses = checkBoxIsolateWindowClasses.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        private void CheckBoxReadShare_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.ForceReadShareFiles = checkBoxReadShare.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateClipboard_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            // Checked maps to Isolated and unchecked to Bidirectional. RefreshSettings checks the box
            // only for Isolated, so the two must change together.
            _configApp.Config.Clipboard.DirectionMode = checkBoxIsolateClipboard.IsChecked.GetValueOrDefault(false) ?
                ClipboardDirectionMode.Isolated : ClipboardDirectionMode.Bidirectional;
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateProcessNames_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            // The handler reads IsChecked rather than assuming true, so the stored value matches
            // the box whichever check event invokes it.
            _configApp.Config.VirtualMachine.IsolateProcessNames = checkBoxIsolateProcessNames.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateNonSystemDrives_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.IsolateNonSystemDrives = checkBoxIsolateNonSystemDrives.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateNetworkShares_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.IsolateNetworkShares = checkBoxIsolateNetworkShares.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateDDE_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            _configApp.Config.VirtualMachine.IsolateDDE = checkBoxIsolateDDE.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }
    }
}
