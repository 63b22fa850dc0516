using System;
using System.IO;
using System.IO.Compression;
using Braretro.XStream.Model.Assets;

namespace Braretro.XStream.Client.Util
{
	/// <summary>
	///		A write-only stream that takes the bytes of a stream file (SequencedFile format), whole or
	///		in block ranges, and hands each decoded block to a callback. The bytes written may be
	///		copied, at their file offsets, to a cache file.
	/// </summary>
	public class SequencedFileDecoderStream : System.IO.Stream
	{
		public interface DecodedFileCallback
		{
			void OnBlockDecoded(int iSourceBlockId, int iTargetBlockId, byte[] abBlockBuffer, int iBlockStart, int cbBlock);
		}

		/// <summary>
		///		A byte range of the stream file; a length of -1 reads to the end of the file.
		/// </summary>
		public struct DecodingRange
		{
			public long ByteOffset;
			public long ByteLength;
		}

		private DecodedFileCallback _callback;
		private System.IO.Stream _stmCache;
		private string _sCacheFilePath;

		// Bytes received and not yet decoded, starting at file offset _lBufferStart.
		private MemoryStream _msBuffer = new MemoryStream();
		private long _lBufferStart;
		private long _lPosition;

		// Header values; _cBlocks is -1 until the header has been read.
		private int _cBlocks = -1;
		private int _cbBlock;
		private bool _fCompressed;
		private bool _fForwardHeaders;
		private bool _fTableRead;

		// Per block: file offset (-1 while unknown; one extra entry for the end), target, stored size.
		private long[] _alOffsets;
		private int[] _aiTargets;
		private int[] _acbStored;
		private bool[] _afDecoded;
		private int _cDecoded;
		// The offsets known form a prefix of _alOffsets of this length.
		private int _cKnownOffsets;

		public SequencedFileDecoderStream(DecodedFileCallback callback, System.IO.Stream stmCache)
		{
			_callback = callback;
			_stmCache = stmCache;
			_sCacheFilePath = (stmCache as FileStream)?.Name;
		}

		public string CacheFilePath
		{
			get { return _sCacheFilePath; }
		}

		/// <summary>
		///		True once every block has been decoded, so the cache file holds the whole stream file.
		/// </summary>
		public bool Cachable
		{
			get { return _cBlocks >= 0 && _cDecoded == _cBlocks; }
		}

		public bool NeedInitialization(int iOffset, int iLength)
		{
			if (_fTableRead)
				return false;
			// The header is read from the start of the file.
			_Reset(0);
			return true;
		}

		/// <summary>
		///		Bytes still needed, from the start of the file, before block ranges can be found.
		/// </summary>
		public long InitializationSize
		{
			get
			{
				if (_fTableRead)
					return 0;
				long lNeeded = (_cBlocks < 0) ? SequencedFile.HeaderSize : SequencedFile.HeaderSize + (long)_cBlocks * SequencedFile.EntrySize;
				long lHave = (_lBufferStart == 0) ? _msBuffer.Length : 0;
				return Math.Max(0, lNeeded - lHave);
			}
		}

		/// <summary>
		///		The bytes holding blocks iOffset to iOffset + iLength - 1 (iLength -1: to the end). The
		///		next write is taken to start there.
		/// </summary>
		public DecodingRange GetDownloadRange(int iOffset, int iLength)
		{
			// With compressed forward headers only the offsets of blocks already read are known,
			// so the range starts at the last known block before iOffset.
			int iFirst = Math.Min(iOffset, _cKnownOffsets - 1);
			int iEnd = iLength < 0 ? _cBlocks : Math.Min(iOffset + iLength, _cBlocks);
			long lEnd = (iEnd < _cBlocks && iEnd < _cKnownOffsets) ? _alOffsets[iEnd] : -1;
			DecodingRange r;
			r.ByteOffset = _alOffsets[iFirst];
			r.ByteLength = (lEnd < 0) ? -1 : lEnd - r.ByteOffset;
			_Reset(r.ByteOffset);
			return r;
		}

		public bool IsRangeDecoded(int iOffset, int iLength)
		{
			if (_cBlocks < 0)
				return false;
			int iEnd = iLength < 0 ? _cBlocks : iOffset + iLength;
			for (int i = iOffset; i < iEnd; i++)
			{
				if (i >= _cBlocks || !_afDecoded[i])
					return false;
			}
			return true;
		}

		public int GetTargetBlock(int iSourceBlock)
		{
			return _aiTargets[iSourceBlock];
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (_stmCache != null)
			{
				_stmCache.Seek(_lPosition, SeekOrigin.Begin);
				_stmCache.Write(buffer, offset, count);
			}
			if (_lPosition != _lBufferStart + _msBuffer.Length)
				_Reset(_lPosition);
			_msBuffer.Write(buffer, offset, count);
			_lPosition += count;
			try
			{
				_Decode();
			}
			catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
			{
				throw new SequenceDownloadException(e);
			}
		}

		private void _Reset(long lPosition)
		{
			_lPosition = lPosition;
			_lBufferStart = lPosition;
			_msBuffer.SetLength(0);
		}

