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
        Configuration Config { get; set; }
    }
}
