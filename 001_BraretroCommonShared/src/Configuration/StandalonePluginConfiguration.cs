using Braretro.Common.Utility;
using Braretro.Common.Logging;

namespace Braretro.Common.Shared.Configuration
{
    public class StandalonePluginConfiguration : PluginConfiguration2
    {
        public StandalonePluginConfiguration()
            : base()
        {
            // no auto upgrading while in standalone mode
            this.ShouldAutoUpgrade = false;
        }
    }
}
