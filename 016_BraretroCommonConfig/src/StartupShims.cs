/*
 * Names the startup shim list; everything else comes from the shared Shims collection.
 */
namespace Braretro.Common.Config {
    public class StartupShims : Shims {
        public StartupShims(Configuration config) : base(config) { }
        public override string Name {
            get { return "StartupShims"; }
        }
    }
}
