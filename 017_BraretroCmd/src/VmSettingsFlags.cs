using System.Collections.Generic;
using System.Linq;
using PelvaZa;

namespace Braretro.Cmd
{
    /// <summary>
    /// VM settings as the flag words a configuration holds: the reverse of
    /// VirtualAppSession.MakeSettingsListFromFlags(Ex), bit by bit.
    /// </summary>
    public static class VmSettingsFlags
    {
        public static uint MakeFlagsFromSettingsList(this IEnumerable<VmSettings> settings)
        {
            var wanted = new HashSet<VmSettings>(settings);
            uint flags = 0;
            for (int bit = 0; bit < 32; bit++)
            {
                if (VirtualAppSession.MakeSettingsListFromFlags(1u << bit).Any(wanted.Contains))
                {
                    flags |= 1u << bit;
                }
            }
            return flags;
        }

        public static ulong MakeFlagsExFromSettingsList(this IEnumerable<VmSettings> settings)
        {
            var wanted = new HashSet<VmSettings>(settings);
            ulong flags = 0;
            for (int bit = 0; bit < 64; bit++)
            {
                if (VirtualAppSession.MakeSettingsListFromFlagsEx(1UL << bit).Any(wanted.Contains))
                {
                    flags |= 1UL << bit;
                }
            }
            return flags;
        }
    }
}
