using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using TelvoVex.UI.Icons;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.Version;

namespace TelvoVex.UI.EditorPanel.Settings
{
    /// <summary>
    /// Interaction logic for MetadataPanelControl.xaml
    /// </summary>
    public partial class MetadataPanelControl : UserControl
    {
        IConfigApp _configApp;
        /// <summary>
        /// Set while the panel fills text boxes itself, so TextChanged handlers don't write those
        /// values back into the config.
        /// </summary>
        bool _refreshing;
        /// <summary>
        /// Static, so all panel instances share one cached startup-file resource set, keyed by this
        /// id.
        /// </summary>
        static string _startupFileId;
        static VersionResource _lastStartupResources;

        public MetadataPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            this._configApp = configApp;
        }

        public void RefreshSettings()
        {
            this._UpdateSettings(true);
        }

        /// <summary>
        /// Pass false when the checkbox already holds the wanted state. Otherwise it is reloaded
        /// from config, and a change there fires CheckChanged, which reenters this method.
        /// </summary>
        private void _UpdateSettings(bool changeInheritPropsCheckState)
        {
            if (changeInheritPropsCheckState) checkBoxInheritProperties.IsChecked = this._configApp.Config.InheritsAllMetadata();
            bool inherited = checkBoxInheritProperties.IsChecked.GetValueOrDefault(false);
            titlePanel.IsEnabled = !inherited;
            publisherPanel.IsEnabled = !inherited;
            descriptionPanel.IsEnabled = !inherited;
            websitePanel.IsEnabled = !inherited;
            labelVersion.IsEnabled = !inherited;
            versionPanel.IsEnabled = !inherited;
            // Enablement must be set before this call, because _SetVersion decides from the
            // version boxes' IsEnabled, which follows versionPanel.
            _RefreshSettingsFromStartupFile();
            _RefreshIcon();
        }

        public void Reset()
        {
            // Forces the next inherited refresh to rebuild the cached resources, unless the new id
            // is also null.
            _startupFileId = null;
        }

        /// <summary>
        /// The host file inherited from when no startup node is (the default startup file, as
        /// Configuration.GetInheritNodeInfo falls back to it), or null.
        /// </summary>
        private string _InheritFilePath()
        {
            if (_configApp.Config.StartupFiles.HasInheritNode())
                return null;
            using (var info = _configApp.Config.GetInheritNodeInfo())
                return info?.SourcePath;
        }

        private void _RefreshSettingsFromStartupFile()
        {
            bool inherited = checkBoxInheritProperties.IsChecked.GetValueOrDefault(false);
            // With no inherit source, inheriting just shows empty boxes.
            if (!this._configApp.Config.StartupFiles.HasInheritNode() && _InheritFilePath() == null)
            {
                try
                {
                    this._refreshing = true;
                    this.textBoxProductTitle.Text = inherited ? string.Empty : this._configApp.Config.StandardMetadata.Title;
                    this.textBoxPublish.Text = inherited ? string.Empty : this._configApp.Config.StandardMetadata.Publisher;
                    this.textBoxDescription.Text = inherited ? string.Empty : this._configApp.Config.StandardMetadata.Description;
                    this.textBoxWebsite.Text = inherited ? string.Empty : this._configApp.Config.StandardMetadata.Website;

                    // While inheriting, the version boxes are disabled, so _SetVersion clears them
                    // whatever is passed.
                    var version = (inherited ? string.Empty : this._configApp.Config.StandardMetadata.Version);
                    _SetVersion(version);
                }
                finally
                {
                    this._refreshing = false;
                }
            }
            else // reset properties from startup file while inheriting if inherited
            {
                try
                {
                    this._refreshing = true;
                    if (inherited)
                    {
                        // Starts from the previous id. If no new id can be found, the cached
                        // resources stay in use.
                        var newStartupFileId = _startupFileId;
                        var inheritFilePath = _InheritFilePath();
                        if (inheritFilePath != null)
                        {
                            // The id is the full source path here, or the hex of the inherit
                            // node's hash below.
                            newStartupFileId = Path.GetFullPath(inheritFilePath);
                        }
                        else
                        {
                            VirtualFileNode inheritedNode = _configApp.Config.StartupFiles.GetInheritNode();
                            if (inheritedNode != null && inheritedNode.FileHash != null)
                            {
                                newStartupFileId = Util.BlobToString(inheritedNode.FileHash);
                            }
                        }

                        // CreateVersionResource runs only when the startup file identity changes.
                        if (_startupFileId != newStartupFileId)
                        {
                            _startupFileId = newStartupFileId;
                            _lastStartupResources = _configApp.Config.CreateVersionResource();
                        }

                        this.textBoxProductTitle.Text = _lastStartupResources.Title;
                        this.textBoxPublish.Text = _lastStartupResources.Publisher;
                        this.textBoxDescription.Text = _lastStartupResources.Description;
                        this.textBoxWebsite.Text = _lastStartupResources.Website;

                        // The version boxes are disabled while inheriting, so this clears them
                        // rather than showing this version.
                        _SetVersion(_lastStartupResources.Version);
                    }
                    else
                    {
                        this.textBoxProductTitle.Text = this._configApp.Config.StandardMetadata.Title;
                        this.textBoxPublish.Text = this._configApp.Config.StandardMetadata.Publisher;
                        this.textBoxDescription.Text = this._configApp.Config.StandardMetadata.Description;
                        this.textBoxWebsite.Text = this._configApp.Config.StandardMetadata.Website;

                        _SetVersion(this._configApp.Config.StandardMetadata.Version);
                    }
                }
                finally
                {
                    this._refreshing = false;
                }
            }
        }

