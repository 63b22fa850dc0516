using System;
using System.Runtime.InteropServices;

namespace Braretro.Cmd.WindowsApi
{
    /// <summary>The shell32 call that tells Explorer file associations and shortcuts changed.</summary>
    public static class Shell32API
    {
        [Flags]
        public enum SHChangeNotifyFlags : uint
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHW = 0x0005,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x3000,
            SHCNF_NOTIFYRECURSIVE = 0x10000,
        }

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        static extern void _SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>Where shell32 is missing (Mono) there is no Explorer to tell.</summary>
        public static void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2)
        {
            if (Braretro.Common.Utility.Util.IsWindows) _SHChangeNotify(eventId, flags, item1, item2);
        }
    }
}
