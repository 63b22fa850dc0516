using System;
using System.IO;
using Braretro.Sync.Protocol;

namespace Braretro.Sync.Security
{
	/// <summary>
	/// Fixed sixteen-byte digest read from the sync protocol.
	/// </summary>
	public class Sha128
	{
		public const int Length = 16;
		private byte[] _bytes;

		public Sha128(byte[] bytes)
		{
			// Rejects any array that is not exactly sixteen bytes.
			if (bytes.Length != Length)
			{
				throw new Exception("Wrong byte length: expected " + Length + " found " + bytes.Length);
			}

			_bytes = bytes;
		}

		public static Sha128 FromStream(Stream s)
		{
			byte[] buff = new byte[Length];
			Binary.ReadFully(s, buff);
			return new Sha128(buff);
		}
	}
}
