using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.UI.Icons;
using PelvaZa.Config;
using PelvaZa.Core.Images.Version;

namespace TelvoVex.UI.EditorPanel.Settings
{
	public partial class MetadataPanelControl : UserControl
	{
		#region Constructor, destructor

		public MetadataPanelControl(
			IConfigApp configApp)
		{
			InitializeComponent();

			_configApp = configApp;
		}

		#endregion

		#region Public methods

		public void RefreshSettings()
		{
			_UpdateSettings(true);
		}

		#endregion

		#region Private/internal methods

		private void _UpdateSettings(
			bool changeInheritPropsCheckState)
		{
		    if (changeInheritPropsCheckState)
                checkBoxInheritProperties.IsChecked = _configApp.Config.InheritsAllMetadata();

			var inherit = (checkBoxInheritProperties.IsChecked == true);

			titlePanel.IsEnabled = !inherit;
			publisherPanel.IsEnabled = !inherit;
			descriptionPanel.IsEnabled = !inherit;
			websitePanel.IsEnabled = !inherit;
			labelVersion.IsEnabled = !inherit;
			versionPanel.IsEnabled = !inherit;

			_RefreshSettingsFromStartupFile();
			_RefreshIcon();
		}

		public void Reset()
		{
			_startupFileId = null;
		}

		private void _RefreshSettingsFromStartupFile()
		{
			var inherit = (checkBoxInheritProperties.IsChecked == true);

			// A null InheritNodeInfo means this is the first node, where there is no startup file
			// to inherit from.
			using(Configuration.InheritNodeInfo ini = _configApp.Config.GetInheritNodeInfo())
			{
				if(ini == null)
				{
					// We are in the first node
					try
					{
						// Setting the text boxes raises TextChanged; the flag keeps those handlers
						// from writing the shown values back into the metadata.
						_refreshing = true;
						textBoxProductTitle.Text = inherit ? string.Empty : _configApp.Config.StandardMetadata.Title;
						textBoxPublish.Text = inherit ? string.Empty : _configApp.Config.StandardMetadata.Publisher;
						textBoxDescription.Text = inherit ? string.Empty : _configApp.Config.StandardMetadata.Description;
						textBoxWebsite.Text = inherit ? string.Empty : _configApp.Config.StandardMetadata.Website;

						string ver = inherit ? string.Empty : _configApp.Config.StandardMetadata.Version;
						_SetVersion(ver);
					}
					finally
					{
						_refreshing = false;
					}
				}
				else
				{
					try
					{
						_refreshing = true;

						if(inherit)
						{
							// We are in one step deeper and we need to get the data from startup file
							string filepath = Path.GetFullPath(ini.SourcePath);
							// The parsed startup resource is cached in static fields keyed by full
							// path, so it is only rebuilt when the startup file changes; Reset
							// clears the key to force a rebuild.
							if(_startupFileId != filepath)
							{
								_startupFileId = filepath;
								_lastStartupResources = _configApp.Config.CreateVersionResource();
							}

							textBoxProductTitle.Text = _lastStartupResources.Title;
							textBoxPublish.Text = _lastStartupResources.Publisher;
							textBoxDescription.Text = _lastStartupResources.Description;
							textBoxWebsite.Text = _lastStartupResources.Website;
							_SetVersion(_lastStartupResources.Version);
						}
						else
						{
							textBoxProductTitle.Text = _configApp.Config.StandardMetadata.Title;
							textBoxPublish.Text = _configApp.Config.StandardMetadata.Publisher;
							textBoxDescription.Text = _configApp.Config.StandardMetadata.Description;
							textBoxWebsite.Text = _configApp.Config.StandardMetadata.Website;
							_SetVersion(_configApp.Config.StandardMetadata.Version);
						}
					}
					finally
					{
						_refreshing = false;
					}
				}
			}
		}

		private void _SetVersion(string version)
		{
			// When the version boxes are disabled they are cleared instead of showing a value.
			if(!textBoxVersionMajor.IsEnabled)
				textBoxVersionMajor.Text = textBoxVersionMinor.Text = textBoxVersionRevision.Text = textBoxVersionBuild.Text = null;
			else if(version == "@INHERIT@")
			{
				// The inherit marker is shown as is in the major box, because parsing it as a
				// version would fail.
				textBoxVersionMajor.Text = "@INHERIT@";
				textBoxVersionMinor.Text = textBoxVersionRevision.Text = textBoxVersionBuild.Text = null;
			}
			else
			{
				// Empty parts become empty strings, so a version with fewer than four parts leaves
				// the trailing boxes blank.
				string[] split = Util.ParseVersion(version, false).ToString().Split('.');
				textBoxVersionMajor.Text = split[0];
				textBoxVersionMinor.Text = split.Length > 1 ? split[1] : string.Empty;
				textBoxVersionRevision.Text = split.Length > 2 ? split[2] : string.Empty;
				textBoxVersionBuild.Text = split.Length > 3 ? split[3] : string.Empty;
			}
		}

