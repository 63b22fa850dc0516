/*
 * Hosts the metadata, startup, process and sandbox panels, all built on the same IConfigApp, and
 * passes RefreshSettings and Reset on to each of them in that fixed order.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Config;
using TelvoVex.Common;
using TelvoVex.UI.EditorPanel;

namespace TelvoVex.Controls
{
    public partial class SettingsPanelControl : UserControl
    {
        #region Fields

        IConfigApp _refresh;
        MetadataPanelControl _metadataPanel;
        StartupPanelControl _startupPanel;
        ProcessPanelControl _processPanel;
        SandboxPanelControl _sandboxPanel;

        #endregion

        #region "Control Settings"

        public SettingsPanelControl()
        {
            InitializeComponent();
            // A null background leaves the control transparent so the host's background shows
            // through.
            Background = null;
        }

        /// <summary>
        /// Each child panel is created and added to its own container here; an instance made with
        /// the parameterless constructor has none, and its RefreshSettings or Reset would throw
        /// NullReferenceException.
        /// </summary>
        public SettingsPanelControl(IConfigApp refresh) : this()
        {
            _refresh = refresh;

            _metadataPanel = new MetadataPanelControl(_refresh);
            propertiesPanel.Controls.Add(_metadataPanel);

            _startupPanel = new StartupPanelControl(_refresh);
            startupPanel.Controls.Add(_startupPanel);

            _processPanel = new ProcessPanelControl(_refresh);
            processPanel.Controls.Add(_processPanel);

            _sandboxPanel = new SandboxPanelControl(_refresh);
            sandboxPanel.Controls.Add(_sandboxPanel);
        }

        public void RefreshSettings()
        {
            _metadataPanel.RefreshSettings();
            _startupPanel.RefreshSettings();
            _processPanel.RefreshSettings();
            _sandboxPanel.RefreshSettings();
        }

        public void Reset()
        {
            _metadataPanel.Reset();
            _startupPanel.Reset();
            _processPanel.Reset();
            _sandboxPanel.Reset();
        }

        #endregion
    }
}
