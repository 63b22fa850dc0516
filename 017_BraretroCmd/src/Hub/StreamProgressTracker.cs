/*
 * Wraps a stream, passing reads and writes through while counting bytes and reporting download
 * progress for one item to a callback. Read counts the bytes actually returned and Write counts
 * the bytes requested; both go through TrackProgress, which limits reports to roughly one per 1%
 * of the expected total.
 */
namespace Braretro.Cmd.Hub
{
    using System.IO;
    using Braretro.Cmd.Ksync.SyncOperations;
    using Braretro.Cmd.Ksync.Status;

    /// <summary>
    /// A stream wrapper that keeps track of the progress of the downloaded content, reporting on a
    /// every delta 1%
    /// </summary>
    internal class StreamProgressTracker : Stream
    {
        public StreamProgressTracker(Stream underlyingStream, long maxLength, OnProgress progress, string item)
        {
            _underlyingStream = underlyingStream;
            _maxLength = maxLength;
            _progress = progress;
            _item = item;

            // Threshold in bytes. Integer division makes it 0 when maxLength is under 100, and
            // then every call that moves the count reports.
            _differenceBeforeNewReported = maxLength / 100;
        }

        public override void Flush()
        {
            _underlyingStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotImplementedException("Seeking not suppored");
        }

        public override void SetLength(long value)
        {
            _underlyingStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var ret = _underlyingStream.Read(buffer, offset, count);
            TrackProgress(ret);
            return ret;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _underlyingStream.Write(buffer, offset, count);
            TrackProgress(count);
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return _underlyingStream.CanWrite; }
        }

        public override bool CanRead
        {
            get { return _underlyingStream.CanRead; }
        }

        public override long Length
        {
            get { return _underlyingStream.Length; }
        }

        public override long Position
        {
            get
            {
                return _underlyingStream.Position;
            }

            set
            {
                _underlyingStream.Position = value;
            }
        }

        /// <summary>
        /// Closing the wrapper also closes the underlying stream, so the wrapper owns it.
        /// </summary>
        public override void Close()
        {
            _underlyingStream.Close();
        }

        /// <summary>
        /// Example with maxLength 1000 (threshold 10) and 4-byte reads: a report at 4 because
        /// nothing has been reported yet, then at 16 since 12 exceeds 10, then at 28. The final
        /// count is reported only if it also crosses the threshold.
        /// </summary>
        private void TrackProgress(int count)
        {
            _current += count;

            // A call that adds 0 bytes before any report still reports, because _lastReported
            // stays 0.
            var shouldReport = _lastReported == 0 || _current - _lastReported > _differenceBeforeNewReported;
            if (shouldReport)
            {
                _lastReported = _current;
                _progress(new SyncStatusOperation { Item = _item, Operation = "download", Progress = new SyncProgress { Current = _current, Total = _maxLength } });
            }
        }

        private readonly Stream _underlyingStream;
        private readonly long _maxLength;
        private readonly OnProgress _progress;
        private readonly string _item;

        private long _current;
        private long _lastReported;
        private readonly long _differenceBeforeNewReported;
    }
}
