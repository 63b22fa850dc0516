using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Braretro.Common.Utility.Compress.Zip.Compression.Streams
{
    /// <summary>
    /// A write-only stream that inflates the compressed bytes written to it and writes the
    /// inflated bytes to the base stream. Bytes written after the end of the compressed data are
    /// ignored. Closing it leaves the base stream open.
    /// </summary>
    public class InflatorOutputStream : Stream
    {
        private readonly Stream _baseOutputStream;
        private readonly Inflater _inflater;
        private readonly byte[] _buffer = new byte[4096];

        public InflatorOutputStream(Stream baseOutputStream, Inflater inflater)
        {
            _baseOutputStream = baseOutputStream;
            _inflater = inflater;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_inflater.IsFinished || count == 0)
            {
                return;
            }
            _inflater.SetInput(buffer, offset, count);
            int n;
            while ((n = _inflater.Inflate(_buffer)) > 0)
            {
                _baseOutputStream.Write(_buffer, 0, n);
            }
            if (_inflater.IsNeedingDictionary)
            {
                throw new InvalidDataException("Inflating needs a preset dictionary");
            }
        }

        public override void Flush()
        {
            _baseOutputStream.Flush();
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
