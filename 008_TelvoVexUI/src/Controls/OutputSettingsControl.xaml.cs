/*
 * Lets the user pick the project type and output file of the configuration held by an IConfigApp.
 * Picking a type changes the output file's extension, and a feature check may refuse the choice.
 * Browsing opens a save dialog through GetOutputDirectory, which writes the chosen folder and file
 * name into the configuration. After each change the IConfigApp is asked to refresh the GUI, and
 * RefreshSettings pushes configuration values back into the controls. The handlers dereference
 * _refresh, so they rely on the IConfigApp constructor.
 */
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using TelvoVex.Common;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TelvoVex.UI.Controls
{
    public partial class OutputSettingsControl : UserControl
    {
        private IConfigApp _refresh;

        /// <summary>
        /// Wraps a ProjectTypeEnum so the combo box shows a readable label from ToString. Because
        /// equality is by the wrapped value, a fresh wrapper still selects the matching item
        /// already in the list.
        /// </summary>
        private class ProjectTypeItem
        {
            public ProjectTypeItem(ProjectTypeEnum type)
            {
                this._type = type;
            }
            public static implicit operator ProjectTypeEnum(ProjectTypeItem i)
            {
                return i._type;
            }

            public static implicit operator ProjectTypeItem(ProjectTypeEnum i)
            {
                return new ProjectTypeItem(i);
            }

            public override bool Equals(object obj)
            {
                ProjectTypeItem comp = obj as ProjectTypeItem;
                if (comp == null)
                {
                    return false;
                }

                return comp._type == this._type;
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
                    case ProjectTypeEnum.Sandbox:
                        return "Portable Application (EXE)";
                    default:
                        return "";
                }
            }

            ProjectTypeEnum _type;
        }

        public OutputSettingsControl()
        {
            InitializeComponent();
        }

        public OutputSettingsControl(IConfigApp refresh) : this()
        {
            _refresh = refresh;
            // The combo box lists the types in this order.
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Component));
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Application));
            projectType.Items.Add(new ProjectTypeItem(ProjectTypeEnum.Sandbox));
        }

        public void RefreshSettings()
        {
            // The cast builds a new wrapper, which still selects the item added in the constructor
            // because equality is by value.
            projectType.SelectedItem = (ProjectTypeItem)_refresh.Config.ProjectType;
            outputFile.Text = _refresh.Config.GetRelativePath(_refresh.Config.CalculatedOutputFilePath);
        }

        private void ProjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProjectTypeItem type = (ProjectTypeItem)projectType.SelectedItem;
            // Returning here when nothing changed also ends the cycle when RefreshSettings or the
            // revert below sets SelectedItem, since that raises this handler again with the
            // configured type.
            if (_refresh.Config.ProjectType == (ProjectTypeEnum)type)
            {
                return;
            }

            string newExtension = ".exe";
            switch ((ProjectTypeEnum)type)
            {
                case ProjectTypeEnum.Application:
                    if (!FeatureFlags.IsAllowedToBuildStandaloneExe())
                    {
                        Dialogs.ShowUpsellDialog(Application.Current.MainWindow);

                        // Don't allow the change
                        projectType.SelectedItem = (ProjectTypeItem)_refresh.Config.ProjectType;
                        return;
                    }
                    break;
                case ProjectTypeEnum.Component:
                    newExtension = ".svm";
                    // Layer outputs get the .svm extension and have diagnostic mode switched off.
                    _refresh.Config.Output.DiagnosticMode = false;
                    break;
                case ProjectTypeEnum.Sandbox:
                    break;
                default:
                    throw new InvalidOperationException("Unknown project type");
            }

            // The extension is swapped before the type is stored. For example, tool.svm becomes
            // tool.exe when switching to either EXE type.
            _refresh.Config.OutputFile = Path.ChangeExtension(_refresh.Config.OutputFile, newExtension);
            _refresh.Config.ProjectType = type;
            _refresh.RefreshGuiState();
        }

        private void OutputFileBrowser_Click(object sender, RoutedEventArgs e)
        {
            if (GetOutputDirectory(_refresh.Config, Window.GetWindow(this)))
            {
                RefreshSettings();
                _refresh.RefreshGuiState();
            }
        }

        public static bool GetOutputDirectory(Configuration config, Window owner)
        {
            // Executable types are saved as .exe and all others as .svm.
            string extension = config.IsExecutableProjectType ? ".exe" : ".svm";

            CommonSaveFileDialog fd = new CommonSaveFileDialog(TelvoVex.UI.Resources.BuildSaveAsTitle);
            fd.InitialDirectory = BuildUI.GetFileDialogInitialDirectory(config);
            // With this set to false, the user can choose a folder that does not exist yet.
            fd.EnsurePathExists = false;
            fd.DefaultFileName = Path.GetFileName(config.CalculatedOutputFilePath);
            fd.Filters.Add(new CommonFileDialogFilter("Braretro Image", "*" + extension));
            fd.Filters.Add(new CommonFileDialogFilter("All Files", "*.*"));

            if (fd.ShowDialog(owner) == CommonFileDialogResult.Ok)
            {
                try
                {
                    string path = fd.FileName;
                    // The comparison with Filters.Count keeps the typed name when the last filter,
                    // All Files, is selected. Under the image filter a missing extension is added,
                    // so out\app becomes out\app.svm for a layer.
                    if (    fd.SelectedFileTypeIndex != fd.Filters.Count &&
                            !path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    {
                        path = path + extension;
                    }
                    config.OutputLocation = LongFile.GetDirectoryName(path);
                    config.OutputFile = LongFile.GetFileName(path);
                    return true;
                }
                catch (Exception exp)
                {
                    // A failure is only logged, and false is returned, so the caller does not
                    // refresh.
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while assigning path: {0}", exp);
                }
            }

            return false;
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the options popup between open and closed.
            outputOptions.IsOpen = !outputOptions.IsOpen;
        }
    }
}
