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
        /// Marshaling two ulong and uint fields here depends on how the declared types match the
        /// native signature.
        /// </summary>
        [DllImport("Shell32.dll")]
        static extern public void SHChangeNotify(ulong wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
