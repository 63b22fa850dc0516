/*
 * Hosts the four settings sub-panels, which all share one IConfigApp, and passes refresh and reset
 * calls on to them.
 */
using PelvaZa.Config;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.EditorPanel.Settings
{
    public partial class SettingsPanelControl : UserControl
    {
        private IConfigApp _configApp;
        private MetadataPanelControl _metadataPanel;
        private StartupPanelControl _startupPanel;
        private ProcessPanelControl _processPanel;
        private SandboxPanelControl _sandboxPanel;

        public SettingsPanelControl()
        {
            InitializeComponent();

            // A null Background lets the host's background show through this control.
            Background = null;
        }

        /// <summary>
        /// Chains to the parameterless constructor so that InitializeComponent runs and the named
        /// content hosts exist before each sub-panel is placed in them. Only this constructor
        /// creates the sub-panels, so RefreshSettings and Reset depend on it.
        /// </summary>
        public SettingsPanelControl(IConfigApp refresh) : this()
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

        public void RefreshSettings()
        {
            _metadataPanel.RefreshSettings();
            _startupPanel.RefreshSettings();
            _processPanel.RefreshSettings();
            _sandboxPanel.RefreshSettings();
        }

        /// <summary>
        /// Resets only the metadata panel; the other three panels keep their current state.
        /// </summary>
        public void Reset()
        {
            _metadataPanel.Reset();
        }
    }
}
