/*
 * Proxy protocols: SOCKS 5 (zero, default), SOCKS 4, HTTPS and HTTP.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum NetworkProxyType
    {
        Socks5, Socks4, Https, Http
    }
}