        private void _SetVersion(string version)
        {
            // False whenever versionPanel is disabled, since WPF children inherit a disabled
            // parent.
            if (!textBoxVersionMajor.IsEnabled)
            {
                textBoxVersionMajor.Text = textBoxVersionMinor.Text = textBoxVersionRevision.Text = textBoxVersionBuild.Text = null;
            }
            else if (version == "@INHERIT@")
            {
                textBoxVersionMajor.Text = "@INHERIT@";
                textBoxVersionMinor.Text = textBoxVersionRevision.Text = textBoxVersionBuild.Text = null;
            }
            else
            {
                // Fills up to four boxes from the parsed version. Missing trailing parts become
                // empty.
                string[] parts = Util.ParseVersion(version, false).ToString().Split('.');
                this.textBoxVersionMajor.Text = parts[0];
                this.textBoxVersionMinor.Text = parts.Length > 1 ? parts[1] : string.Empty;
                this.textBoxVersionRevision.Text = parts.Length > 2 ? parts[2] : string.Empty;
                this.textBoxVersionBuild.Text = parts.Length > 3 ? parts[3] : string.Empty;
            }
        }

        private void _RefreshIcon()
        {
            try
            {
                ResourceIcon configIcon = this._configApp.Config.GetResourceIcon();
                if (configIcon == null)
                {
                    this.pictureBoxIcon.Source = null;
                }
                else
                {
                    // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream
                    // afterwards leaves the image intact.
                    using (MemoryStream memory = new MemoryStream())
                    {
                        configIcon.GetBitmap().Save(memory, ImageFormat.Png);
                        memory.Position = 0;
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = memory;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        this.pictureBoxIcon.Source = bitmapImage;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading icon: {0}", ex);
                this.pictureBoxIcon.Source = null;
            }
            // Runs whether or not the icon loaded.
            this._configApp.RefreshTitle();
        }

        private void TextBoxProductTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(!this._refreshing)
            {
                this._configApp.Config.StandardMetadata.Title = this.textBoxProductTitle.Text;
                this._configApp.RefreshTitle();
            }
        }

        private void TextBoxPublish_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this._refreshing)
            {
                this._configApp.Config.StandardMetadata.Publisher = this.textBoxPublish.Text;
                this._configApp.RefreshTitle();
            }
        }

        private void TextBoxDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this._refreshing)
            {
                this._configApp.Config.StandardMetadata.Description = this.textBoxDescription.Text;
                this._configApp.RefreshTitle();
            }
        }

        private void ButtonIcons_Click(object sender, RoutedEventArgs e)
        {
            using (FormIconBrowser formIconBrowser = new FormIconBrowser())
            {
                if (System.Windows.Forms.DialogResult.OK == formIconBrowser.ShowDialog())
                {
                    this._configApp.Config.IconResource = formIconBrowser.ResourceIcon;
                    this._RefreshIcon();
                    this._configApp.Config.MarkChanged();
                    this._configApp.RefreshTitle();
                }
            }
        }

        private void TextBoxWebsite_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this._refreshing)
            {
                this._configApp.Config.StandardMetadata.Website = this.textBoxWebsite.Text;
                this._configApp.RefreshTitle();
            }
        }
        
        private void TextBoxVersion_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this._refreshing)
            {
                // Empty boxes are skipped, not kept as gaps. For example "1", "", "3", "" gives
                // "1.3".
                string[] parts = { this.textBoxVersionMajor.Text.Trim(), this.textBoxVersionMinor.Text.Trim(), this.textBoxVersionRevision.Text.Trim(), this.textBoxVersionBuild.Text.Trim() };
                System.Text.StringBuilder fullVersion = new System.Text.StringBuilder();
                for (int i = 0; i < 4; i++)
                {
                    if (parts[i] != string.Empty)
                    {
                        if (fullVersion.Length > 0) fullVersion.Append('.');
                        fullVersion.Append(parts[i]);
                    }
                }

                this._configApp.Config.StandardMetadata.Version = fullVersion.ToString();
                this._configApp.RefreshTitle();
            }
        }

        private void CheckBoxInheritProperties_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Checking writes the "@INHERIT@" marker to all five fields and clears the icon.
            // Unchecking writes nothing back, so the boxes then show whatever the config holds.
            if (checkBoxInheritProperties.IsChecked.GetValueOrDefault(false))
            {
                this._configApp.Config.StandardMetadata.Title = "@INHERIT@";
                this._configApp.Config.StandardMetadata.Publisher = "@INHERIT@";
                this._configApp.Config.StandardMetadata.Description = "@INHERIT@";
                this._configApp.Config.StandardMetadata.Website = "@INHERIT@";
                this._configApp.Config.StandardMetadata.Version = "@INHERIT@";
                this._configApp.Config.IconResource = null;
            }
            // False keeps the user's click instead of re-reading the checkbox state from config.
            this._UpdateSettings(false);
        }

        private void ButtonMetadata_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given the config's CustomMetadata object. On OK only the title is
            // refreshed here.
            using (FormCustomMetadata formCM = new FormCustomMetadata(this._configApp.Config.CustomMetadata))
            {
                if (System.Windows.Forms.DialogResult.OK == formCM.ShowDialog())
                {
                    this._configApp.RefreshTitle();
                }
            }
        }
    }
}
