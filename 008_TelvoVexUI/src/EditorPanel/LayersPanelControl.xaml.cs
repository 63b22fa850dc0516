/*
 * A panel that lists layer packages in a grid, merging packages found on disk for the publisher
 * with those in the current config. Checking a row adds the package to the config, and unchecking
 * removes it; either change marks the config as changed and refreshes the title. Importing copies
 * each chosen file into the publisher's package directory under a unique .svm name. Deleting asks
 * for confirmation first, then drops the package from the list and the config and deletes its
 * cached file. _components is filled only by RefreshSettings, so that call must come before any
 * import or delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaZa.Config;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using static TelvoVex.UI.Interop.FileDialogs;

namespace TelvoVex.UI.EditorPanel
{
    /// <summary>
    /// Interaction logic for LayersPanelControl.xaml
    /// </summary>
    public partial class LayersPanelControl : UserControl
    {
        private IConfigApp _configApp;
        /// <summary>
        /// Packages found on disk for the publisher. Imports and deletes keep it in step, and the
        /// grid is rebuilt from it.
        /// </summary>
        private List<PackageDescription> _components;

        public LayersPanelControl(IConfigApp configApp)
        {
            InitializeComponent();
            _configApp = configApp;
            // Remove stays disabled until a grid selection exists. The add button keeps its
            // enabled state, so its image is set directly here.
            buttonRemove.IsEnabled = false;
            Helper.SetActionButtonImage(this, buttonAddFiles, "icon-file-import-solid{0}");

            // Add key bindings to the data grid.
            dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
        }

        /// <summary>
        /// Reloads the on-disk packages and rebuilds the grid. The XLayers button is enabled only
        /// for executable project types.
        /// </summary>
        public void RefreshSettings()
        {
            _RefreshComponents();
            buttonSvms.IsEnabled = _configApp.Config.IsExecutableProjectType;
        }

        #region Data Grid
        private void _RefreshComponents()
        {
            // The callback passed here shows the old-format warning at most once, guarded by a
            // persisted flag.
            _components = CustomPackages.GetCustomPackages(AppSettings.Publisher, _XLayerWarningCallback);
            _RefreshDataGrid();
        }

        private void _RefreshDataGrid()
        {
            // Union drops duplicates by equality, so a package that is both on disk and in the
            // config shows up as one row.
            dataGrid.ItemsSource = _components.Union(_configApp.Config.Packages.GetAllPackageDescriptions())
                .Select(c => new LayersPanelDataGridObject(_configApp, c)).ToList();
        }

        private void _XLayerWarningCallback()
        {
            // The flag is stored through Persistence, so once it is set the message is not shown
            // again.
            if (!Persistence.GetBool("WarnedXLayerUpgrade", false))
            {
                Persistence.SetValue("WarnedXLayerUpgrade", true.ToString());
                MessageBox.Show(TelvoVex.UI.Resources.OldXlayerFormatUnsupported, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
        
        /// <summary>
        /// A grid row wrapping one package; its IsSelected writes straight through to the config's
        /// package set.
        /// </summary>
        private class LayersPanelDataGridObject
        {
            private IConfigApp _configApp;
            private bool _isSelected;

            public PackageDescription Package { get; private set; }

            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    // The rows start with _isSelected read from the config, so when a binding
                    // writes back the same value, the config is not touched and not marked
                    // changed.
                    if (_isSelected != value)
                    {
                        _isSelected = value;

                        if (_isSelected)
                            _configApp.Config.Packages.Add(Package);
                        else
                            _configApp.Config.Packages.Remove(Package);

                        _configApp.Config.MarkChanged();

                        // Indicate the change.
                        _configApp.RefreshTitle();
                    }
                }
            }

            public string Name
            {
                get
                {
                    // When Name is null or empty, the Description is shown instead.
                    if (!string.IsNullOrEmpty(Package.Name))
                        return Package.Name;

                    return Package.Description;
                }
            }
            /// <summary>
            /// Commas become dots, e.g. "1,2,0" shows as "1.2.0".
            /// </summary>
            public string Version { get { return Package.Version.Replace(',', '.'); } }
            public string Publisher { get { return Package.Publisher; } }

            public LayersPanelDataGridObject(IConfigApp configApp, PackageDescription package)
            {
                _configApp = configApp;
                Package = package;
                _isSelected = _configApp.Config.Packages.Contains(package);
            }
        }

        #region Add / Remove

        private void ButtonAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var result = OpenMultiFile.Invoke(null, null, Messages.ImportComponentFilter, null);
            // A null result means the dialog was cancelled, so there is nothing to import.
            if (result == null)
                return;

            var destinationDirectory = CustomPackages.ConstructCustomPackagePath(AppSettings.Publisher);
            foreach (var file in result)
            {
                // Copy ALL our files into the destination directory.
                var componentPath = Path.Combine(destinationDirectory, Path.GetFileNameWithoutExtension(file));

                try
                {
                    // Figure out which path we're going to use. Handle duplicates.
                    var tempPath = componentPath;
                    // A free name is found by adding a counter: if "foo.svm" exists, "foo1.svm" is
                    // tried, then "foo2.svm", and so on.
                    componentPath += ".svm";
                    int i = 1;
                    while (File.Exists(componentPath))
                    {
                        componentPath = $"{tempPath}{i}.svm";
                        ++i;
                    }

                    // If it doesn't exist, copy to that path.
                    var desc = CustomPackages.GetDescription(file);
                    // A package already in the list raises an exception here, before any copy; the
                    // catch below reports it for this file and the loop goes on to the next one.
                    if (_components.Contains(desc))
                        throw new Exception(string.Format(Messages.ImportComponentExistsExceptionFormat1, desc));

                    // The cache path is recorded so that a later delete can find and remove the
                    // copied file.
                    desc.CachePath = componentPath;

                    Directory.CreateDirectory(Path.GetDirectoryName(componentPath));
                    File.Copy(file, componentPath);
                    _components.Add(desc);
                    // The grid is refreshed after each file, so earlier imports show even if a
                    // later file fails.
                    _RefreshDataGrid();
                }
                catch (Exception ex)
                {
                    // componentPath was chosen as a path that did not exist, so only a file copied
                    // in this attempt is removed.
                    if (File.Exists(componentPath))
                        File.Delete(componentPath);
                    ErrorDialog.Show(WindowUtil.GetCurrentWin32Window(), string.Format(Messages.ImportComponentErrorFormat, file, ex.Message), ex, System.Windows.Forms.MessageBoxIcon.Hand);
                }
            }
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        private void _DoDelete()
        {
            // With nothing selected, no dialog is shown.
            if (dataGrid.SelectedItems.Count <= 0)
                return;

            var sb = new StringBuilder();
            sb.AppendLine(Messages.RemoveComponentWarning);
            foreach (LayersPanelDataGridObject item in dataGrid.SelectedItems)
            {
                sb.Append(System.Environment.NewLine);
                sb.AppendFormat(" - {0}", item.Name);
            }

            // The default button is No, so pressing Enter keeps the packages.
            if (MessageBox.Show(sb.ToString(), CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                foreach (LayersPanelDataGridObject item in dataGrid.SelectedItems)
                {
                    // Each package is removed from the description store, the on-disk list and the
                    // config, and its cached file is deleted if it exists.
                    PackageDescription.RemovePackageDescription(item.Package);
                    _components.Remove(item.Package);
                    _configApp.Config.Packages.Remove(item.Package);
                    if (File.Exists(item.Package.CachePath))
                        File.Delete(item.Package.CachePath);
                }
                // The grid is rebuilt only after the loop, because the loop still reads
                // dataGrid.SelectedItems.
                _RefreshDataGrid();
            }
        }

        #endregion Add / Remove

        private void ButtonSvms_Click(object sender, RoutedEventArgs e)
        {
            // The title is refreshed only when the XLayers dialog closes with OK.
            using (var form = new FormXLayers(_configApp.Config.XLayers))
            {
                if (System.Windows.Forms.DialogResult.OK == form.ShowDialog())
                    _configApp.RefreshTitle();
            }
        }
        #endregion Data Grid

        #region Missing Images
        private void ButtonAddFiles_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every enable change, swapping to the "-disabled" image variant as needed.
            Helper.SetActionButtonImage(this, sender as Button, "icon-file-import-solid{0}");
        }

        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
        }
        #endregion Missing Images

        private void Components_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Keeps Remove enabled only while at least one row is selected.
            buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
        }
    }
}
