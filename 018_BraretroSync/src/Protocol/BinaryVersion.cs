/*
 * Encodes a Version as three big-endian ints, 12 bytes: major, minor and revision. The build
 * component is not carried and always reads back as 0.
 */
using System;
using System.IO;

namespace Braretro.Sync.Protocol
{
    public static class BinaryVersion
    {
        public const int Length = 12;

        public static Version FromStream(Stream stream)
        {
            int major = Braretro.Sync.Protocol.Binary.ReadInt(stream);
            int minor = Braretro.Sync.Protocol.Binary.ReadInt(stream);
            int build = Braretro.Sync.Protocol.Binary.ReadInt(stream);
            // The third int goes back into the revision slot, matching what WriteStream wrote.
            return new Version(major, minor, 0, build);
        }

		public static void WriteStream(Stream s, Version version)
		{
			Braretro.Sync.Protocol.Binary.WriteInt(s, version.Major);
			Braretro.Sync.Protocol.Binary.WriteInt(s, version.Minor);
			Braretro.Sync.Protocol.Binary.WriteInt(s, version.Revision);
		}
    }
}
