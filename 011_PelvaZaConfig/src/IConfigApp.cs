using System.Windows.Forms;
using Xenocode.Client.Attributes;

namespace PelvaZa.Config
{
    /// <summary>
    /// Symbol names on this interface and its implementers are kept, since other code binds to them
    /// by name.
    /// </summary>
    [RenameSymbol(false, Inherit = true)]
    public interface IConfigApp
    {
        void RefreshTitle();
        void RefreshGuiState();
        /// <summary>Reloads every editor panel from the configuration (after a change such as the target architecture).</summary>
        void Reset();
        Configuration Config { get; set; }
    }
}