		private void _Decode()
		{
			byte[] ab = _msBuffer.GetBuffer();
			long lEnd = _lBufferStart + _msBuffer.Length;

			if (_cBlocks < 0)
			{
				if (_lBufferStart != 0 || lEnd < SequencedFile.HeaderSize)
					return;
				_ReadHeader(new BinaryReader(new MemoryStream(ab, 0, SequencedFile.HeaderSize)));
			}
			if (!_fTableRead)
			{
				long lTableEnd = SequencedFile.HeaderSize + (long)_cBlocks * SequencedFile.EntrySize;
				if (_lBufferStart != 0 || lEnd < lTableEnd)
					return;
				BinaryReader reader = new BinaryReader(new MemoryStream(ab, SequencedFile.HeaderSize, (int)(lTableEnd - SequencedFile.HeaderSize)));
				_alOffsets[0] = lTableEnd;
				for (int i = 0; i < _cBlocks; i++)
				{
					_aiTargets[i] = reader.ReadInt32();
					_acbStored[i] = reader.ReadInt32();
					_alOffsets[i + 1] = _alOffsets[i] + _acbStored[i];
				}
				_cKnownOffsets = _cBlocks + 1;
				_fTableRead = true;
			}

			// Decode every whole block in the buffer, from the first block that starts in it.
			int iBlock = Array.BinarySearch(_alOffsets, 0, Math.Min(_cKnownOffsets, _cBlocks), _lBufferStart);
			if (iBlock < 0)
				iBlock = ~iBlock;
			for (; iBlock < _cBlocks && iBlock < _cKnownOffsets; iBlock++)
			{
				long lData = _alOffsets[iBlock];
				if (_fForwardHeaders)
				{
					if (lData + SequencedFile.EntrySize > lEnd)
						break;
					_aiTargets[iBlock] = BitConverter.ToInt32(ab, (int)(lData - _lBufferStart));
					_acbStored[iBlock] = BitConverter.ToInt32(ab, (int)(lData - _lBufferStart) + 4);
					lData += SequencedFile.EntrySize;
					_alOffsets[iBlock + 1] = lData + _acbStored[iBlock];
					_cKnownOffsets = Math.Max(_cKnownOffsets, iBlock + 2);
				}
				if (lData + _acbStored[iBlock] > lEnd)
					break;
				if (!_afDecoded[iBlock])
					_DecodeBlock(iBlock, ab, (int)(lData - _lBufferStart));
			}

			// Drop the bytes of the blocks done with; the rest start the buffer.
			long lKeep = (iBlock < _cBlocks && iBlock < _cKnownOffsets) ? _alOffsets[iBlock] : lEnd;
			if (lKeep > _lBufferStart)
			{
				byte[] abRest = new byte[lEnd - lKeep];
				Array.Copy(ab, (int)(lKeep - _lBufferStart), abRest, 0, abRest.Length);
				_msBuffer.SetLength(0);
				_msBuffer.Write(abRest, 0, abRest.Length);
				_lBufferStart = lKeep;
			}
		}

		private void _ReadHeader(BinaryReader reader)
		{
			if (reader.ReadUInt32() != SequencedFile.Signature)
				throw new InvalidDataException("Not a stream file");
			if (reader.ReadInt32() > SequencedFile.Version)
				throw new InvalidDataException("Forward stream file version");
			int iFlags = reader.ReadInt32();
			_fCompressed = (iFlags & SequencedFile.FlagCompressed) != 0;
			_fForwardHeaders = (iFlags & SequencedFile.FlagForwardHeaders) != 0;
			_cbBlock = reader.ReadInt32();
			int cBlocks = reader.ReadInt32();
			if (_cbBlock <= 0 || cBlocks < 0)
				throw new InvalidDataException("Bad stream file header");

			_alOffsets = new long[cBlocks + 1];
			_aiTargets = new int[cBlocks];
			_acbStored = new int[cBlocks];
			_afDecoded = new bool[cBlocks];
			for (int i = 0; i < cBlocks; i++)
				_acbStored[i] = _cbBlock;
			_cBlocks = cBlocks;
			if (!_fForwardHeaders)
				return;

			// With forward headers there is no table. Uncompressed blocks have a fixed size, so
			// every offset is known at once; compressed ones are found one after another.
			_cKnownOffsets = _fCompressed ? 1 : cBlocks + 1;
			for (int i = 0; i < _cKnownOffsets; i++)
				_alOffsets[i] = SequencedFile.HeaderSize + (long)i * (_cbBlock + SequencedFile.EntrySize);
			_fTableRead = true;
		}

		private void _DecodeBlock(int iBlock, byte[] ab, int iStart)
		{
			byte[] abBlock = ab;
			int iBlockStart = iStart;
			if (_fCompressed)
			{
				abBlock = new byte[_cbBlock];
				iBlockStart = 0;
				using (DeflateStream ds = new DeflateStream(new MemoryStream(ab, iStart, _acbStored[iBlock]), CompressionMode.Decompress))
				{
					int cbRead = 0, cb;
					while (cbRead < _cbBlock && (cb = ds.Read(abBlock, cbRead, _cbBlock - cbRead)) > 0)
						cbRead += cb;
					if (cbRead != _cbBlock)
						throw new InvalidDataException("Short stream file block");
				}
			}
			_afDecoded[iBlock] = true;
			_cDecoded++;
			_callback.OnBlockDecoded(iBlock, _aiTargets[iBlock], abBlock, iBlockStart, _cbBlock);
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return _lBufferStart + _msBuffer.Length; } }

		public override long Position
		{
			get { return _lPosition; }
			set { _lPosition = value; }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			_lPosition = (origin == SeekOrigin.Begin) ? offset : (origin == SeekOrigin.Current) ? _lPosition + offset : Length + offset;
			return _lPosition;
		}

		public override void Flush()
		{
			_stmCache?.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_stmCache?.Dispose();
			base.Dispose(disposing);
		}
	}
}
