/*
 * Timestamp and flag bits for a piece of content, stored as a self-sized block: an int byte count
 * that includes itself, then whichever fields fit.
 */
using System;
using System.IO;

namespace Braretro.Sync.Protocol
{
	public class ContentMeta
	{
		public const int Length = 20;
		private long _ts;
		private Flags _flags;

		[Flags]
		public enum Flags : long
		{
			None = 0,
			Hidden = 1,
			IgnoreQuota = 2,
			CompoundStorage = 4
		}

		public ContentMeta(long ts, Flags flags)
		{
			_ts = ts;
			_flags = flags;
		}

		public void WriteStream(Stream s)
		{
			Binary.WriteInt(s, Length);
			Binary.WriteLong(s, _ts);
			Binary.WriteLong(s, (long)_flags);
		}

		public static ContentMeta FromStream(Stream s)
		{
			int length = Binary.ReadInt(s);
			int pos = 4;
			long ts = 0;
			if (pos + 8 <= length)
			{
				pos += 8;
				ts = Binary.ReadLong(s); // first 8 bytes are our timestamp
			}
			Flags flags = Flags.None;
			if (pos + 8 <= length)
			{
				pos += 8;
				flags = (Flags)Binary.ReadLong(s);
			}
			// Unknown trailing bytes are skipped, and fields that do not fit stay 0 and None. For
			// example, a length of 12 yields only the timestamp.
			while (pos < length)
			{
				Binary.ReadByte(s);
				pos++;
			}

			return new ContentMeta(ts, flags);
		}
	}
}
