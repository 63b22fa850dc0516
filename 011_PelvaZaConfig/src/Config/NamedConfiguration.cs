namespace PelvaZa.Config.Config
{
    /// <summary>
    /// A (name, configuration) pair used for VM setups, harvests, and other named configurations.
    /// </summary>
    public class NamedConfiguration
    {
        /// <summary>The name of the named configuration.</summary>
        public string Name { get; private set; }
        /// <summary>The configuration object.</summary>
        public Configuration Configuration  { get; private set; }

        /// <summary>Creates a instance using the specified name and configuration.</summary>
        public NamedConfiguration(string name, Configuration configuration)
        {
            // Neither value is checked for null.
            Name = name;
            this.Configuration = configuration;
        }

        /// <summary>Implicit operator that allows assigning a name config to a configuration object.</summary>
        public static implicit operator Configuration(NamedConfiguration namedConfig)
        {
            // A null pair throws here, so the conversion needs a non-null instance.
            return namedConfig.Configuration;
        }
    }
}
