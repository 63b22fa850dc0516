/*
 * Contract for the hosting application: it refreshes its title and GUI state, resets, and exposes
 * its Configuration.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false, Inherit = true)]
    public interface IConfigApp
    {
        void RefreshTitle();
        void RefreshGuiState();
        void Reset();

        Configuration Config { get; }
    }
}
