/*
 * Serializes as version, length-prefixed UTF-8 path, a long hash count and the raw hashes. When
 * read back, each hash is taken as Sha128.Length bytes.
 */
using System;
using System.IO;
using System.Text;
using Braretro.Sync.Security;

namespace Braretro.Sync.Protocol
{
	/// <summary>
	/// Record id 2 listing a path's block hashes. The client writes it in the hash PUT and reads
	/// the server's reply, the hashes it lacks, through Binary.ReadHashListFromStream.
	/// </summary>
	public class HashList : Binary
	{
		public const int Id = 2;
		public static Version CurrentVersion = new Version(1, 0, 0, 0);

		private string _relativePath;
		public Hash[] _blocks;

		public override long Length
		{
			get
			{
				long bytes = 0;
				foreach (Hash s in _blocks)
				{
					bytes += s.Bytes.Length;
				}
				// 16 = 12 version + 4 path length, then 8 for the count. Example: path "x" and two
				// 16-byte hashes give 16 + 1 + 8 + 32 = 57.
				return 16 + Encoding.UTF8.GetBytes(_relativePath).Length + 8 + bytes;
			}
		}

		public HashList(string relativePath, Hash[] blocks)
			: base(Id)
		{
			_relativePath = relativePath;
			_blocks = blocks;
		}

		public static HashList FromStream(Stream s)
		{
			// The version is read only to advance past it; its value is not checked.
			BinaryVersion.FromStream(s);
			int pathLength = Binary.ReadInt(s);
			if (pathLength < 0)
			{
				throw new InvalidDataException("Invalid path length " + pathLength);
			}
			// Negative lengths are rejected above, and ReadFully throws if the path is cut short.
			byte[] pathBytes = new byte[pathLength];
			Binary.ReadFully(s, pathBytes);
			long count = Binary.ReadLong(s);
			return new HashList(Encoding.UTF8.GetString(pathBytes), Hash.FromStream(s, count, Sha128.Length));
		}

		new public void WriteStream(Stream s)
		{
			base.WriteStream(s);
			BinaryVersion.WriteStream(s, CurrentVersion);
			byte[] pathBytes = Encoding.UTF8.GetBytes(_relativePath);
			Binary.WriteInt(s, pathBytes.Length);
			s.Write(pathBytes, 0, pathBytes.Length);
			Binary.WriteLong(s, _blocks.Length);
			foreach (Hash hash in _blocks)
			{
				s.Write(hash.Bytes, 0, hash.Bytes.Length);
			}
		}
	}
}
