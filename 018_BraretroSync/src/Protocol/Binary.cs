/*
 * Frames the TSync wire format. Each record is a big-endian int id and a big-endian long body
 * length, followed by the body that the subclass with that id writes and parses. ReadStream and
 * ReadHashListFromStream walk a stream that must open with a BeginStream and close with an
 * EndOfStream. They read each record through ReadSingleFromStream, which also checks the declared
 * length against the parsed record's Length. The static ReadInt, ReadLong, ReadFully, WriteInt and
 * WriteLong helpers give every protocol type the same big-endian encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Braretro.Sync.Protocol
{
    abstract public class Binary
    {
	    private int _Id;

		public Binary(int id)
		{
			this._Id = id;
		}

		/// <summary>
		/// Writes only the 12-byte header, and Length counts the body after it. Subclasses hide
		/// this with new, call it first, then append their body.
		/// </summary>
		public void WriteStream(Stream s)
		{
			WriteInt(s, _Id);
			WriteLong(s, Length);
		}

        // read till end of stream
        public static List<Binary> ReadStream(Stream stream)
        {
            // Returns only the records between BeginStream and EndOfStream; neither marker is
            // added. A stream that ends without EndOfStream fails with an EndOfStreamException
            // from ReadInt.
            List<Binary> ret = new List<Binary>();

            // assert BeginStream (v0)
            Binary begin = ReadSingleFromStream(stream);
			// they should not have read end of stream
			if (!(begin is BeginStream))
			{
				throw new Exception("Invalid TSync stream, expecting BeginStream");
			}

            bool keepGoing = true;
            while (keepGoing)
            {
                Binary b = ReadSingleFromStream(stream);
                if (b != null)
                {
                    // bail out early if we hit eos
                    if (b is EndOfStream)
                    {
                        keepGoing = false;
                    }
                    else
                    {
                        ret.Add(b);
                    }
                }                
            }

            return ret;
        }

        public static Binary ReadSingleFromStream(Stream stream)
        {
            Binary p;

            // The length is read before the body but compared only after parsing, so it does not
            // limit how many bytes the parser consumes.
            int id = ReadInt(stream);
            long length = ReadLong(stream);

            if (id == BeginStream.Id)
            {
                p = BeginStream.FromStream(stream);
            }
            else if (id == ContentEnvelope.Id)
            {
                p = ContentEnvelope.FromStream(stream);
            }
            else if (id == EndOfStream.Id)
            {
                p = new EndOfStream();
            }
            else
            {
                // Ids other than 0, 1 and -1 are rejected; a HashList record (id 2) is read by
                // ReadHashListFromStream.
                throw new Exception(string.Format("Unknown TSync Binary type {0}.", id));
            }

			// assert length
			long parsedLength = p.Length;
			// Example: a BeginStream body declares 21. Any other value means the sender and this
			// parser disagree on the layout, and the read stops.
			if (parsedLength != length)
			{
				throw new Exception(string.Format("Inconsistent Tsync Binary read length {0} expected {1}", parsedLength,
												  length));
			}

            return p;
        }

        /// <summary>
        /// Reads a stream holding one HashList between BeginStream and EndOfStream, as the server
        /// answers the hash PUT.
        /// </summary>
        public static HashList ReadHashListFromStream(Stream stream)
        {
            if (!(ReadSingleFromStream(stream) is BeginStream))
            {
                throw new Exception("Invalid TSync stream, expecting BeginStream");
            }

            int id = ReadInt(stream);
            long length = ReadLong(stream);
            if (id != HashList.Id)
            {
                throw new Exception(string.Format("Unexpected TSync Binary type {0}, expecting a hash list.", id));
            }
            HashList list = HashList.FromStream(stream);
            if (list.Length != length)
            {
                throw new Exception(string.Format("Inconsistent Tsync Binary read length {0} expected {1}", list.Length, length));
            }

            // Anything after the single hash list other than EndOfStream is rejected, so a reply
            // holding two lists fails.
            if (!(ReadSingleFromStream(stream) is EndOfStream))
            {
                throw new Exception("Invalid TSync stream, expecting EndOfStream");
            }
            return list;
        }

        public static int ReadInt(Stream stream)
        {
            int ch1 = stream.ReadByte();
            int ch2 = stream.ReadByte();
            int ch3 = stream.ReadByte();
            int ch4 = stream.ReadByte();
            // ReadByte returns -1 at end of stream, and OR-ing keeps the sign bit, so any missing
            // byte makes the combined value negative.
            if ((ch1 | ch2 | ch3 | ch4) < 0)
            {
                throw new EndOfStreamException();
            }
            return ((ch1 << 24) + (ch2 << 16) + (ch3 << 8) + ch4);
        }

        public static long ReadLong(Stream stream)
        {
            byte[] buff = new byte[8];
            // ReadFully, so a short read keeps reading and an early end of stream throws.
            ReadFully(stream, buff);
            // Big-endian, most significant byte first, matching WriteLong.
            return ((long) buff[0] << 56) +
                   ((long) (buff[1] & 255) << 48) +
                   ((long) (buff[2] & 255) << 40) +
                   ((long) (buff[3] & 255) << 32) +
                   ((long) (buff[4] & 255) << 24) +
                   ((buff[5] & 255) << 16) +
                   ((buff[6] & 255) << 8) +
                   ((buff[7] & 255) << 0);
        }

        public static byte ReadByte(Stream s)
        {
            int ch = s.ReadByte();
            if (ch == -1)
            {
                throw new EndOfStreamException();
            }
            return (byte) ch;
        }

		public static void ReadFully(Stream stream, byte[] buffer)
		{
			int bytesBuffered = 0;
			int last = 0;
			do
			{
				// Read may return fewer bytes than asked. The loop stops once the buffer is full
				// or Read returns 0.
				last = stream.Read(buffer, bytesBuffered, buffer.Length - bytesBuffered);
				bytesBuffered += last;
			} while (last > 0 && bytesBuffered < buffer.Length);

			// With a zero-length buffer, one Read of zero bytes runs and nothing is thrown.
			if (bytesBuffered < buffer.Length)
			{
				throw new EndOfStreamException();
			}
		}

		public static void WriteInt(Stream s, int i)
		{
			// Big-endian: 258 is written as 00 00 01 02, the order ReadInt expects.
			byte[] buff = new[]
				{ (byte)((i >> 24) & 0xFF)
				, (byte)((i >> 16) & 0xFF)
				, (byte)((i >>  8) & 0xFF)
				, (byte)((i >>  0) & 0xFF) };
			s.Write(buff, 0, buff.Length);
		}

		public static void WriteLong(Stream s, long l)
		{
			byte[] buff = new[]
				{ (byte)((l >> 56) & 0xFF)
				, (byte)((l >> 48) & 0xFF)
				, (byte)((l >> 40) & 0xFF)
				, (byte)((l >> 32) & 0xFF)
				, (byte)((l >> 24) & 0xFF)
				, (byte)((l >> 16) & 0xFF)
				, (byte)((l >>  8) & 0xFF)
				, (byte)((l >>  0) & 0xFF) };
			s.Write(buff, 0, buff.Length);
		}

		/// <summary>
		/// Size of the body only, excluding the 12-byte id and length header. Writers put it in the
		/// header, and ReadSingleFromStream checks it after parsing.
		/// </summary>
		abstract public long Length { get; }
	}
}
