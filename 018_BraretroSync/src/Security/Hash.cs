/*
 * Byte-array hash compared by content, so it can key dictionaries as in
 * ContentDescription.GetHashPositions. It is read from the protocol in runs of fixed length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Braretro.Sync.Protocol;

namespace Braretro.Sync.Security
{
	/// <summary>
	/// variable length hash
	/// </summary>
	public class Hash
	{
		private byte[] _bytes;

		public byte[] Bytes
		{
			get { return _bytes; }
		}

		public Hash(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentException("Hash bytes should not be null");
			}

			_bytes = bytes;
		}

		public override bool Equals(object obj)
		{
			Hash h = obj as Hash;
			if (h == null)
			{
				return false;
			}

			return h.Bytes.SequenceEqual(Bytes);
		}

		public override int GetHashCode()
		{
			// Packs up to the first four bytes little-endian: 01 02 03 04 05 gives 0x04030201.
			// Equal byte arrays always give equal codes.
			int length = Math.Min(4, _bytes.Length);
			int val = 0;
			for (int i = 0; i < length; i++)
			{
				val |= (_bytes[i] & 0xff) << (i * 8);
			}

			return val;
		}

		public static Hash[] FromStream(Stream s, long count, int hashLength)
		{
			if (count < 0)
			{
				throw new InvalidDataException("Invalid hash count " + count);
			}

			List<Hash> buff = new List<Hash>();
			// Each hash reads exactly hashLength bytes, and ReadFully throws if the stream ends
			// early.
			for (long i = 0; i < count; i++)
			{
				buff.Add(FromStream(s, hashLength));
			}

			return buff.ToArray();
		}

		public static Hash FromStream(Stream s, int hashLength)
		{
			byte[] b = new byte[hashLength];
			Binary.ReadFully(s, b);
			return new Hash(b);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(_bytes.Length * 2);
			foreach (byte b in _bytes)
			{
				// Lowercase hex, two characters per byte.
				sb.Append(b.ToString("x2"));
			}

			return sb.ToString();
		}
	}
}
