/*
 * Reads and writes length-prefixed blocks in a binary stream shared with an outer reader or
 * writer. SizeWriter reserves a four-byte size slot and later fills it with the byte count from
 * its start position, slot included. SizeReader reads that count, turns it into an end position,
 * and makes every read past that end return a default value. Disposing either one leaves the
 * shared stream positioned after the block, so the outer code can continue from there.
 */
#region Using directives

using System;
using System.IO;
using System.Text;

#endregion //Using directives

namespace PelvaZa.Config {
    #region Classes

    class SizeReader : BinaryReader {
        BinaryReader _reader;
        long _lEndPosition;
        long _lInitialPosition;

        /// <summary>
        /// The start is taken before the size field, so the stored size counts its own four bytes.
        /// For example, start 100 and size 20 give an end of 120. Until a size is read, the end is
        /// Int64.MaxValue, meaning the block has no limit.
        /// </summary>
        public SizeReader(BinaryReader reader, bool fAtSizeValue)
            : base(reader.BaseStream) {
            _reader = reader;
            _lEndPosition = Int64.MaxValue;
            _lInitialPosition = reader.BaseStream.Position;
            if (fAtSizeValue) {
                OnSizeValue();
            }
        }
        public SizeReader(BinaryReader reader)
            : this(reader, true) {
        }
        /// <summary>
        /// Use this when the caller has already consumed cbRead bytes of a block of the given size.
        /// Starting at 104 with size 20 and cbRead 4, the end is again 120.
        /// </summary>
        public SizeReader(BinaryReader reader, int size, int cbRead)
            : this(reader, false) {
            _lEndPosition = _lInitialPosition + size - cbRead;
        }

        public void OnSizeValue() {
            int size = _reader.ReadInt32();
            _lEndPosition = _lInitialPosition + size;
        }

        #region Properties

        /// <summary>
        /// Only the current position is checked. Reads that start at or past the end yield false,
        /// zero, an empty array or an empty string.
        /// </summary>
        public bool CanRead {
            get { return _reader.BaseStream.Position < _lEndPosition; }
        }


        /// <summary>
        /// Bytes left before the block end, or before the stream end while no end is known.
        /// </summary>
        public long RemainingBytes {
            get { return Math.Min(_lEndPosition, _reader.BaseStream.Length) - _reader.BaseStream.Position; }
        }

        #endregion //Properties

        #region Public methods

        /// <summary>
        /// Skips any unread bytes of the block and clears the end. A second call, or a Dispose
        /// after this one, then leaves the stream where it is.
        /// </summary>
        public void DoneReading() {
            if (_lEndPosition != Int64.MaxValue)
            {
                _reader.BaseStream.Position = _lEndPosition;
                _lEndPosition = Int64.MaxValue;
            }
        }

        #endregion //Public methods

        #region Overrides

        /// <summary>
        /// The base Dispose is not called, so the shared stream stays open. A using block only
        /// moves the stream to the block end.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                DoneReading();
            }
        }
        public override bool ReadBoolean() {
            return (CanRead && _reader.ReadBoolean());
        }
        public override byte ReadByte() {
            return (CanRead ? _reader.ReadByte() : (byte)0);
        }
        public override byte[] ReadBytes(int count) {
            return (CanRead ? _reader.ReadBytes(count) : new byte[0]);
        }
        public override short ReadInt16() {
            return (CanRead ? _reader.ReadInt16() : (short)0);
        }
        public override int ReadInt32() {
            return (CanRead ? _reader.ReadInt32() : (int)0);
        }
        public override long ReadInt64() {
            return (CanRead ? _reader.ReadInt64() : (long)0);
        }
        public override string ReadString() {
            return (CanRead ? _reader.ReadString() : String.Empty);
        }
        public override ushort ReadUInt16() {
            return (CanRead ? _reader.ReadUInt16() : (ushort)0);
        }
        public override uint ReadUInt32() {
            return (CanRead ? _reader.ReadUInt32() : (uint)0);
        }
        public override ulong ReadUInt64() {
            return (CanRead ? _reader.ReadUInt64() : (ulong)0);
        }

        #endregion //Overrides
    }

    class SizeWriter : BinaryWriter {
        long _lOffsetStart;
        long _lOffsetSize;

        public SizeWriter(Stream stm) 
            : this(stm, true) {
        }
        public SizeWriter(Stream stm, bool fAtSizeLocation)
            : base(stm, Encoding.Unicode) {
            _lOffsetStart = BaseStream.Position;
            if (fAtSizeLocation) {
                OnSizeLocation();
            }
        }

        public void OnSizeLocation() {
            _lOffsetSize = BaseStream.Position;
            Write((int)0);
        }

        /// <summary>
        /// Writes the distance from the start to the current position into the slot, then returns
        /// to the current position. For example, start 200 and current position 234 store 34. The
        /// cast is unchecked, so a count above Int32.MaxValue wraps.
        /// </summary>
        public void OnFinished() {
            long lPosition = BaseStream.Position;
            BaseStream.Position = _lOffsetSize;
            Write(unchecked((int)(lPosition - _lOffsetStart)));
            BaseStream.Position = lPosition;
        }

        #region Overrides
        /// <summary>
        /// Disposing fills in the size. Passing false to the base leaves the stream open for the
        /// outer writer.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                OnFinished();
            }
            base.Dispose(false);
        }
        #endregion //Overrides
    }

    #endregion //Classes
}
