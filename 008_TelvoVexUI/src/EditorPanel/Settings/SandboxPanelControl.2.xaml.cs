/*
 * Binds the sandbox settings page to the shared configuration that IConfigApp exposes.
 * RefreshSettings copies configuration values into the text boxes and check boxes, and the change
 * handlers write each edited control back to the matching configuration property. A _refreshing
 * flag stops the handlers from writing while the controls are being filled. Every write and every
 * accepted dialog ends with a RefreshTitle call.
 */
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using MessageBox = System.Windows.MessageBox;

namespace TelvoVex.UI.EditorPanel.Settings
{
    /// <summary>
    /// Interaction logic for SandboxPanelControl.xaml
    /// </summary>
    public partial class SandboxPanelControl : UserControl
    {
        /// <summary>
        /// Shared configuration holder that every handler reads from and writes to. It is set once,
        /// in the constructor.
        /// </summary>
        private IConfigApp _configApp;
        /// <summary>
        /// True only while RefreshSettings is filling the controls, so change handlers raised by
        /// those assignments do nothing.
        /// </summary>
        private bool _refreshing;

        public SandboxPanelControl(IConfigApp configApp)
        {
            InitializeComponent();

            _configApp = configApp;
        }
        
        /// <summary>
        /// Pushes the current configuration into every control on this page. Call it after the
        /// configuration has been loaded or replaced, because the controls keep no link to the
        /// configuration in between.
        /// </summary>
        public void RefreshSettings()
        {
            try
            {
                // Without this flag, assigning Text to a text box would raise its TextChanged
                // handler and write the value straight back to the configuration.
                _refreshing = true;

                var isExecutable = _configApp.Config.IsExecutableProjectType;
                // The sandbox location panel is enabled only for executable project types and
                // disabled for any other type.
                sandboxLocationPanel.IsEnabled = isExecutable;

                textBoxSandboxLocation.Text = _configApp.Config.VirtualMachine.SandboxLocation;
                textBoxStubExeCacheLocation.Text = _configApp.Config.VirtualMachine.StubExeCachePath;
                textBoxSpoonCacheLocation.Text = _configApp.Config.VirtualMachine.SpoonCachePath;
                checkBoxReadShare.IsChecked = _configApp.Config.VirtualMachine.ForceReadShareFiles;
                checkBoxWipeSandbox.IsChecked = _configApp.Config.VirtualMachine.DeleteSandbox;
                checkBoxIsolateWindowClasses.IsChecked = _configApp.Config.VirtualMachine.IsolateWindowClasses;
                // Shown as checked only when the mode is exactly Isolated, so any other mode
                // appears unchecked.
                checkBoxIsolateClipboard.IsChecked = _configApp.Config.Clipboard.DirectionMode == PelvaZa.Config.ClipboardDirectionMode.Isolated;
                checkBoxIsolateProcessNames.IsChecked = _configApp.Config.VirtualMachine.IsolateProcessNames;
                checkBoxIsolateNonSystemDrives.IsChecked = _configApp.Config.VirtualMachine.IsolateNonSystemDrives;
                checkBoxIsolateNetworkShares.IsChecked = _configApp.Config.VirtualMachine.IsolateNetworkShares;
                checkBoxIsolateDDE.IsChecked = _configApp.Config.VirtualMachine.IsolateDDE;

                _configApp.RefreshTitle();
            }
            finally
            {
                // Clearing the flag in finally means a throwing property read cannot leave the
                // page ignoring later user edits.
                _refreshing = false;
            }
        }

        /// <summary>
        /// Each keystroke writes the whole current text, so an emptied box stores an empty string.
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

        /// <summary>
        /// Opens the environment variable dialog on the active layer's collections and the global
        /// extended settings. The title is refreshed only when the dialog returns OK, and the using
        /// block disposes the form either way.
        /// </summary>
        private void ButtonEnv_Click(object sender, RoutedEventArgs e)
        {
            using (FormEnvironmentVariables form = new FormEnvironmentVariables(_configApp.ActiveLayer.EnvironmentVariables, _configApp.Config.EnvironmentVariableExGlobalSettings, _configApp.ActiveLayer.EnvironmentVariablesEx))
            {
                if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _configApp.RefreshTitle();
                }
            }
        }

        /// <summary>
        /// Works the same way as the environment dialog, but on the active layer's services. Any
        /// result other than OK skips the title refresh.
        /// </summary>
        private void ButtonServices_Click(object sender, RoutedEventArgs e)
        {
            using (FormServices form = new FormServices(_configApp.ActiveLayer.Services))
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

            // An indeterminate (null) check state counts as unchecked.
            var isChecked = checkBoxWipeSandbox.IsChecked.GetValueOrDefault(false);
            // The confirmation appears only when turning the option on. Turning it off writes
            // false with no prompt.
            if (isChecked && System.Windows.MessageBox.Show("Enabling this setting will increase container startup time. Do you want to continue?", CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // If the user answers anything but Yes, the box is unchecked again and
                // DeleteSandbox is not written on this path, so it keeps its earlier value.
                checkBoxWipeSandbox.IsChecked = false;
                return;
            }

            _configApp.Config.VirtualMachine.DeleteSandbox = isChecked;
            _configApp.RefreshTitle();
        }

        private void CheckBoxIsolateWindowClasses_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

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

            // Checked maps to Isolated and unchecked maps to Both. For example, a configuration
            // holding some third mode shows unchecked, and checking then unchecking the box stores
            // Both.
            _configApp.Config.Clipboard.DirectionMode = checkBoxIsolateClipboard.IsChecked.GetValueOrDefault(false) ? PelvaZa.Config.ClipboardDirectionMode.Isolated : PelvaZa.Config.ClipboardDirectionMode.Both;
            _configApp.RefreshTitle();
        }

        /// <summary>
        /// Like the other isolation handlers, this copies the check state, with null read as false,
        /// into its configuration flag.
        /// </summary>
        private void CheckBoxIsolateProcessNames_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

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
