/*
 * A plugin is handed the Configuration during a build to change it.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false, Inherit = true)]
    public interface IPlugin
    {
        void PermuteConfigInBuild(Configuration config);
    }
}
