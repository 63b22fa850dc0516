namespace Braretro.Common.Config {
    /// <summary>
    /// Provides access to a collection of shutdown shim settings.
    /// </summary>
    /// <remarks>
    /// <para>Inherits the add, remove, and retrieving features from <b>Shims</b></para>
    /// </remarks>
    public class ShutdownShims : Shims {
        /// <summary>
        /// Shutdown shims; identical to Shims apart from the handler name returned below.
        /// </summary>
        public ShutdownShims(Configuration config) : base(config) { }
        public override string Name { get { return "ShutdownShims"; } }
    }
}
