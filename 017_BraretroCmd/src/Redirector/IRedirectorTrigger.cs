/*
 * Abstracts one action: asking for the redirector configuration to be reloaded.
 */
namespace Braretro.Cmd.Redirector
{
    public interface IRedirectorTrigger
    {
        void ReloadConfig();
    }
}
