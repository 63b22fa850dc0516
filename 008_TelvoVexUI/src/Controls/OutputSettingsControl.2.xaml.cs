/*
 * Presents a project's output settings, the project type and the output file path, and writes the
 * user's changes back to the configuration held by the IConfigApp passed in, then asks it to
 * refresh the rest of the GUI. Changing the project type also swaps the output file extension
 * between ".exe" and ".svm". The application type is refused, with an upsell dialog, when the
 * feature flag does not allow it. The static save dialog helper is public and returns true only
 * when it has stored a new location and file name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.UI.Controls;
using PelvaZa.Config;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// Interaction logic for OutputSettingsControl.xaml
    /// </summary>
    public partial class OutputSettingsControl : UserControl
    {
        #region Private Members
        /// <summary>
        /// Only the one-argument constructor sets this, and RefreshSettings and every handler read
        /// its Config, so that constructor must be used before any of them runs.
        /// </summary>
        private IConfigApp _refresh;
        #endregion

        #region Public Functions
        public OutputSettingsControl()
        {
            InitializeComponent();
        }

        public OutputSettingsControl(IConfigApp refresh)
            : this()
        {
            _refresh = refresh;
            // The two items follow InitializeComponent, so the combo box already exists;
            // RefreshSettings then selects one of them by value.
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Component));
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Application));
        }
        #endregion

        #region Control Mebers
        public void RefreshSettings()
        {
            // The enum converts to a new ProjectTypeItem, and WPF finds the matching entry in
            // Items because ProjectTypeItem compares by the wrapped enum.
            projectType.SelectedItem = (ProjectTypeItem)_refresh.Config.ProjectType;
            outputFile.Text = _refresh.Config.GetRelativePath(_refresh.Config.CalculatedOutputFilePath);
        }
        #endregion

        #region Event Functions
        private void ProjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedType = (ProjectTypeItem)projectType.SelectedItem;
            // This stops re-entry when the selection is set from code, as in RefreshSettings or
            // the revert below, since the selection then already equals the configured type.
            if (_refresh.Config.ProjectType == (ProjectTypeEnum)selectedType)
                return;

            var ext = ".exe";
            switch ((ProjectTypeEnum)selectedType)
            {
                case ProjectTypeEnum.Application:
                    // On refusal the selection is put back to the configured type, which raises
                    // this handler again and returns at the equality check, so the configuration
                    // stays unchanged.
                    if (!FeatureFlags.IsAllowedToBuildStandaloneExe())
                    {
                        Dialogs.ShowUpsellDialog(Application.Current.MainWindow);
                        projectType.SelectedItem = (ProjectTypeItem)_refresh.Config.ProjectType;
                        return;
                    }
                    break;

                case ProjectTypeEnum.Component:
                    ext = ".svm";
                    // Diagnostic mode is turned off whenever the project becomes a component.
                    _refresh.Config.Output.DiagnosticMode = false;
                    break;

                default:
                    throw new InvalidOperationException("Unknown project type");
            }

            // The extension is changed before the type is stored, so "Game.exe" becomes "Game.svm"
            // when switching to a component. RefreshGuiState then sees both values together.
            _refresh.Config.OutputFile = System.IO.Path.ChangeExtension(_refresh.Config.OutputFile, ext);
            _refresh.Config.ProjectType = (ProjectTypeEnum)selectedType;
            _refresh.RefreshGuiState();
        }

        private void OutputFileBrowser_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (GetFileDialogOutputFile(_refresh.Config, System.Windows.Window.GetWindow(this)))
            {
                RefreshSettings();
                _refresh.RefreshGuiState();
            }
        }

        public static bool GetFileDialogOutputFile(Configuration config, WindowOrForm owner)
        {
            // The extension comes from the current project type and is used both for the dialog
            // filter and for completing a typed name.
            var ext = config.IsExecutableProjectType ? ".exe" : ".svm";

            var outputDialog = new CommonSaveFileDialog(Studio.UI.Resources.BuildSaveAsTitle);
            outputDialog.InitialDirectory = BuildUI.GetFileDialogInitialDirectory(config);
            outputDialog.EnsurePathExists = false;
            if (string.IsNullOrEmpty(config.OutputFile))
            {
                // With no output file yet, the default name is the startup file's name with the
                // config's preferred extension. If that file or its name is missing, the dialog
                // has no default name.
                var startUpFile = config.StartupFiles.GetInheritNode();
                if (startUpFile != null && !string.IsNullOrEmpty(startUpFile.Name))
                    outputDialog.DefaultFileName = System.IO.Path.ChangeExtension(startUpFile.Name, config.PreferredExtension);
            }
            else
            {
                outputDialog.DefaultFileName = config.OutputFile;
            }
            
            outputDialog.Filters.Add(new CommonFileDialogFilter("Braretro Image", "*" + ext));
            outputDialog.Filters.Add(new CommonFileDialogFilter("All Files", "*.*"));

            if (outputDialog.ShowDialog(owner.OwnerHandle) == CommonFileDialogResult.Ok)
            {
                try
                {
                    var filename = outputDialog.FileName;

                    // SelectedFileTypeIndex is 1-based, so it equals Filters.Count only when "All
                    // Files" is chosen. Otherwise "C:\out\game" becomes "C:\out\game.exe", while
                    // "game.EXE" is left as it is.
                    if (outputDialog.SelectedFileTypeIndex != outputDialog.Filters.Count && !filename.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        filename = filename + ext;
                    }

                    // Directory and file name are stored apart; an exception here is logged at
                    // debug level and the method returns false.
                    config.OutputLocation = LongFile.GetDirectoryName(filename);
                    config.OutputFile = LongFile.GetFileName(filename);

                    return true;
                }
                catch (Exception x)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Exception while assigning path: {0}", x);
                }
            }
            return false;
        }

        private void Options_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            outputOptions.IsOpen = !outputOptions.IsOpen;
        }
        #endregion

        /// <summary>
        /// Wraps the enum so the combo box shows the ToString text. Equality and the hash follow
        /// the enum, so a freshly converted item matches the one already in Items.
        /// </summary>
        private class ProjectTypeItem
        {
            private readonly ProjectTypeEnum _type;
            public ProjectTypeItem(ProjectTypeEnum type)
            {
                _type = type;
            }

            public static implicit operator ProjectTypeEnum(ProjectTypeItem i) => i._type;
            public static implicit operator ProjectTypeItem(ProjectTypeEnum i) => new ProjectTypeItem(i);

            public override bool Equals(object obj)
            {
                var p = obj as ProjectTypeItem;
                if (p == null)
                    return false;
                return (p._type == _type);
            }

            public override int GetHashCode()
            {
                return _type.GetHashCode();
            }
            public override string ToString()
            {
                switch (_type)
                {
                    case ProjectTypeEnum.Application:
                        return "Standalone/ISV Application (EXE)";
                    case ProjectTypeEnum.Component:
                        return "Layer (SVM)";
                }
                return "";
            }
        }
    }
}
