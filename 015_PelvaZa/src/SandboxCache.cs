/*
 * Places a sandbox's per-user registry cache under a key named from its path hash.
 */
using Microsoft.Win32;

namespace PelvaZa
{
    public class SandboxCache
    {
        public SandboxCache(Sandbox sandbox)
        {
            Sandbox = sandbox;
        }

        public Sandbox Sandbox { get; private set; }

        public RegistryKey RegistryRoot()
        {
            return Registry.CurrentUser;
        }

        public string RegistryPath()
        {
            var sSandboxHash = string.Format("{0,16:X16}", Sandbox.Hash());
            // The hash is printed as 16 hex digits with its halves swapped, so 0x0123456789ABCDEF
            // gives key 89ABCDEF01234567.
            return string.Format("{0}{1}", @"Software\Spoon\SandboxCache\", sSandboxHash.Substring(8) + sSandboxHash.Substring(0, 8));
        }
    }
}
