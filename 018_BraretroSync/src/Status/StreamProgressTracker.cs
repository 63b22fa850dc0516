/*
 * Stream wrapper that counts the bytes passing through Read or Write and reports download progress
 * to a callback. It reports on the first call, then each time the count has grown by more than one
 * percent of the total. Http.DownloadToStream starts it at the bytes already held and sets the
 * total to that plus Content-Length, so Current and Total are positions in the whole file.
 */
using System;
using System.IO;

namespace Braretro.Sync.Status
{
	public class StreamProgressTracker : Stream
	{
		private Stream _underlyingStream;
		private readonly long _maxLength;
		private readonly Action<SyncStatus> _progress;
		private readonly string _item;
		private long _current;
		private long _lastReported;
		private readonly long _differenceBeforeNewReported;

		public StreamProgressTracker(Stream underlyingStream, long currentProgress, long maxLength, Action<SyncStatus> progress, string item)
		{
			_underlyingStream = underlyingStream;
			_current = currentProgress;
			_maxLength = maxLength;
			_progress = progress;
			_item = item;
			// Example: a total of 1,000,000 gives 10,000, so the next report follows once more
			// than 10,000 new bytes are counted. Below a total of 100 this is 0, and every read of
			// at least one byte reports.
			_differenceBeforeNewReported = maxLength / 100; // percent
		}

		public void SetStream(Stream s)
		{
			_underlyingStream = s;
		}

		public override void Flush()
		{
			_underlyingStream.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotImplementedException("Seeking not suppored");
		}

		public override void SetLength(long value)
		{
			_underlyingStream.SetLength(value);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int result = _underlyingStream.Read(buffer, offset, count);
			TrackProgress(result);
			return result;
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
			get { return _underlyingStream.CanRead; } // not a bug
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
			get { return _underlyingStream.Position; }
			set { _underlyingStream.Position = value; }
		}

		public override void Close()
		{
			_underlyingStream.Close();
		}

		private void TrackProgress(int count)
		{
			_current += count;
			// A _lastReported of 0 forces a report. So the first call always reports, and while
			// the count stays 0, every call does.
			if (_lastReported == 0 || _current - _lastReported > _differenceBeforeNewReported)
			{
				_lastReported = _current;
				_progress(new SyncStatusOperation
				{
					Item = _item,
					Operation = "download",
					Progress = new SyncProgress
					{
						Current = _current,
						Total = _maxLength
					}
				});
			}
		}
	}
}
