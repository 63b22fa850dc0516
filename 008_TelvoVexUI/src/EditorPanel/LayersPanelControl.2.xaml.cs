/*
 * Lists the user's custom packages together with the packages already in the project config in a
 * data grid, where ticking a row adds that package to the config and unticking removes it. Import
 * copies the chosen files into the custom package directory under unique .svm names. Delete drops
 * the selected packages from the package store, the local list and the config, and removes their
 * cached files. RefreshSettings fills _components, which import and delete both use, so it has to
 * run before either of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvoVex.Common;
using TelvoVex.CaptureSuccess;
using System.IO;
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace TelvoVex.UI.EditorPanel
{
    public partial class LayersPanelControl : UserControl
    {
        /// <summary>
        /// Grid row wrapping one PackageDescription; its IsSelected edits the shared config
        /// directly.
        /// </summary>
        class LayersPanelDataGridObject
        {
            IConfigApp _configApp;
            bool _isSelected;

            public PackageDescription Package { get; private set; }
            public bool IsSelected
            {
                get { return _isSelected; }
                set
                {
                    // Acts only on a real change, so setting the same value again neither adds a
                    // duplicate nor marks the config changed.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        if (_isSelected) _configApp.Config.Packages.Add(Package);
                        else _configApp.Config.Packages.Remove(Package);
                        _configApp.Config.MarkChanged();

                        _configApp.RefreshTitle();
                    }
                }
            }
            public string Name
            {
                get
                {
                    // Falls back to Description when Name is null or empty.
                    if (!string.IsNullOrEmpty(Package.Name))
                    {
                        return Package.Name;
                    }

                    return Package.Description;
                }
            }
            /// <summary>
            /// Shows commas as dots, e.g. "1,2,0" is displayed as "1.2.0".
            /// </summary>
            public string Version { get { return Package.Version.Replace(',', '.'); } }
            public string Publisher { get { return Package.Publisher; } }

            public LayersPanelDataGridObject(IConfigApp configApp, PackageDescription package)
            {
                _configApp = configApp;
                Package = package;
                // Set on the field rather than the property, so building a row never marks the
                // config changed.
                _isSelected = _configApp.Config.Packages.Contains(package);
            }
        }

        IConfigApp _configApp;
        /// <summary>
        /// Custom packages found on disk plus those imported this session; null until
        /// _RefreshComponents runs.
        /// </summary>
        List<PackageDescription> _components;

        public LayersPanelControl(IConfigApp configApp)
        {
            this.InitializeComponent();
            _configApp = configApp;

            // Stays disabled until Components_SelectedCellsChanged sees a selection.
            this.buttonRemove.IsEnabled = false;

            // Sets the first image here, since the IsEnabledChanged handler only runs when the
            // state changes.
            Helper.SetActionButtonImage(this, this.buttonAddFiles, "icon-file-import-solid{0}");

            // The Delete key on the grid takes the same path as the Remove button.
            dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
        }

        public void RefreshSettings()
        {
            _RefreshComponents();

            // The Svms button is enabled only for executable project types.
            this.buttonSvms.IsEnabled = _configApp.Config.IsExecutableProjectType;
        }

        private void _RefreshComponents()
        {
            _components = CustomPackages.GetCustomPackages(AppSettings.Publisher, _XLayerWarningCallback);
            _RefreshDataGrid();
        }


        private void _RefreshDataGrid()
        {
            // Union keeps one entry for a package found both on disk and in the config. Rows are
            // rebuilt on every call, so each IsSelected is read again from the config.
            dataGrid.ItemsSource = _components.Union(_configApp.Config.Packages.GetAllPackageDescriptions()).Select(
                                        c => new LayersPanelDataGridObject(_configApp, c)).ToList();
        }

        private void _XLayerWarningCallback()
        {
            // The flag is persisted, so this warning appears at most once, not once per load.
            if (!Persistence.GetBool("WarnedXLayerUpgrade", false))
            {
                Persistence.SetValue("WarnedXLayerUpgrade", true.ToString());

                string message = TelvoVex.UI.Resources.OldXlayerFormatUnsupported;

                MessageBox.Show(message, CommonSettings.ProductNameFlavored,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ButtonAddFiles_Click(object sender, RoutedEventArgs e)
        {
            string[] files = Interop.FileDialogs.OpenMultiFile.Invoke(null, null, Messages.ImportComponentFilter, null);
            // A null result is treated as a cancelled dialog.
            if (files == null) return;

            string destinationDir = CustomPackages.ConstructCustomPackagePath(AppSettings.Publisher);

            foreach (string file in files)
            {
                string cacheLayerPath = Path.Combine(destinationDir, Path.GetFileNameWithoutExtension(file));

                // Each file is handled on its own, so a failure is reported and the loop moves on
                // to the next file.
                try
                {
                    string path = cacheLayerPath;
                    cacheLayerPath += ".svm";

                    int version = 1;

                    // If "foo.svm" exists, tries "foo1.svm", then "foo2.svm", until a free name is
                    // found.
                    while (File.Exists(cacheLayerPath))
                    {
                        cacheLayerPath = String.Format("{0}{1}.svm", path, version);
                        ++version;
                    }

                    PackageDescription pd = CustomPackages.GetDescription(file);

                    // Rejects a package that is already listed before anything is copied.
                    if (_components.Contains(pd))
                    {
                        throw new Exception(String.Format(Messages.ImportComponentExistsExceptionFormat1, pd));
                    }

                    pd.CachePath = cacheLayerPath;

                    Directory.CreateDirectory(Path.GetDirectoryName(cacheLayerPath));

                    File.Copy(file, cacheLayerPath);

                    _components.Add(pd);

                    _RefreshDataGrid();
                }
                catch (Exception ex)
                {
                    // Removes a copied file so that a failed import leaves no cache file behind.
                    if (File.Exists(cacheLayerPath))
                    {
                        File.Delete(cacheLayerPath);
                    }

                    ErrorDialog.Show(WindowUtil.GetCurrentWin32Window(), String.Format(Messages.ImportComponentErrorFormat, file, ex.Message), ex, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            _DoDelete();
        }

        private void _DoDelete()
        {
            // With no selection nothing happens, not even the prompt.
            if (dataGrid.SelectedItems.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(Messages.RemoveComponentWarning);

                foreach (LayersPanelDataGridObject item in dataGrid.SelectedItems)
                {
                    sb.Append(Environment.NewLine);
                    sb.AppendFormat(" - {0}", item.Name);
                }

                // No is the default button, so pressing Enter keeps the packages.
                MessageBoxResult result = MessageBox.Show(sb.ToString(), CommonSettings.ProductNameFlavored,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                {
                    foreach (LayersPanelDataGridObject item in dataGrid.SelectedItems)
                    {

                        // Each package is removed from the store, the local list and the config,
                        // and then its cached file is deleted.
                        PackageDescription.RemovePackageDescription(item.Package);
                        _components.Remove(item.Package);
                        _configApp.Config.Packages.Remove(item.Package);

                        if (File.Exists(item.Package.CachePath))
                        {
                            File.Delete(item.Package.CachePath);
                        }
                    }

                    // The grid is rebuilt once, after all removals.
                    _RefreshDataGrid();
                }
            }
        }

        void ButtonSvms_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits the config's XLayers, and the title is refreshed only when it
            // closes with OK.
            using (FormXLayers form = new FormXLayers(_configApp.Config.XLayers))
            {
                if (System.Windows.Forms.DialogResult.OK == form.ShowDialog())
                {
                    _configApp.RefreshTitle();
                }
            }
        }

        private void ButtonAddFiles_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Keeps the icon matched to the enabled state whenever it changes.
            Helper.SetActionButtonImage(this, sender as Button, "icon-file-import-solid{0}");
        }

        private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.SetActionButtonImage(this, sender as Button, "icon-trash-alt-solid{0}");
        }

        private void Components_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // The Remove button is enabled whenever at least one row is selected.
            this.buttonRemove.IsEnabled = dataGrid.SelectedItems.Count > 0;
        }
    }
}