		private void _RefreshIcon()
		{
			try
			{
				var ric = _configApp.Config.GetResourceIcon();
				if(ric != null)
				{
					pictureBoxIcon.Source = ric.ConvertToImage();
				}
				else
				{
					pictureBoxIcon.Source = null;
				}
			}
			catch(Exception x)
			{
				LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading icon: {0}", x);
				pictureBoxIcon.Source = null;
			}

			// Called on every refresh so the window title reflects the current icon and metadata
			// state.
			_configApp.RefreshTitle();
		}

		#endregion

		#region Handles control events

		private void TextBoxProductTitle_TextChanged(object sender, TextChangedEventArgs e)
		{
			if(_refreshing)
				return;

			_configApp.Config.StandardMetadata.Title = textBoxProductTitle.Text;
			_configApp.RefreshTitle();
		}

		private void TextBoxPublish_TextChanged(object sender, TextChangedEventArgs e)
		{
			if(_refreshing)
				return;

			_configApp.Config.StandardMetadata.Publisher = textBoxPublish.Text;
			_configApp.RefreshTitle();
		}

		private void TextBoxDescription_TextChanged(object sender, TextChangedEventArgs e)
		{
			if(_refreshing)
				return;

			_configApp.Config.StandardMetadata.Description = textBoxDescription.Text;
			_configApp.RefreshTitle();
		}

		/// <summary>
		/// Picking an icon writes the config directly, so it is marked changed here, while the text
		/// handlers only refresh the title.
		/// </summary>
		private void ButtonIcons_Click(object sender, RoutedEventArgs e)
		{
			PelvaZa.Core.Images.Icon.ResourceIcon ric;
			if(IconBrowserWindow.ShowDialog(Application.Current.MainWindow, out ric))
			{
				_configApp.Config.IconResource = ric;
				_RefreshIcon();
				_configApp.Config.MarkChanged();
				_configApp.RefreshTitle();
			}
		}

		private void TextBoxWebsite_TextChanged(object sender, TextChangedEventArgs e)
		{
			if(_refreshing)
				return;

			_configApp.Config.StandardMetadata.Website = textBoxWebsite.Text;
			_configApp.RefreshTitle();
		}

		private void TextBoxVersion_TextChanged(object sender, TextChangedEventArgs e)
		{
			if(_refreshing)
				return;

			// Empty boxes are skipped when joining, so blank minor with filled revision yields
			// "1.3" rather than "1..3".
			var versp = new[] {
				textBoxVersionMajor.Text.Trim(),
				textBoxVersionMinor.Text.Trim(),
				textBoxVersionRevision.Text.Trim(),
				textBoxVersionBuild.Text.Trim()
			};

			var sb = new StringBuilder();
			for(int i = 0; i < 4; ++i)
			{
				if(versp[i] != string.Empty)
				{
					if(sb.Length > 0)
						sb.Append('.');

					sb.Append(versp[i]);
				}
			}

			_configApp.Config.StandardMetadata.Version = sb.ToString();
			_configApp.RefreshTitle();
		}

		private void CheckBoxInheritProperties_CheckChanged(object sender, RoutedEventArgs e)
		{
			// Checking stores the inherit marker in every field and drops the icon; unchecking
			// leaves the stored values as they are and only refreshes the panel.
			if(checkBoxInheritProperties.IsChecked == true)
			{
				_configApp.Config.StandardMetadata.Title = "@INHERIT@";
				_configApp.Config.StandardMetadata.Publisher = "@INHERIT@";
				_configApp.Config.StandardMetadata.Description = "@INHERIT@";
				_configApp.Config.StandardMetadata.Website = "@INHERIT@";
				_configApp.Config.StandardMetadata.Version = "@INHERIT@";
				_configApp.Config.IconResource = null;
			}

			// False keeps the check box as the user just set it, since re-reading it from the
			// config here would raise this handler again.
			_UpdateSettings(false);
		}

		private void ButtonMetadata_Click(object sender, RoutedEventArgs e)
		{
			using(var fcm = new FormCustomMetadata(_configApp.Config.CustomMetadata))
			{
				if(System.Windows.Forms.DialogResult.OK == fcm.ShowDialog())
					_configApp.RefreshTitle();
			}
		}

		#endregion

		#region Private data

		private IConfigApp _configApp;
		private bool _refreshing;

		/// <summary>
		/// Static, so the cache is shared by every instance of this panel.
		/// </summary>
		private static string _startupFileId;
		private static VersionResource _lastStartupResources;

		#endregion
	}
}
