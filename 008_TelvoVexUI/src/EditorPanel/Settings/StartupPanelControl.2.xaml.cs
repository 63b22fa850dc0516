/*
 * Binds the startup part of the config to the panel's controls: splash screen, startup and
 * shutdown shims, and startup and shutdown scripts. RefreshSettings copies config values into the
 * controls while _refreshing is set, so change handlers that check the flag skip writing
 * half-filled values back. Otherwise, handlers write the control's value into the config and
 * mostly call RefreshSettings again to bring every control back in line. Only the last entry of
 * StartupShims and ShutdownShims is shown and edited. Splash mode is stored in DisplaySeconds:
 * zero means a windowed splash, and any other value means a timed splash of that many seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.UI.Interop.FileDialogs;
using ColorDialog = System.Windows.Forms.ColorDialog;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;

namespace TelvoVex.UI.EditorPanel.Settings
{
  /// <summary>
  /// Interaction logic for StartupPanelControl.xaml
  /// </summary>
  public partial class StartupPanelControl : System.Windows.Controls.UserControl
  {
    private IConfigApp _configApp;
    /// <summary>
    /// True only while RefreshSettings fills the controls; guards against re-entry and against
    /// handlers echoing values back during the fill.
    /// </summary>
    private Boolean _refreshing;

    public StartupPanelControl(IConfigApp configApp)
    {
      InitializeComponent();

      _configApp = configApp;
    }

    public void RefreshSettings()
    {
      // Returns at once on a re-entrant call, such as one from a TextChanged handler raised while
      // a text box is being set.
      if (_refreshing)
        return;

      try {
        _refreshing = true;

        // For example, DisplaySeconds 0 checks the windowed button, while 5 checks the timed
        // button and puts 5 in the spinner.
        if (_configApp.Config.Splash.DisplaySeconds == 0) {
          radioButtonSplashTimed.IsChecked   = false;
          radioButtonWindowedSplash.IsChecked = true;
        }
        else {
          radioButtonSplashTimed.IsChecked   = true;
          radioButtonWindowedSplash.IsChecked = false;
          numericUpDownSeconds.Value          = _configApp.Config.Splash.DisplaySeconds;
        }

        // Called without a _refreshing check, so it writes DisplaySeconds back from the controls:
        // 0 in windowed mode, the spinner value in timed mode.
        _UpdateRadioButtons();

        Color splashTransparency = _configApp.Config.Splash.SplashTransparency;
        textBoxColor.Text       = splashTransparency.Name;
        // Alpha is forced to 255 so the box shows the key colour opaque, whatever alpha the stored
        // colour has.
        textBoxColor.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, splashTransparency.R, splashTransparency.G, splashTransparency.B));

        textBoxSplashScreen.Text = _configApp.Config.GetRelativePath(_configApp.Config.Splash.SplashPath);

        // With no startup shim, the parameter box is cleared and disabled, because there is no
        // entry to hold a parameter.
        if (_HasDefaultShim()) {
          var shim = _GetDefaultShim();
          textBoxShim.Text               = _configApp.Config.GetRelativePath(shim.SourcePath);
          textBoxOnInitParam.Text        = shim.Parameter;
          textBoxOnInitParam.IsEnabled   = true;
        }
        else {
          textBoxShim.Text             = String.Empty;
          textBoxOnInitParam.Text      = String.Empty;
          textBoxOnInitParam.IsEnabled = false;
        }

        if (_configApp.Config.ShutdownShims.Count > 0) {
          var shim = _configApp.Config.ShutdownShims[_configApp.Config.ShutdownShims.Count - 1];
          textBoxShutdownShim.Text             = _configApp.Config.GetRelativePath(shim.SourcePath);
          textBoxOnShutdownParam.Text          = shim.Parameter;
          textBoxOnShutdownParam.IsEnabled     = true;
        }
        else {
          textBoxShutdownShim.Text             = String.Empty;
          textBoxOnShutdownParam.Text          = String.Empty;
          textBoxOnShutdownParam.IsEnabled     = false;
        }


        // Preview is only possible when a splash path is set; an empty path disables it.
        if (String.IsNullOrEmpty(_configApp.Config.Splash.SplashPath))
          buttonSplashPreview.IsEnabled = false;
        else
          buttonSplashPreview.IsEnabled = true;

        textBoxStartupScript.Text        = _configApp.Config.Scripts.StartupScriptPath;
        textBoxShutdownScript.Text       = _configApp.Config.Scripts.ShutdownScriptPath;
        allowExitFromScript.IsChecked     = _configApp.Config.Scripts.ExitOnNonZeroReturnValue;
        runScriptAsAdmin.IsChecked        = _configApp.Config.Scripts.RunAsAdmin;

        _configApp.RefreshTitle();
      }
      finally {
        _refreshing = false;
      }
    }

    private void _UpdateRadioButtons()
    {
      if (radioButtonSplashTimed.IsChecked.GetValueOrDefault(false)) {
        numericUpDownSeconds.IsEnabled                = true;
        // An empty spinner gives 0, which the next refresh reads as windowed mode.
        _configApp.Config.Splash.DisplaySeconds        = numericUpDownSeconds.Value.GetValueOrDefault(0);
      }
      else {
        numericUpDownSeconds.IsEnabled                = false;
        _configApp.Config.Splash.DisplaySeconds        = 0;
      }
    }

    private Boolean _HasDefaultShim()
    {
      return _configApp.Config.StartupShims.Count > 0;
    }

    private PelvaZa.Config.Shim _GetDefaultShim()
    {
      // Callers check _HasDefaultShim first, so this only fires if the list is empty.
      if (!_HasDefaultShim())
        throw new Exception("Can't get a default shim if no default shim exists");

      return _configApp.Config.StartupShims[_configApp.Config.StartupShims.Count - 1];
    }

    private void ButtonSelectSplashScreen_Click(Object sender, RoutedEventArgs e)
    {
      // The current splash path is passed as the starting file; a cancelled or empty result leaves
      // the config untouched.
      String pathToFile = OpenFile.Invoke(null, null, Messages.SplashImageFilter, _configApp.Config.Splash.SplashPath);

      if (String.IsNullOrEmpty(pathToFile))
        return;

      _configApp.Config.Splash.SplashPath = pathToFile;
      RefreshSettings();
    }

    private void ButtonResetSplashScreen_Click(Object sender, RoutedEventArgs e)
    {
      _configApp.Config.Splash.SplashPath = String.Empty;
      RefreshSettings();
    }

    private void ButtonSelectTransparencyKey_Click(Object sender, RoutedEventArgs e)
    {
      using (var colorDialog = new ColorDialog()) {
        colorDialog.Color    = _configApp.Config.Splash.SplashTransparency;
        colorDialog.AnyColor = true;

        if (colorDialog.ShowDialog() == DialogResult.OK) {
          _configApp.Config.Splash.SplashTransparency = colorDialog.Color;
          RefreshSettings();
        }
      }
    }

    private void ButtonResetTransparencyKey_Click(Object sender, RoutedEventArgs e)
    {
      _configApp.Config.Splash.SplashTransparency = Color.Magenta;
      RefreshSettings();
    }

    private void ButtonSplashPreview_Click(Object sender, RoutedEventArgs e)
    {
      try {
        // Loading the image and showing the dialog share one catch, so a missing file or bad image
        // becomes an error dialog instead of an exception.
        using (var previewDialog = new FormImageOnly()) {
          previewDialog.Image           = new Bitmap(_configApp.Config.Splash.SplashPath);
          previewDialog.TransparencyKey = _configApp.Config.Splash.SplashTransparency;
          previewDialog.ShowDialog();
        }
      }
      catch (Exception error) {
        ErrorDialog.ShowPrefix(WindowUtil.GetCurrentWin32Window(), Messages.ImagePreviewErrorPrefix, error, MessageBoxIcon.Hand);
      }
    }

    private void RadioButtonDisplaySplash_Checked(Object sender, RoutedEventArgs e)
    {
      if (_refreshing)
        return;

      _UpdateRadioButtons();

      // Choosing windowed mode while ExeOptimization is off asks for confirmation. Yes turns
      // ExeOptimization on, sets the working directory to the application option and refreshes the
      // GUI state. No re-checks the timed button.
      if (radioButtonWindowedSplash.IsChecked.GetValueOrDefault(false) && !_configApp.Config.VirtualMachine.ExeOptimization) {
        MessageBoxResult result = MessageBox.Show(UI.Resources.SplashChangesQuestion, CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);

        if (result == MessageBoxResult.Yes) {
          _configApp.Config.VirtualMachine.ExeOptimization        = true;
          _configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.Application;
          _configApp.RefreshGuiState();
        }
        else
          radioButtonSplashTimed.IsChecked = true;
      }
    }

    private void NumericUpDownSeconds_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      if (_refreshing)
        return;

      _configApp.Config.Splash.DisplaySeconds        = numericUpDownSeconds.Value.GetValueOrDefault(0);
    }

    private void TextBoxStartupScript_TextChanged(Object sender, TextChangedEventArgs e)
    {
      if (_refreshing)
        return;

      _configApp.Config.Scripts.StartupScriptPath = textBoxStartupScript.Text;
    }

    /// <summary>
    /// Marking the event handled when the path is invalid keeps keyboard focus in the box.
    /// TextChanged has already stored the raw text, and the trimmed text written back by validation
    /// stores again through TextChanged.
    /// </summary>
    private void TextBoxStartupScript_PreviewLostKeyboardFocus(Object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
      if (!_DoValidateScriptPath(textBoxStartupScript)) {
        e.Handled = true;
        return;
      }

      _configApp.RefreshTitle();
    }

    private void TextBoxShutdownScript_TextChanged(Object sender, TextChangedEventArgs e)
    {
      if (_refreshing)
        return;

      _configApp.Config.Scripts.ShutdownScriptPath = textBoxShutdownScript.Text;
    }

    private void TextBoxShutdownScript_PreviewLostKeyboardFocus(Object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
      if (!_DoValidateScriptPath(textBoxShutdownScript)) {
        e.Handled = true;
        return;
      }

      _configApp.RefreshTitle();
    }

    private Boolean _DoValidateScriptPath(TextBox textbox)
    {
      // Surrounding spaces and quotes are stripped, so `  "C:\s.cmd"  ` becomes `C:\s.cmd`. Empty
      // values and values starting with % skip every check, so environment-variable paths pass. A
      // value starting with @ is rejected, as is one with invalid characters or a relative path
      // such as `scripts\run.cmd`.
      String value = textbox.Text.Trim().Trim('"');
      textbox.Text = value;

      String error = null;

      if (!String.IsNullOrEmpty(value) && !value.StartsWith("%")) {
        if (value.StartsWith("@"))
          error = "The script path is invalid. Cannot use path root tokens. Use environment variables instead.";
        else if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
          error = "The script path contains invalid characters";
        else if (!Path.IsPathRooted(value))
          error = "The script path is invalid. It must be an absolute path.";
      }

      if (!String.IsNullOrEmpty(error)) {
        MessageBox.Show(error, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Hand);
        textbox.SelectAll();
        return false;
      }

      return true;
    }

    private void AllowExitFromScript_Checked(Object sender, RoutedEventArgs e)
    {
      _configApp.Config.Scripts.ExitOnNonZeroReturnValue = allowExitFromScript.IsChecked.GetValueOrDefault(false);
      _configApp.RefreshTitle();
    }

    private void RunScriptAsAdmin_Checked(Object sender, RoutedEventArgs e)
    {
      _configApp.Config.Scripts.RunAsAdmin = runScriptAsAdmin.IsChecked.GetValueOrDefault(false);
      _configApp.RefreshTitle();
    }

    private void ButtonShimDll_Click(Object sender, RoutedEventArgs e)
    {
      String pathToFile = OpenFile.Invoke(null, null, Messages.ShimDllFilter, null);

      if (String.IsNullOrEmpty(pathToFile))
        return;

      // Replacing the file keeps the existing shim's Parameter and updates only its path and
      // architecture. With no shim yet, a new one is added with an empty parameter.
      if (_HasDefaultShim()) {
        var shim = _GetDefaultShim();
        shim.SourcePath = pathToFile;
        shim.ShimArchitecure = PelvaZa.Config.Shim.GetArchitectureOfShim(pathToFile);
      }
      else
        _configApp.Config.StartupShims.Add(pathToFile, String.Empty, PelvaZa.Config.Shim.GetArchitectureOfShim(pathToFile));

      RefreshSettings();
    }

    private void ButtonResetShim_Click(Object sender, RoutedEventArgs e)
    {
      // Clears every startup shim, not only the last one shown.
      _configApp.Config.StartupShims.Clear();
      RefreshSettings();
    }

    private void TextBoxOnInitParam_TextChanged(Object sender, TextChangedEventArgs e)
    {
      if (_refreshing)
        return;
      
      if (_HasDefaultShim())
        _GetDefaultShim().Parameter = textBoxOnInitParam.Text;

      // Runs a full refresh on each keystroke; the text box gets the same text back, and the title
      // is refreshed.
      RefreshSettings();
    }

    private void ButtonShutdownShimDll_Click(Object sender, RoutedEventArgs e)
    {
      String pathToFile = OpenFile.Invoke(null, null, Messages.ShimDllFilter, null);

      if (String.IsNullOrEmpty(pathToFile))
        return;

      // Mirrors the startup shim logic: it replaces the last shutdown shim's path and
      // architecture, or adds one with an empty parameter.
      if (_configApp.Config.ShutdownShims.Count > 0) {
        var shim = _configApp.Config.ShutdownShims[_configApp.Config.ShutdownShims.Count - 1];
        shim.SourcePath      = pathToFile;
        shim.ShimArchitecure = PelvaZa.Config.Shim.GetArchitectureOfShim(pathToFile);
      }
      else
        _configApp.Config.ShutdownShims.Add(pathToFile, String.Empty, PelvaZa.Config.Shim.GetArchitectureOfShim(pathToFile));

      RefreshSettings();
    }

    private void ButtonResetShutdownShim_Click(Object sender, RoutedEventArgs e)
    {
      _configApp.Config.ShutdownShims.Clear();
      RefreshSettings();
    }

    private void TextBoxOnShutdownParam_TextChanged(Object sender, TextChangedEventArgs e)
    {
      if (_refreshing)
        return;

      // Without a shutdown shim, the typed text is dropped, and the refresh clears the box.
      if (_configApp.Config.ShutdownShims.Count > 0)
        _configApp.Config.ShutdownShims[_configApp.Config.ShutdownShims.Count - 1].Parameter = textBoxOnShutdownParam.Text;

      RefreshSettings();
    }
  }
}
