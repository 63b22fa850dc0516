using System;
using System.Runtime.InteropServices;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Shell change notification used to tell the shell that file associations changed.
    /// </summary>
    public class Shell
    {

        public const ulong SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0x0000;
        /// <summary>
        /// The event id is passed to the native call as 32 bits, the size of its LONG parameter.
        /// </summary>
        static public void SHChangeNotify(ulong wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2)
        {
            SHChangeNotifyNative((uint)wEventId, uFlags, dwItem1, dwItem2);
        }

        [DllImport("Shell32.dll", EntryPoint = "SHChangeNotify")]
        static extern private void SHChangeNotifyNative(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
