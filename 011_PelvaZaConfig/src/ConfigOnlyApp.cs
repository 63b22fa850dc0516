namespace PelvaZa.Config
{
    // This class is used to run GUI-less tasks
    public class ConfigOnlyApp : IConfigApp
    {
        Configuration _config;

        /// <summary>
        /// Holds a configuration for tasks run without a GUI, so the GUI refresh hooks below do
        /// nothing.
        /// </summary>
        public ConfigOnlyApp(Configuration config)
        {
            _config = config;
        }

        public Configuration Config
        {
            get => _config;
            set => _config = value;
        }

        /// <summary>
        /// Left empty because there is no GUI state to refresh.
        /// </summary>
        public void RefreshGuiState()
        {
            // NOP
        }

        public void RefreshTitle()
        {
            // NOP
        }

        public void Reset()
        {
            // NOP
        }
    }
}
