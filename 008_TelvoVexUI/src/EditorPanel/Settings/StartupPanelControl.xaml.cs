using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Settings
{
    /// <summary>
    /// Interaction logic for StartupPanelControl.xaml
    /// </summary>
    public partial class StartupPanelControl : UserControl
    {
        /// <summary>
        /// The config being edited. Every handler writes straight into _configApp.Config.
        /// </summary>
        private IConfigApp _configApp;

        /// <summary>
        /// Set while RefreshSettings copies config into the controls. Setting a control fires its
        /// TextChanged, Checked or ValueChanged handler, and those handlers check this flag so that
        /// loading neither writes back into config nor calls RefreshSettings again.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Initializes a new instance of the <see cref="StartupPanelControl"/> class.
        /// </summary>
        public StartupPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;
        }

        /// <summary>
        /// Refreshes the settings.
        /// </summary>
        public void RefreshSettings()
        {
            // A handler triggered by this method's own control updates comes back in here and
            // returns.
            if (_refreshing) return;
            try
            {
                _refreshing = true;

                // splash.
                var splash = _configApp.Config.Splash;
                // DisplaySeconds of 0 means the windowed splash. Any other value means a timed
                // splash of that many seconds. In the windowed case the seconds box keeps whatever
                // value it held before.
                if (splash.DisplaySeconds == 0)
                {
                    radioButtonSplashTimed.IsChecked = false;
                    radioButtonWindowedSplash.IsChecked = true;
                }
                else
                {
                    radioButtonSplashTimed.IsChecked = true;
                    radioButtonWindowedSplash.IsChecked = false;
                    numericUpDownSeconds.Value = splash.DisplaySeconds;
                }
                // Besides enabling the seconds box, this writes DisplaySeconds back: the value
                // just loaded when timed, 0 when windowed.
                _UpdateRadioButtons();

                var c = splash.SplashTransparency;
                // Name is the known colour name, such as "Magenta", or an ARGB hex string for a
                // custom colour.
                textBoxColor.Text = c.Name;
                // Alpha is forced to 255 so the swatch shows the colour opaque, whatever alpha the
                // stored colour carries.
                textBoxColor.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, c.R, c.G, c.B));
                textBoxSplashScreen.Text = _configApp.Config.GetRelativePath(splash.SplashPath);

                // Only the last startup shim is shown and edited here. Earlier entries in the list
                // are left as they are.
                if (_HasDefaultShim())
                {
                    var shim = _GetDefaultShim();
                    textBoxShim.Text = _configApp.Config.GetRelativePath(shim.SourcePath);
                    textBoxOnInitParam.Text = shim.Parameter;
                    textBoxOnInitParam.IsEnabled = true;
                }
                else
                {
                    textBoxShim.Text = string.Empty;
                    textBoxOnInitParam.Text = string.Empty;
                    textBoxOnInitParam.IsEnabled = false;
                }

                // Shutdown shims follow the same rule: the last entry is the one shown.
                if (_configApp.Config.ShutdownShims.Count > 0)
                {
                    var shim = _configApp.Config.ShutdownShims[_configApp.Config.ShutdownShims.Count - 1];
                    textBoxShutdownShim.Text = _configApp.Config.GetRelativePath(shim.SourcePath);
                    textBoxOnShutdownParam.Text = shim.Parameter;
                    textBoxOnShutdownParam.IsEnabled = true;
                }
                else
                {
                    textBoxShutdownShim.Text = string.Empty;
                    textBoxOnShutdownParam.Text = string.Empty;
                    textBoxOnShutdownParam.IsEnabled = false;
                }


                // The preview loads the file named by this path, so Preview is offered only when a
                // path is set.
                if (String.IsNullOrEmpty(splash.SplashPath))
                {
                    buttonSplashPreview.IsEnabled = false;
                }
                else
                {
                    buttonSplashPreview.IsEnabled = true;
                }

                // scripts.
                textBoxStartupScript.Text = _configApp.Config.Scripts.StartupScriptPath;
                textBoxShutdownScript.Text = _configApp.Config.Scripts.ShutdownScriptPath;
                allowExitFromScript.IsChecked = _configApp.Config.Scripts.ExitOnNonZeroReturnValue;
                runScriptAsAdmin.IsChecked = _configApp.Config.Scripts.RunAsAdmin;

                _configApp.RefreshTitle();
            }
            finally
            {
                // This sits in finally so an exception while loading cannot leave the flag set,
                // which would make every guarded handler ignore user input.
                _refreshing = false;
            }
        }

        /// <summary>
        /// Updates the radio buttons.
        /// </summary>
        private void _UpdateRadioButtons()
        {
            // This stores DisplaySeconds from the selected mode, not only the enabled state. An
            // empty seconds box counts as 0, so choosing timed with no value stores 0, which the
            // next RefreshSettings shows as windowed.
            if (radioButtonSplashTimed.IsChecked == true)
            {
                numericUpDownSeconds.IsEnabled = true;
                _configApp.Config.Splash.DisplaySeconds = numericUpDownSeconds.Value.GetValueOrDefault(0);
            }
            else
            {
                numericUpDownSeconds.IsEnabled = false;
                _configApp.Config.Splash.DisplaySeconds = 0;
            }
        }

        /// <summary>
        /// Determines whether the config has a default shim.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance has default shim; otherwise, <c>false</c>.
        /// </returns>
        private bool _HasDefaultShim()
        {
            return _configApp.Config.StartupShims.Count > 0;
        }

        /// <summary>
        /// Gets the default shim.
        /// </summary>
        /// <returns></returns>
        private Shim _GetDefaultShim()
        {
            // Callers check _HasDefaultShim first. This throws if StartupShims is empty.
            if (!_HasDefaultShim()) throw new Exception("Can't get a default shim if no default shim exists");

            // The default shim is the last entry of StartupShims.
            return _configApp.Config.StartupShims[_configApp.Config.StartupShims.Count - 1];
        }

        /// <summary>
        /// Handles the Click event of the buttonSelectSplashScreen control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonSelectSplashScreen_Click(object sender, RoutedEventArgs e)
        {
            // The current splash path is the dialog's starting selection. An empty result means
            // the dialog was cancelled, and config stays unchanged.
            var result = Interop.FileDialogs.OpenFile.Invoke(null, null, Messages.SplashImageFilter, _configApp.Config.Splash.SplashPath);
            if (String.IsNullOrEmpty(result)) return;

            _configApp.Config.Splash.SplashPath = result;
            RefreshSettings();
        }

        /// <summary>
        /// Handles the Click event of the ButtonResetSplashScreen control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonResetSplashScreen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty path means no splash image, and the refresh disables Preview.
            _configApp.Config.Splash.SplashPath = string.Empty;
            RefreshSettings();
        }

        /// <summary>
        /// Handles the Click event of the ButtonSelectTransparencyKey control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonSelectTransparencyKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A WinForms dialog is used because the config stores a System.Drawing.Color. The
            // using block disposes the dialog. Config changes only when the user presses OK.
            using (var colorDlg = new System.Windows.Forms.ColorDialog())
            {
                colorDlg.Color = _configApp.Config.Splash.SplashTransparency;
                colorDlg.AnyColor = true;
                if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _configApp.Config.Splash.SplashTransparency = colorDlg.Color;
                    RefreshSettings();
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the ButtonResetTransparencyKey control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonResetTransparencyKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reset restores Magenta.
            _configApp.Config.Splash.SplashTransparency = System.Drawing.Color.Magenta;
            RefreshSettings();
        }

        /// <summary>
        /// Handles the Click event of the ButtonSplashPreview control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonSplashPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to load the image, such as a missing or unreadable file, lands in
                // the catch below and is shown as an error dialog instead of leaving the click
                // handler.
                using (var formImage = new FormImageOnly())
                {
                    formImage.Image = new System.Drawing.Bitmap(_configApp.Config.Splash.SplashPath);
                    formImage.TransparencyKey = _configApp.Config.Splash.SplashTransparency;
                    formImage.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                ErrorDialog.ShowPrefix(WindowUtil.GetCurrentWin32Window(), Messages.ImagePreviewErrorPrefix, ex, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Handles the Checked event of the RadioButtonDisplaySplash control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void RadioButtonDisplaySplash_Checked(object sender, RoutedEventArgs e)
        {
            // Both mode buttons share this handler. Checked fires only for the button that becomes
            // checked.
            if (_refreshing) return;
            // This runs before the question below, so choosing windowed has already stored
            // DisplaySeconds = 0.
            _UpdateRadioButtons();

            if (radioButtonWindowedSplash.IsChecked == true)
            {
                // Windowed splash needs ExeOptimization. The user is asked to turn it on, and Yes
                // is the default answer.
                if (_configApp.Config.VirtualMachine.ExeOptimization == false)
                {
                    if (MessageBox.Show(TelvoVex.UI.Resources.SplashChangesQuestion,
                    CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                    {
                        // Accepting also moves the working directory option to the startup file location.
                        // RefreshGuiState lets the rest of the GUI show both changes.
                        _configApp.Config.VirtualMachine.ExeOptimization = true;
                        _configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.StartupFileDirectory;
                        _configApp.RefreshGuiState();
                    }
                    else
                    {
                        // Declining switches back to timed. That re-enters this handler while not
                        // refreshing, so _UpdateRadioButtons restores DisplaySeconds from the
                        // seconds box.
                        radioButtonSplashTimed.IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the ValueChanged event of the numericUpDownSeconds control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{Object}"/> instance containing the event data.</param>
        private void NumericUpDownSeconds_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_refreshing) return;
            // A cleared box stores 0, which the next RefreshSettings reads as windowed even though
            // the timed button is checked.
            _configApp.Config.Splash.DisplaySeconds = numericUpDownSeconds.Value.GetValueOrDefault(0);
        }

        /// <summary>
        /// Handles the TextChanged event of the TextBoxStartupScript control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs"/> instance containing the event data.</param>
        private void TextBoxStartupScript_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing) return;
            // The path is stored on every keystroke without checks. Validation runs only when
            // focus leaves the box.
            _configApp.Config.Scripts.StartupScriptPath = textBoxStartupScript.Text;
        }

        /// <summary>
        /// Handles the PreviewLostKeyboardFocus event of the TextBoxStartupScript control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="KeyboardFocusChangedEventArgs"/> instance containing the event data.</param>
        private void TextBoxStartupScript_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!_DoValidateScriptPath(textBoxStartupScript))
            {
                // Handling the preview event cancels the focus change, so focus stays in the box
                // until the path passes or is cleared.
                e.Handled = true;
                return;
            }

            _configApp.RefreshTitle();
        }

        /// <summary>
        /// Handles the TextChanged event of the TextBoxShutdownScript control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs"/> instance containing the event data.</param>
        private void TextBoxShutdownScript_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing) return;
            // Like the startup script, the path is stored unchecked until focus leaves the box.
            _configApp.Config.Scripts.ShutdownScriptPath = textBoxShutdownScript.Text;
        }

        /// <summary>
        /// Handles the PreviewLostKeyboardFocus event of the TextBoxShutdownScript control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="KeyboardFocusChangedEventArgs"/> instance containing the event data.</param>
        private void TextBoxShutdownScript_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!_DoValidateScriptPath(textBoxShutdownScript))
            {
                e.Handled = true;
                return;
            }

            _configApp.RefreshTitle();
        }

        /// <summary>
        /// Does the validate script path.
        /// </summary>
        /// <param name="textbox">The textbox.</param>
        /// <returns></returns>
        private bool _DoValidateScriptPath(TextBox textbox)
        {
            // Whitespace is trimmed before quotes, so `  "C:\a b.cmd"  ` becomes `C:\a b.cmd`.
            // Whitespace inside the quotes stays.
            var path = textbox.Text.Trim().Trim(new []{'"'});
            // Writing the text back fires TextChanged, so config receives the trimmed path.
            textbox.Text = path;

            string msg = null;
            // An empty path is accepted and means no script.
            if (!String.IsNullOrEmpty(path))
            {
                // A path starting with % skips every check below and is accepted as typed.
                if (!path.StartsWith("%"))
                {
                    if (path.StartsWith("@"))
                    {
                        msg =
                            "The script path is invalid. Cannot use path root tokens. Use environment variables instead.";
                    }
                    else if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    {
                        msg = "The script path contains invalid characters";
                    }
                    else if (!Path.IsPathRooted(path))
                    {
                        msg = "The script path is invalid. It must be an absolute path.";
                    }
                }
            }

            if (!String.IsNullOrEmpty(msg))
            {
                MessageBox.Show(msg, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Error);
                // The text is selected so the user can retype it straight away.
                textbox.SelectAll();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles the Checked event of the AllowExitFromScript control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void AllowExitFromScript_Checked(object sender, RoutedEventArgs e)
        {
            // XAML wires this to both Checked and Unchecked. It has no _refreshing check, so
            // RefreshSettings setting the box also lands here and stores the value it just read. A
            // null three-state value counts as false.
            _configApp.Config.Scripts.ExitOnNonZeroReturnValue = allowExitFromScript.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        /// <summary>
        /// Handles the Checked event of the RunScriptAsAdmin control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void RunScriptAsAdmin_Checked(object sender, RoutedEventArgs e)
        {
            // Follows the same pattern as AllowExitFromScript_Checked, including running during
            // RefreshSettings.
            _configApp.Config.Scripts.RunAsAdmin = runScriptAsAdmin.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        /// <summary>
        /// Handles the Click event of the ButtonShimDll control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonShimDll_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens with no initial file. An empty result means it was cancelled.
            var result = Interop.FileDialogs.OpenFile.Invoke(null, null, Messages.ShimDllFilter, null);
            if (String.IsNullOrEmpty(result)) return;

            // replace a default shim?
            if (_HasDefaultShim())
            {
                // Replacing keeps the existing shim's Parameter. Only the path and the
                // architecture, read from the chosen file, change.
                var shim = _GetDefaultShim();
                shim.SourcePath = result;
                shim.Architecture = Shim.GetArchitectureOfShim(result);
            }
            // or add a new one?
            else
            {
                // A new shim starts with an empty parameter.
                _configApp.Config.StartupShims.Add(result, String.Empty, Shim.GetArchitectureOfShim(result), Shim.ShimType.User);
            }

            RefreshSettings();
        }

        /// <summary>
        /// Handles the Click event of the ButtonResetShim control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonResetShim_Click(object sender, RoutedEventArgs e)
        {
            // This clears every startup shim, not only the last one shown.
            _configApp.Config.StartupShims.Clear();
            RefreshSettings();
        }

        /// <summary>
        /// Handles the TextChanged event of the TextBoxOnInitParam control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs"/> instance containing the event data.</param>
        private void TextBoxOnInitParam_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing) return;
            // With no shim the parameter box is disabled, and nothing is stored.
            if (_HasDefaultShim())
            {
                var shim = _GetDefaultShim();
                shim.Parameter = textBoxOnInitParam.Text;
            }
            // RefreshSettings reloads the whole panel. The _refreshing guard stops the box's own
            // update from looping back into this handler.
            RefreshSettings();
        }

        /// <summary>
        /// Handles the Click event of the ButtonShutdownShimDll control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonShutdownShimDll_Click(object sender, RoutedEventArgs e)
        {
            var result = Interop.FileDialogs.OpenFile.Invoke(null, null, Messages.ShimDllFilter, null);
            if (String.IsNullOrEmpty(result)) return;

            // replace a default shim?
            if (_configApp.Config.ShutdownShims.Count > 0)
            {
                var shim = _configApp.Config.ShutdownShims[_configApp.Config.ShutdownShims.Count - 1];
                shim.SourcePath = result;
                shim.Architecture = Shim.GetArchitectureOfShim(result);
            }
            // or add a new one?
            else
            {
                _configApp.Config.ShutdownShims.Add(result, String.Empty, Shim.GetArchitectureOfShim(result), Shim.ShimType.User);
            }

            RefreshSettings();
        }

        /// <summary>
        /// Handles the Click event of the ButtonResetShutdownShim control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonResetShutdownShim_Click(object sender, RoutedEventArgs e)
        {
            // This clears every shutdown shim, not only the last one shown.
            _configApp.Config.ShutdownShims.Clear();
            RefreshSettings();
        }

        /// <summary>
        /// Handles the TextChanged event of the TextBoxOnShutdownParam control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs"/> instance containing the event data.</param>
        private void TextBoxOnShutdownParam_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing) return;
            if (_configApp.Config.ShutdownShims.Count > 0)
            {
                var shim = _configApp.Config.ShutdownShims[_configApp.Config.ShutdownShims.Count - 1];
                shim.Parameter = textBoxOnShutdownParam.Text;
            }
            RefreshSettings();
        }
    }
}
