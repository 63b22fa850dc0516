using System;
using System.IO;
using System.Security.Cryptography;
using Braretro.Sync.Protocol;

namespace Braretro.Sync.Security
{
	/// <summary>
	/// Fixed sixteen-byte digest read from the sync protocol: the first sixteen bytes of a SHA-256.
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

		/// <summary>
		/// The digest of count bytes of data from offset.
		/// </summary>
		public Sha128(byte[] data, int offset, int count)
			: this(_Sha256(data, offset, count), false)
		{
		}

		/// <summary>
		/// The first sixteen bytes of a SHA-256: of the given digest, or with hash set, of the
		/// SHA-256 of the given bytes.
		/// </summary>
		public Sha128(byte[] bytes, bool hash)
		{
			byte[] digest = hash ? _Sha256(bytes, 0, bytes.Length) : bytes;
			if (digest.Length < Length)
			{
				throw new Exception("Wrong byte length: expected at least " + Length + " found " + digest.Length);
			}

			_bytes = new byte[Length];
			Buffer.BlockCopy(digest, 0, _bytes, 0, Length);
		}

		public byte[] Bytes
		{
			get { return _bytes; }
		}

		private static byte[] _Sha256(byte[] data, int offset, int count)
		{
			using (SHA256 sha = SHA256.Create())
			{
				return sha.ComputeHash(data, offset, count);
			}
		}

		public static Sha128 FromStream(Stream s)
		{
			byte[] buff = new byte[Length];
			Binary.ReadFully(s, buff);
			return new Sha128(buff);
		}
	}
}
