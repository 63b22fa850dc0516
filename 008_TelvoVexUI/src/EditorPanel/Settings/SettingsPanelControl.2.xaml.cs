/*
 * Hosts the four settings sub-pages: metadata, startup, process and sandbox. Each one shares the
 * same IConfigApp and is placed into its matching content host. Refresh calls fan out to all four
 * pages, while Reset reaches only the metadata page.
 */
using System.Windows.Controls;

namespace TelvoVex.UI.EditorPanel.Settings
{
    /// <summary>
    /// Interaction logic for SettingsPanelControl.xaml
    /// </summary>
    public partial class SettingsPanelControl : UserControl
    {
        private TelvoVex.Common.IConfigApp _configApp;
        private MetadataPanelControl _metadataPanel;
        private StartupPanelControl _startupPanel;
        private ProcessPanelControl _processPanel;
        private SandboxPanelControl _sandboxPanel;

        /// <summary>
        /// Builds the XAML only and creates no sub-pages. RefreshSettings and Reset rely on the
        /// sub-pages, which only the IConfigApp constructor creates.
        /// </summary>
        public SettingsPanelControl()
        {
            InitializeComponent();
            // Clears any background brush so the control has none of its own.
            Background = null;
        }

        public SettingsPanelControl(TelvoVex.Common.IConfigApp refresh) : this()
        {
            _configApp = refresh;
            _metadataPanel = new MetadataPanelControl(_configApp);
            propertiesPanel.Content = _metadataPanel;
            _startupPanel = new StartupPanelControl(_configApp);
            startupPanel.Content = _startupPanel;
            _processPanel = new ProcessPanelControl(_configApp);
            processPanel.Content = _processPanel;
            _sandboxPanel = new SandboxPanelControl(_configApp);
            sandboxPanel.Content = _sandboxPanel;
        }

        /// <summary>
        /// Refreshes the pages in a fixed order, with the sandbox page last.
        /// </summary>
        public void RefreshSettings()
        {
            _metadataPanel.RefreshSettings();
            _startupPanel.RefreshSettings();
            _processPanel.RefreshSettings();
            _sandboxPanel.RefreshSettings();
        }

        /// <summary>
        /// Only the metadata page is reset. The startup, process and sandbox pages keep their
        /// current state.
        /// </summary>
        public void Reset()
        {
            _metadataPanel.Reset();
        }
    }
}
