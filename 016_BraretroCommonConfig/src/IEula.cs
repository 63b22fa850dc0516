/*
 * Supplies a licence agreement's text with its key and publisher, as three read-only strings.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    public interface IEula
    {
        [RenameSymbol(false)]
        string Eula { get; }
        string Key { get; }
        [RenameSymbol(false)]
        string Publisher { get; }
    }
}
