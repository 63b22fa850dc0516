/*
 * Defines the record that opens every TSync stream. After the 12-byte id and length header written
 * by Binary, its body is the three-int version followed by a length-prefixed UTF-8 signature.
 * Binary.ReadStream and ReadHashListFromStream reject any stream that does not start with it.
 */
using System;
using System.IO;
using System.Text;

namespace Braretro.Sync.Protocol
{
	public class BeginStream : Binary
	{
		public const int Id = 0;
		public Version Version { get; private set; }
		public const string Signature = "Ksync";

		public static readonly Version CurrentVersion = new Version(1, 0, 0, 0);
		public static BeginStream Current = new BeginStream(CurrentVersion);

		public override long Length
		{
			// 12 bytes of version and 4 of signature length, then the signature bytes: 16 + 5 = 21
			// here.
			get { return 16 + Encoding.UTF8.GetByteCount(Signature); }
		}

		public BeginStream(Version version) : base(Id)
		{
			Version = version;
		}

		public static BeginStream FromStream(Stream stream)
		{
			Version version = BinaryVersion.FromStream(stream);

			int signatureLength = Binary.ReadInt(stream);
			// The length is checked before the buffer is allocated, so a wrong value fails here
			// instead of sizing the buffer.
			if (signatureLength != Encoding.UTF8.GetByteCount(Signature))
			{
				throw new Exception("Invalid Ksync signature length " + signatureLength);
			}
			byte[] signatureBytes = new byte[signatureLength];
			Binary.ReadFully(stream, signatureBytes);
			string signature = Encoding.UTF8.GetString(signatureBytes);

			if (signature != Signature)
			{
				throw new Exception("Invalid Ksync signature " + signature);
			}

			return new BeginStream(version);
		}

		new public void WriteStream(Stream s)
		{
			base.WriteStream(s);
			BinaryVersion.WriteStream(s, Version);
			byte[] sigBytes = Encoding.UTF8.GetBytes(Signature);
			Binary.WriteInt(s, sigBytes.Length);
			s.Write(sigBytes, 0, sigBytes.Length);
		}
	}
}
