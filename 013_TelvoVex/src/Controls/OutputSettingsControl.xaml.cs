/*
 * Edits the project type and output file of the shared configuration. A combo box holds wrapper
 * items for three project types; choosing one rewrites the output file's extension, stores the
 * type and asks the host to refresh the GUI. The browse button runs GetOutputDirectory, which
 * writes the chosen folder and name into the configuration, after which the control reloads its
 * fields and the host refreshes its title.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.UI;

namespace TelvoVex.Controls
{
    public partial class OutputSettingsControl : UserControl
    {
        #region Fields

        /// <summary>
        /// Wraps a ProjectTypeEnum so the combo box shows a readable label through ToString, while
        /// the implicit conversions let it be compared with and assigned to the enum directly.
        /// </summary>
        class ProjectTypeItem
        {
            ProjectTypeEnum _type;

            public ProjectTypeItem(ProjectTypeEnum type) => _type = type;

            static public implicit operator ProjectTypeEnum(ProjectTypeItem i) => i._type;
            static public implicit operator ProjectTypeItem(ProjectTypeEnum i) => new ProjectTypeItem(i);

            /// <summary>
            /// Value equality on the wrapped type lets a freshly created wrapper select the
            /// matching item that was added in the constructor.
            /// </summary>
            public override bool Equals(object obj)
            {
                var i = obj as ProjectTypeItem;
                if (i == null) return false;
                return (i._type == _type);
            }

            public override int GetHashCode() => _type.GetHashCode();

            public override string ToString()
            {
                switch (_type)
                {
                    case ProjectTypeEnum.Application:
                        return "Standalone/ISV Application (EXE)";
                    case ProjectTypeEnum.Component:
                        return "Layer (SVM)";
                    case ProjectTypeEnum.Sandbox:
                        return "Portable Application (EXE)";
                    default:
                        return "";
                }
            }
        }

        IConfigApp _refresh;

        #endregion

        #region "Control Settings"

        public OutputSettingsControl() => InitializeComponent();

        public OutputSettingsControl(IConfigApp refresh) : this()
        {
            _refresh = refresh;

            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Component));
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Application));
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Sandbox));
        }

        public void RefreshSettings()
        {
            // Setting SelectedItem raises SelectionChanged, which returns at once because the
            // configuration already holds that type.
            projectType.SelectedItem = (ProjectTypeItem)_refresh.Config.ProjectType;
            outputFile.Text = _refresh.Config.GetRelativePath(_refresh.Config.CalculatedOutputFilePath);
        }

        #endregion

        #region "Output Events"

        private void ProjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (ProjectTypeItem)projectType.SelectedItem;
            if (_refresh.Config.ProjectType == item) return;
            var ext = ".exe";
            switch ((ProjectTypeEnum)item)
            {
                case ProjectTypeEnum.Application:
                    // Without the standalone build feature, an upsell dialog is shown and the
                    // previous selection is restored; that assignment re-enters this handler and
                    // stops at the equality check.
                    if (!FeatureFlags.IsAllowedToBuildStandaloneExe())
                    {
                        var mainWindow = (MainWindow)Window.GetWindow(this);
                        Dialogs.ShowUpsellDialog(mainWindow.NativeWindow);
                        projectType.SelectedItem = (ProjectTypeItem)_refresh.Config.ProjectType;
                        return;
                    }
                    break;
                case ProjectTypeEnum.Component:
                    ext = ".svm";
                    // Component output uses the .svm extension and has diagnostic mode switched
                    // off.
                    _refresh.Config.Output.DiagnosticMode = false;

                    break;
                case ProjectTypeEnum.Sandbox:
                    break;
                default:
                    throw new InvalidOperationException("Unknown project type");
            }

            // Only the extension changes: for example app.exe becomes app.svm when switching to
            // Component, while Application and Sandbox keep .exe.
            _refresh.Config.OutputFile = Path.ChangeExtension(_refresh.Config.OutputFile, ext);
            _refresh.Config.ProjectType = item;
            _refresh.RefreshGuiState();
        }

        private void OutputFileBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Fields and the window title are refreshed only when a path was chosen and stored.
            if (GetOutputDirectory(_refresh.Config, Window.GetWindow(this)))
            {
                RefreshSettings();
                _refresh.RefreshTitle();
            }
        }

        /// <summary>
        /// Shows a save dialog filtered to the project's image extension and, on OK, splits the
        /// chosen path into config's OutputLocation and OutputFile. Returns true only when both
        /// were assigned; cancelling, or an exception while assigning, which is logged, returns
        /// false.
        /// </summary>
        public static bool GetOutputDirectory(Configuration config, Window owner)
        {
            var type = config.IsExecutableProjectType ? ".exe" : ".svm";
            var dlg = new CommonSaveFileDialog(UI.Resources.BuildSaveAsTitle);
            dlg.InitialDirectory = BuildUI.GetFileDialogInitialDirectory(config);
            dlg.EnsurePathExists = false;
            dlg.DefaultFileName = Path.GetFileName(config.CalculatedOutputFilePath);
            dlg.Filters.Add(new CommonFileDialogFilter("Braretro Image", $"*{type}"));
            dlg.Filters.Add(new CommonFileDialogFilter("All Files", "*.*"));

            var result = dlg.ShowDialog(owner);
            if (result == CommonFileDialogResult.Ok)
            {
                try
                {
                    var path = dlg.FileName;
                    // Filter indices start at 1, so an index equal to Filters.Count means the last
                    // filter, All Files, and the name is kept as typed; otherwise a missing
                    // extension is appended, e.g. out becomes out.svm.
                    var allFiles = dlg.SelectedFileTypeIndex == dlg.Filters.Count;
                    if (!allFiles && !path.EndsWith(type, StringComparison.OrdinalIgnoreCase)) path += type;
                    config.OutputLocation = LongFile.GetDirectoryName(path);
                    config.OutputFile = LongFile.GetFileName(path);
                    return true;
                }
                catch (Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while assigning path: {0}", ex);
                }
            }

            return false;
        }

        private void Options_Click(object sender, RoutedEventArgs e) =>
            outputOptions.IsOpen = !outputOptions.IsOpen;

        #endregion
    }
}
