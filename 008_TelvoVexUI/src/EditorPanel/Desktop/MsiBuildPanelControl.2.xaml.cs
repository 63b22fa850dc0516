/*
 * Edits the MSI settings in the shared configuration and starts MSI builds from them.
 * RefreshSettings copies the config into the controls while _refreshing is set, so the change
 * handlers skip writing those same values back. After that, each edit is written into Config.Msi
 * at once; the name, version and company handlers also update the build button's state and rebuild
 * the suggested application folder. The product name, company, version and folder boxes strip
 * disallowed characters by rewriting their own text, which raises their change handler again with
 * the cleaned value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Msi;
using TelvoVex.UI.Controls;
using Braretro.Common.Utility;
using TelvoVex.UI.Interop.FileDialogs;
using System.Threading.Tasks;

namespace TelvoVex.UI.EditorPanel.Desktop {
	/// <summary>
	/// Interaction logic for MsiBuildPanelControl.xaml
	/// </summary>
	public partial class MsiBuildPanelControl : UserControl {
		/// <summary>
		/// Used by _CleanFilename and _CleanPath; built once from the platform's list of characters
		/// not allowed in file names.
		/// </summary>
		private static readonly HashSet<char> _invalidFilenameChars = new HashSet<char>(Path.GetInvalidFileNameChars());

		/// <summary>
		/// The only characters _CleanVersion keeps: digits and dots.
		/// </summary>
		private static readonly HashSet<char> _validChars = new HashSet<char>(new[] {
			'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.'
		});

		private IConfigApp _configApp;
		/// <summary>
		/// True while RefreshSettings writes controls; each change handler returns early while it
		/// is set.
		/// </summary>
		private bool _refreshing;

		public MsiBuildPanelControl(IConfigApp configApp) {
			InitializeComponent();

			_configApp = configApp;
		}

		public void RefreshSettings() {
			_refreshing = true;

			try {
				// Shown relative to the config via GetRelativePath, while the config keeps the
				// stored path.
				textLocation.Text = _configApp.Config.GetRelativePath(_configApp.Config.Msi.OutputMsiPath);
				textProductName.Text = _configApp.Config.Msi.ProductName;
				textProductVersion.Text = _configApp.Config.Msi.ProductVersion;
				textCompanyName.Text = _configApp.Config.Msi.Manufacturer;
				checkBuildMsi.IsChecked = _configApp.Config.Msi.AutoBuild;
				// The check box means all users, the inverse of IsolatePerUser.
				checkAllUsersInstall.IsChecked = !_configApp.Config.Msi.IsolatePerUser;
				textAppFolder.Text = _configApp.Config.Msi.ApplicationFolder;
				radioUpgrade.IsChecked = _configApp.Config.Msi.UpgradePreviousVersion;
				radioSideBySide.IsChecked = !_configApp.Config.Msi.UpgradePreviousVersion;
			}
			finally {
				_refreshing = false;
			}

			// Runs after the flag is cleared; neither call writes to the config.
			_SetBaseAppDirLocation();
			_UpdateButtonStates();
		}

		/// <summary>
		/// Enabled state comes from Config.Msi.CanBuild; the tooltip names any of the four required
		/// fields that are empty, and stays null if none of them is empty.
		/// </summary>
		private void _UpdateButtonStates() {
			buttonBuild.IsEnabled = _configApp.Config.Msi.CanBuild;
			buttonBuild.ToolTip = null;

			if (!buttonBuild.IsEnabled) {
				List<string> errors = new List<string>();

				if (string.IsNullOrEmpty(_configApp.Config.CalculatedOutputFilePath)) {
					errors.Add("output file");
				}

				if (string.IsNullOrEmpty(_configApp.Config.Msi.ProductName)) {
					errors.Add("product name");
				}

				if (string.IsNullOrEmpty(_configApp.Config.Msi.ProductVersion)) {
					errors.Add("product version");
				}

				if (string.IsNullOrEmpty(_configApp.Config.Msi.Manufacturer)) {
					errors.Add("product manufacturer");
				}

				if (errors.Count > 0) {
					buttonBuild.ToolTip = "You must specify the following fields: " + string.Join(", ", errors);
				}
			}
		}

		private void ButtonBrowse_Click(object sender, RoutedEventArgs e) {
			string file = SaveFile.Invoke(null, null, TelvoVex.UI.Resources.SetupFilesFilter, BuildUI.GetFileDialogInitialDirectory(_configApp.Config));

			if (!string.IsNullOrEmpty(file)) {
				_configApp.Config.Msi.OutputMsiPath = file;
				_configApp.RefreshGuiState();
			}
		}

		private void ButtonClear_Click(object sender, RoutedEventArgs e) {
			_configApp.Config.Msi.OutputMsiPath = string.Empty;
			_configApp.RefreshGuiState();
		}

		private void CheckBuildMsi_CheckChanged(object sender, RoutedEventArgs e) {
			if (_refreshing) {
				return;
			}

			_configApp.Config.Msi.AutoBuild = checkBuildMsi.IsChecked.GetValueOrDefault(false);
			_configApp.RefreshTitle();
		}

		private void ButtonBuild_Click(object sender, RoutedEventArgs e) {
			// With no output path, asks for one first; if the dialog is cancelled the path stays
			// empty and packaging below is skipped.
			if (string.IsNullOrEmpty(_configApp.Config.Msi.OutputMsiPath)) {
				string file = SaveFile.Invoke(null, null, TelvoVex.UI.Resources.SetupFilesFilter, BuildUI.GetFileDialogInitialDirectory(_configApp.Config));

				if (!string.IsNullOrEmpty(file)) {
					_configApp.Config.Msi.OutputMsiPath = file;
					_configApp.RefreshGuiState();
				}
			}

			Window mainWindow = Application.Current.MainWindow;

			// When a build is needed, a failed build stops here; a successful one also ends here
			// if AutoBuild is set, so packaging below runs only when AutoBuild is off.
			if (BuildUI.ShouldBuildDialog(mainWindow, _configApp.Config)) {
				if (!BuildUI.BuildVirtualMachine(_configApp, mainWindow, true, true, TelvoVex.UI.Resources.MsiErrorPrefix, null, null, null, null, null, false)) {
					return;
				}

				if (_configApp.Config.Msi.AutoBuild) {
					return;
				}
			}

			if (!string.IsNullOrEmpty(_configApp.Config.Msi.OutputMsiPath)) {
				try {
					var progress = new Progress();

					// Packaging runs on a worker thread so the progress dialog can show;
					// progress.End marks the work as finished.
					Task task = Task.Run(() => {
						MsiBuilder.Package(_configApp.Config, progress);

						progress.End();
					});

					ProgressWindow.DoAsyncDialog(mainWindow, null, progress, ProgressType.DetailedMarquee, task, progress.CancelSource, true, false, false);
				}
				catch (Exception ex) {
					// The log gets the whole exception, while the dialog shows only its message.
					LogManager.Current.Trace(LogManager.TraceLevel.Error, TelvoVex.UI.Resources.MsiErrorPrefix + ex);
					WindowBase.ShowMessageDialog(mainWindow, TelvoVex.UI.Resources.MsiErrorPrefix + ex.Message, MessageBoxButton.OK);
				}
			}
		}

		private void TextProductName_TextChanged(object sender, TextChangedEventArgs e) {
			if (_refreshing) {
				return;
			}

			// A true result means the text was rewritten without quotes; the nested TextChanged
			// call has already saved the cleaned text.
			if (_RemoveSingleQuotes(textProductName)) {
				return;
			}

			_configApp.Config.Msi.ProductName = textProductName.Text;
			_configApp.RefreshTitle();
			_UpdateButtonStates();
			_UpdateApplicationFolder();
		}

		private void TextProductVersion_TextChanged(object sender, TextChangedEventArgs e) {
			if (_refreshing) {
				return;
			}

			// A true result means the text was cleaned and rewritten; the nested TextChanged call
			// finishes the update.
			if (_ValidateVersion(textProductVersion)) {
				return;
			}

			// The comparison keeps a repeat call with unchanged text from creating another product
			// code.
			if (_configApp.Config.Msi.ProductVersion != textProductVersion.Text) {
				_configApp.Config.Msi.ProductVersion = textProductVersion.Text;
				_configApp.Config.Msi.ProductCode = Guid.NewGuid();	// A new version gets a new product code
				_configApp.RefreshTitle();
			}

			_UpdateButtonStates();
			_UpdateApplicationFolder();
		}

		private void TextCompanyName_TextChanged(object sender, TextChangedEventArgs e) {
			if (_refreshing) {
				return;
			}

			if (_RemoveSingleQuotes(textCompanyName)) {
				return;
			}

			_configApp.Config.Msi.Manufacturer = textCompanyName.Text;
			_configApp.RefreshTitle();
			_UpdateButtonStates();
			_UpdateApplicationFolder();
		}

		/// <summary>
		/// Builds company\product from the three boxes. For example, company "Acme", product "Tool"
		/// and a version gives Path.Combine("Acme", the formatted name). If either part is empty,
		/// the other part is used alone. This sets only the text box; ApplicationFolder is saved in
		/// TextAppFolder_TextChanged.
		/// </summary>
		private void _UpdateApplicationFolder() {
			string company = _CleanFilename(textCompanyName.Text);
			string product = _CleanFilename(textProductName.Text);

			if (!string.IsNullOrEmpty(textProductVersion.Text)) {
				product = string.Format(TelvoVex.UI.Resources.MsiProductNameFolderFormat, product, textProductVersion.Text);
			}

			if (string.IsNullOrEmpty(company)) {
				textAppFolder.Text = product;
				return;
			}

			if (string.IsNullOrEmpty(product)) {
				textAppFolder.Text = company;
				return;
			}

			textAppFolder.Text = Path.Combine(company, product);
		}

		private static string _CleanFilename(string sFilename) {
			StringBuilder sb = new StringBuilder();

			foreach (char c in sFilename) {
				if (!_invalidFilenameChars.Contains(c)) {
					sb.Append(c);
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns true only when it changed the text, and moves the caret back one place. For
		/// example, "ab'c" with the caret at 3 becomes "abc" with the caret at 2.
		/// </summary>
		private static bool _RemoveSingleQuotes(TextBox textBox) {
			string newText = textBox.Text.Replace("'", string.Empty);

			if (!newText.Equals(textBox.Text)) {
				int position = textBox.SelectionStart;

				textBox.Text = newText;
				textBox.SelectionStart = position - 1;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Same pattern as _RemoveSingleQuotes. For example, "1.2a" with the caret at 4 becomes
		/// "1.2" with the caret at 3. Empty text is left alone and returns false.
		/// </summary>
		private static bool _ValidateVersion(TextBox textBox) {
			if (!string.IsNullOrEmpty(textBox.Text)) {
				string cleanVersion = _CleanVersion(textBox.Text);

				if (!cleanVersion.Equals(textBox.Text)) {
					int position = textBox.SelectionStart;

					textBox.Text = cleanVersion;
					textBox.SelectionStart = position - 1;

					return true;
				}
			}

			return false;
		}

		private static string _CleanVersion(string sVersion) {
			StringBuilder sb = new StringBuilder();

			foreach (char c in sVersion) {
				if (_validChars.Contains(c)) {
					sb.Append(c);
				}
			}

			return sb.ToString();
		}

		private void TextAppFolder_TextChanged(object sender, TextChangedEventArgs e) {
			if (_refreshing) {
				return;
			}

			if (_ValidatePath(textAppFolder)) {
				return;
			}

			_configApp.Config.Msi.ApplicationFolder = textAppFolder.Text;
			_configApp.RefreshTitle();
		}

		private static bool _ValidatePath(TextBox textBox) {
			if (!string.IsNullOrEmpty(textBox.Text)) {
				string cleanPath = _CleanPath(textBox.Text);

				if (!cleanPath.Equals(textBox.Text)) {
					int position = textBox.SelectionStart;

					textBox.Text = cleanPath;
					textBox.SelectionStart = position - 1;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Like _CleanFilename, but it keeps backslashes so nested folders such as "Acme\Tool" stay
		/// intact.
		/// </summary>
		private static string _CleanPath(string sPath) {
			StringBuilder sb = new StringBuilder();

			foreach (char c in sPath) {
				if (!_invalidFilenameChars.Contains(c) || c == '\\') {
					sb.Append(c);
				}
			}

			return sb.ToString();
		}

		private void CheckAllUsersInstall_Checked(object sender, RoutedEventArgs e) {
			if (_refreshing) {
				return;
			}

			// The check box means all users, so the value is stored inverted; the base folder
			// label changes to match.
			_configApp.Config.Msi.IsolatePerUser = !checkAllUsersInstall.IsChecked.GetValueOrDefault(false);
			_SetBaseAppDirLocation();
			_configApp.RefreshTitle();
		}

		private void _SetBaseAppDirLocation() {
			textAppBaseDir.Text = _configApp.Config.Msi.IsolatePerUser ? TelvoVex.UI.Resources.MsiApplicationData : TelvoVex.UI.Resources.MsiProgramFiles;
		}

		private void RadioUpgrade_Checked(object sender, RoutedEventArgs e) {
			if (_refreshing) {
				return;
			}

			// Stores whether radioUpgrade is checked; side-by-side is the false case.
			_configApp.Config.Msi.UpgradePreviousVersion = radioUpgrade.IsChecked.GetValueOrDefault(false);
			_configApp.RefreshTitle();
		}
	}
}
