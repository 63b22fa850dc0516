/*
 * Holds one 16-byte hash per block and writes them as a marker byte of 1 followed by the hashes;
 * Length counts both.
 */
using System.IO;
using Braretro.Sync.Security;

namespace Braretro.Sync.Protocol
{
	public class EncryptionContext
	{
		private Hash[] _hashes;

		public int Length { get; private set; }

		public EncryptionContext(Hash[] hashes)
		{
			_hashes = hashes;
			Length = 1;
			if (_hashes != null)
			{
				foreach (Hash h in hashes)
				{
					Length += h.Bytes.Length;
				}
			}
		}

		public void WriteStream(Stream s)
		{
			s.WriteByte(1);
			foreach (Hash h in _hashes ?? new Hash[0])
			{
				s.Write(h.Bytes, 0, h.Bytes.Length);
			}
		}

		public static EncryptionContext FromStream(Stream s, long count)
		{
			// A zero marker means no context, and no hashes follow it.
			if (Binary.ReadByte(s) == 0)
			{
				return null;
			}

			return new EncryptionContext(Hash.FromStream(s, count, Sha128.Length));
		}
	}
}
