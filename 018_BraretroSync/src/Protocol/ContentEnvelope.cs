/*
 * Record id 1, pairing a relative path with its ContentDescription and a set of flags. The body is
 * the version, a length-prefixed UTF-8 path, the description's own layout, then the flags as a
 * long. FromStream reads the flags only when the version is not 1.0.0.0. ReadSingleFromStream
 * compares the header length with Length, which includes the description's Length.
 */
using System;
using System.IO;
using System.Text;

namespace Braretro.Sync.Protocol
{
    public class ContentEnvelope : Binary
    {
        public const int Id = 1;
        public readonly Version CurrentVersion = new Version(1, 0, 0, 1);
        
        private string _relativePath;
        private ContentDescription _cd;
        private ContentEnvelopeFlags _flags;
		public const int headerLength = 16;

		public override long Length
		{
			get
			{
				// 16 = 12 version + 4 path length. Example: path "a/b" (3 bytes) with a 124-byte
				// description gives 16 + 3 + 124 + 8 = 151.
				return headerLength + Encoding.UTF8.GetByteCount(_relativePath) + _cd.Length + 8; // 8 bytes for ContentEnvelopeFlags
			}
		}

		public ContentEnvelope(string relativePath, ContentDescription cd, ContentEnvelopeFlags flags)
            : base(Id)
        {
            _relativePath = relativePath;
            _cd = cd;
            _flags = flags;
        }

        public ContentDescription ContentDescription
        {
            get { return _cd; }
        }

        public string RelativePath
        {
            get { return _relativePath; }
        }

        new public void WriteStream(Stream s)
        {
            base.WriteStream(s);
            BinaryVersion.WriteStream(s, CurrentVersion);
            byte[] pathBytes = Encoding.UTF8.GetBytes(_relativePath);
            Binary.WriteInt(s, pathBytes.Length);
            s.Write(pathBytes, 0, pathBytes.Length);
            _cd.WriteStream(s);
            Binary.WriteLong(s, (long)_flags);
        }

        public static ContentEnvelope FromStream(Stream stream)
        {
            Version v = BinaryVersion.FromStream(stream);

            // the next value is a length of a UTF encoded string
            int strLength = Binary.ReadInt(stream);
            if (strLength < 0)
            {
                throw new InvalidDataException("Invalid path length " + strLength);
            }
            byte[] strBytes = _ReadBytes(stream, strLength);
            string path = Encoding.UTF8.GetString(strBytes);

            ContentDescription c = ContentDescription.FromStream(stream);

            ContentEnvelopeFlags flags = ContentEnvelopeFlags.None;
            if (!v.Equals(new Version(1, 0, 0, 0)))
            {
                flags = (ContentEnvelopeFlags) Binary.ReadLong(stream);
            }
            return new ContentEnvelope(path, c, flags);
        }

        private static byte[] _ReadBytes(Stream stream, int count)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The buffer is capped at 4096 bytes, so a large declared length grows memory only
                // as data arrives. A count of 0 returns an empty array without reading.
                byte[] chunk = new byte[Math.Min(count, 4096)];
                int remaining = count;
                while (remaining > 0)
                {
                    int read = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // A Read of 0 means the stream ended before count bytes arrived.
                    if (read <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    ms.Write(chunk, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }
    }
}
