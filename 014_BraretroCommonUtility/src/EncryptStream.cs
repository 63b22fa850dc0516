using System;
using System.IO;

namespace Braretro.Common.Utility
{
    /// <summary>
    /// XORs every byte read or written with the seed's byte for that offset: the byte at offset i
    /// from where the stream was wrapped takes byte (i mod 4) of the seed, lowest byte first.
    /// Reading and writing are the same operation, so one seed encrypts and decrypts. Seeks pass
    /// through to the base stream; closing leaves the base stream open.
    /// </summary>
    public class EncryptStream : Stream
    {
        private readonly Stream _base;
        private readonly int _seed;
        private readonly long _start;
        private long _offset;

        public EncryptStream(Stream baseStream, int seed)
        {
            _base = baseStream;
            _seed = seed;
            _start = baseStream.CanSeek ? baseStream.Position : 0;
        }

        private void _Xor(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] ^= (byte)(_seed >> (int)(((_offset + i) & 3) * 8));
            }
            _offset += count;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _base.Read(buffer, offset, count);
            _Xor(buffer, offset, n);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(buffer, offset, copy, 0, count);
            _Xor(copy, 0, count);
            _base.Write(copy, 0, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long pos = _base.Seek(offset, origin);
            _offset = pos - _start;
            return pos;
        }

        public override long Position
        {
            get { return _base.Position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override void Flush()
        {
            _base.Flush();
        }

        public override bool CanRead => _base.CanRead;
        public override bool CanSeek => _base.CanSeek;
        public override bool CanWrite => _base.CanWrite;
        public override long Length => _base.Length;
        public override void SetLength(long value) => _base.SetLength(value);
    }
}
