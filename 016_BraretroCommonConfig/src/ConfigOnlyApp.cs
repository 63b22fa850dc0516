namespace Braretro.Common.Config
{
    /// <summary>
    /// An IConfigApp service implementation that is independent of a virtual app, and exclusively contains a configuration
    /// </summary>
    public class ConfigOnlyApp : IConfigApp
    {
        /// <summary>
        /// Held as given; no null check is made here.
        /// </summary>
        private Configuration _config;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigOnlyApp(Configuration config)
        {
            _config = config;
        }
        
        /// <summary>
        /// Gets or sets the actual configuration object.  Do not leak this configuration - it is up to the caller to
        /// ensure that all replaced configurations are eventually deleted. 
        /// </summary>
        public Configuration Config
        {
            get
            {
                return _config;
            }
            set
            {
                // Replacing does not dispose or delete the previous configuration; the caller
                // still owns it.
                _config = value;
            }
        }

        /// <summary>
        /// Not used by this class
        /// </summary>
        public void RefreshGuiState() { }

        /// <summary>
        /// Not used by this class
        /// </summary>
        public void RefreshTitle() { }

        /// <summary>
        /// Not used by this class
        /// </summary>
        public void Reset() { }
    }
}
