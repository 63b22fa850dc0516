/*
 * A WPF panel that shows the MSI settings held in the shared config and writes each edit back to
 * it. Text boxes are cleaned as the user types, and product name, version and company together
 * fill in a default application folder. Build checks that the main output file exists, asks for an
 * MSI path if none is set, and then runs the packager on a background delegate while a modal
 * progress dialog is shown. RefreshSettings raises the `_refreshing` flag so that the change
 * handlers set off by its own assignments do not write back to the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using PelvaZa.Config;
using TelvoVex.UI.Interop;
using System.Windows.Controls;
using Braretro.Common.Utility;
using Braretro.Common.Shared;
using TelvoVex.Common.Msi;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop
{
	public partial class MsiBuildPanelControl : UserControl
	{
		private IConfigApp _configApp;
		/// <summary>
		/// True only while RefreshSettings copies config values into the controls; every change
		/// handler returns early while it is set.
		/// </summary>
		private bool _refreshing = false;

		public MsiBuildPanelControl(IConfigApp configApp)
		{
			InitializeComponent();
			_configApp = configApp;
		}

		public void RefreshSettings()
		{
			// The flag is cleared in finally, so a throwing config getter cannot leave the
			// handlers disabled.
			_refreshing = true;
			try
			{
				textLocation.Text = _configApp.Config.GetRelativePath(_configApp.Config.Msi.OutputMsiPath);
				textProductName.Text = _configApp.Config.Msi.ProductName;
				textProductVersion.Text = _configApp.Config.Msi.ProductVersion;
				textCompanyName.Text = _configApp.Config.Msi.Manufacturer;
				checkBuildMsi.IsChecked = _configApp.Config.Msi.AutoBuild;
				// The checkbox shows the inverse of IsolatePerUser: checked means install for all
				// users.
				checkAllUsersInstall.IsChecked = !_configApp.Config.Msi.IsolatePerUser;
				textAppFolder.Text = _configApp.Config.Msi.ApplicationFolder;
				radioUpgrade.IsChecked = _configApp.Config.Msi.UpgradePreviousVersion;
				// Both radio buttons are set, so the pair always matches the stored flag.
				radioSideBySide.IsChecked = !_configApp.Config.Msi.UpgradePreviousVersion;
			}
			finally
			{
				_refreshing = false;
			}
			// Runs after the flag is cleared, so the base-folder label and the Build button
			// reflect the values just loaded.
			_SetBaseAppDirLocation();
			_UpdateButtonStates();
		}

		private void _UpdateButtonStates()
		{
			// CanBuild comes from the config. The tooltip names whichever of four fields are
			// empty; for example, a blank product name and manufacturer give "You must specify the
			// following fields: product name, product manufacturer". If none of the four is empty,
			// the tooltip stays null.
			buttonBuild.IsEnabled = _configApp.Config.Msi.CanBuild;

			// If the button isn't enabled, we tell them why.
			buttonBuild.ToolTip = null;
			if (!buttonBuild.IsEnabled)
			{
				var items = new List<string>();
				if (string.IsNullOrEmpty(_configApp.Config.CalculatedOutputFilePath))
				{
					items.Add("output file");
				}
				if (string.IsNullOrEmpty(_configApp.Config.Msi.ProductName))
				{
					items.Add("product name");
				}
				if (string.IsNullOrEmpty(_configApp.Config.Msi.ProductVersion))
				{
					items.Add("product version");
				}
				if (string.IsNullOrEmpty(_configApp.Config.Msi.Manufacturer))
				{
					items.Add("product manufacturer");
				}
				if (items.Count > 0)
				{
					buttonBuild.ToolTip = "You must specify the following fields: " + string.Join(", ", items);
				}
			}
		}

		private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
		{
			// An empty result means the dialog was cancelled and the stored path is left
			// unchanged.
			var path = FileDialogs.SaveFile.Invoke(null, null, TelvoVex.UI.Resources.SetupFilesFilter, BuildUI.GetFileDialogInitialDirectory(_configApp.Config));
			if (!string.IsNullOrEmpty(path))
			{
				_configApp.Config.Msi.OutputMsiPath = path;
				_configApp.RefreshGuiState();
			}
		}

		private void ButtonClear_Click(object sender, RoutedEventArgs e)
		{
			// With an empty path, the next Build click prompts for a location.
			_configApp.Config.Msi.OutputMsiPath = string.Empty;
			_configApp.RefreshGuiState();
		}

		private void CheckBuildMsi_CheckChanged(object sender, RoutedEventArgs e)
		{
			if (_refreshing) return;

			// A null (indeterminate) checkbox state counts as unchecked.
			_configApp.Config.Msi.AutoBuild = checkBuildMsi.IsChecked.GetValueOrDefault(false);
			_configApp.RefreshTitle();
		}

		private void ButtonBuild_Click(object sender, RoutedEventArgs e)
		{
			// Check for specified output file
			if (!File.Exists(_configApp.Config.CalculatedOutputFilePath))
			{
				// The MSI packages the main output file, so the build stops here if that file is
				// not on disk.
				MessageBox.Show(Messages.MSIBuildPrerequisites, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			// Prompt for output MSI file location if not already specified
			if (string.IsNullOrEmpty(_configApp.Config.Msi.OutputMsiPath))
			{
				// If this dialog is cancelled the path stays empty and the build step below is
				// skipped.
				var path = FileDialogs.SaveFile.Invoke(null, null, TelvoVex.UI.Resources.SetupFilesFilter, BuildUI.GetFileDialogInitialDirectory(_configApp.Config));
				if (!string.IsNullOrEmpty(path))
				{
					_configApp.Config.Msi.OutputMsiPath = path;
					_configApp.RefreshGuiState();
				}
			}

			// If we have the output path, let's build the MSI
			if (!string.IsNullOrEmpty(_configApp.Config.Msi.OutputMsiPath))
			{
				var win32Window = WindowUtil.GetCurrentWin32Window();
				try
				{
					var status = new Braretro.Common.Utility.Progress();
					// Packages the MSI and then ends the progress object.
					Action action = () => 
					{
						MsiBuilder.Package(_configApp.Config, status);
						status.End();
					};
					IAsyncResult result = null;
					using (var progressDialog = new FormProgress(status, false))
					{
						// The completion sound plays only when the persisted PlaySound setting is
						// true, which is the default when it is unset.
						if (Persistence.GetBool("PlaySound", true))
						{
							progressDialog.CompletionSound = "Desk Bell.wav";
						}
						// The delegate runs in the background while the dialog is shown modally
						// over the current window.
						result = action.BeginInvoke(null, null);
						progressDialog.AsyncResult = result;
						progressDialog.ShowDialog(win32Window);
					}
					// EndInvoke rethrows any exception raised by Package, and the catch below
					// reports it with the MSI error prefix.
					action.EndInvoke(result);
				}
				catch (Exception exc)
				{
					ErrorDialog.ShowPrefix(win32Window, TelvoVex.UI.Resources.MsiErrorPrefix, exc, System.Windows.Forms.MessageBoxIcon.Hand);
				}
			}
		}

		/// <summary>
		/// Includes both slash characters, so _CleanFilename removes folder separators; _CleanPath
		/// lets the backslash back in.
		/// </summary>
		private static readonly HashSet<char> _invalidFilenameChars = new HashSet<char>(Path.GetInvalidFileNameChars());

		private void TextProductName_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_refreshing) return;

			// When quotes were stripped, setting the text raises TextChanged again, and that
			// second pass, with clean text, stores the value.
			if (!_RemoveSingleQuotes(textProductName))
			{
				_configApp.Config.Msi.ProductName = textProductName.Text;
				_configApp.RefreshTitle();
				_UpdateButtonStates();
				_UpdateApplicationFolder();
			}
		}

		/// <summary>
		/// Version text may contain only digits and dots.
		/// </summary>
		private static readonly HashSet<char> _validChars = new HashSet<char> { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.' };

		private void TextProductVersion_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_refreshing) return;

			// A new ProductCode is generated only when the cleaned text differs from the stored
			// version.
			if (!_ValidateVersion(textProductVersion))
			{
				// If we actually change anything, let's update the product code which
				// is used for upgrades.
				if (_configApp.Config.Msi.ProductVersion != textProductVersion.Text)
				{
					_configApp.Config.Msi.ProductVersion = textProductVersion.Text;

					// The product code needs to be changed when a major version change occurs.
					// In TelvoVex, we change it on each version change.
					_configApp.Config.Msi.ProductCode = Guid.NewGuid();
					_configApp.RefreshTitle();
				}
				_UpdateButtonStates();
				_UpdateApplicationFolder();
			}
		}

		private void TextCompanyName_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_refreshing) return;

			if (!_RemoveSingleQuotes(textCompanyName))
			{
				_configApp.Config.Msi.Manufacturer = textCompanyName.Text;
				_configApp.RefreshTitle();
				_UpdateButtonStates();
				_UpdateApplicationFolder();
			}
		}

		/// <summary>
		/// Example: company "My:Co" and product "Tool" clean to "MyCo" and "Tool". A non-empty
		/// version is then merged in through the folder-format resource, and Path.Combine joins the
		/// two as "MyCo\…". Setting textAppFolder.Text raises TextAppFolder_TextChanged, which
		/// stores the result.
		/// </summary>
		private void _UpdateApplicationFolder()
		{
			// If we change the product name or company name, we update the
			// app folder by default.  No biggie if the user changes it later.
			// Basically, trigger the change...
			var companyFolder = _CleanFilename(textCompanyName.Text);
			var productFolder = _CleanFilename(textProductName.Text);

			// If we have a product version, let's append it to the folder name
			if (!string.IsNullOrEmpty(textProductVersion.Text))
			{
				productFolder = string.Format(TelvoVex.UI.Resources.MsiProductNameFolderFormat, productFolder, textProductVersion.Text);
			}

			// If only one part is non-empty it is used alone; if both are empty the folder becomes
			// empty.
			if (string.IsNullOrEmpty(companyFolder))
			{
				textAppFolder.Text = productFolder;
			}
			else if (string.IsNullOrEmpty(productFolder))
			{
				textAppFolder.Text = companyFolder;
			}
			else
			{
				textAppFolder.Text = Path.Combine(companyFolder, productFolder);
			}
		}

		private static string _CleanFilename(string sFilename)
		{
			var sb = new StringBuilder();
			foreach (var c in sFilename)
			{
				if (!_invalidFilenameChars.Contains(c))
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns true when the text was rewritten and false when nothing needed removing.
		/// Example: "ab'c" with the caret at 4 becomes "abc" with the caret at 3.
		/// </summary>
		private static bool _RemoveSingleQuotes(TextBox textBox)
		{
			var sModified = textBox.Text.Replace("'", string.Empty);

			// If changed, update the text box...
			if (!sModified.Equals(textBox.Text))
			{
				var iIndex = textBox.SelectionStart;
				textBox.Text = sModified;
				textBox.SelectionStart = iIndex - 1;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Empty text is left as is. Example: "1.2a" with the caret at 4 becomes "1.2" with the
		/// caret at 3, and the method returns true.
		/// </summary>
		private static bool _ValidateVersion(TextBox textBox)
		{
			if (!string.IsNullOrEmpty(textBox.Text))
			{
				var sModified = _CleanVersion(textBox.Text);

				// If changed, update the text box...
				if (!sModified.Equals(textBox.Text))
				{
					var iIndex = textBox.SelectionStart;
					textBox.Text = sModified;
					textBox.SelectionStart = iIndex - 1;
					return true;
				}
			}
			return false;
		}

		private static string _CleanVersion(string sVersion)
		{
			var sb = new StringBuilder();
			foreach (var c in sVersion)
			{
				if (_validChars.Contains(c))
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		private void TextAppFolder_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_refreshing) return;

			// Prevent the user from using invalid characters...
			if (!_ValidatePath(textAppFolder))
			{
				_configApp.Config.Msi.ApplicationFolder = textAppFolder.Text;
				_configApp.RefreshTitle();
			}
		}

		private static bool _ValidatePath(TextBox textBox)
		{
			if (!string.IsNullOrEmpty(textBox.Text))
			{
				var sModified = _CleanPath(textBox.Text);

				// If changed, update the text box...
				if (!sModified.Equals(textBox.Text))
				{
					var iIndex = textBox.SelectionStart;
					textBox.Text = sModified;
					textBox.SelectionStart = iIndex - 1;
					return true;
				}
			}
			return false;
		}

		private static string _CleanPath(string sPath)
		{
			var sb = new StringBuilder();
			foreach (var c in sPath)
			{
				// Keeping the backslash allows subfolders; for example, "Co\App?" becomes
				// "Co\App".
				if (!_invalidFilenameChars.Contains(c) || (c == '\\'))
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		private void CheckAllUsersInstall_Checked(object sender, RoutedEventArgs e)
		{
			if (_refreshing) return;

			// Stores the inverse of the checkbox, then updates the base-folder label to match.
			_configApp.Config.Msi.IsolatePerUser = !checkAllUsersInstall.IsChecked.GetValueOrDefault(false);
			_SetBaseAppDirLocation();
			_configApp.RefreshTitle();
		}

		private void _SetBaseAppDirLocation()
		{
			textAppBaseDir.Text =  _configApp.Config.Msi.IsolatePerUser ? TelvoVex.UI.Resources.MsiApplicationData : TelvoVex.UI.Resources.MsiProgramFiles;
		}

		private void RadioUpgrade_Checked(object sender, RoutedEventArgs e)
		{
			if (_refreshing) return;

			// The stored flag follows radioUpgrade's checked state.
			_configApp.Config.Msi.UpgradePreviousVersion = radioUpgrade.IsChecked.GetValueOrDefault(false);
			_configApp.RefreshTitle();
		}

	}
}
