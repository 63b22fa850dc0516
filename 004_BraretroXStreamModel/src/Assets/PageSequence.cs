/*
 * Keeps an ordered list of distinct page numbers, each paired with a tick delta, and stores it in
 * a compact run-length binary form. Append is the only way pages are added. A page-to-position
 * dictionary makes it drop repeats, so each page keeps the place where it first appeared. Save
 * writes a version byte, the page count and then runs of consecutive pages. Load reads those runs
 * back through Append, so loaded pages all get a tick delta of zero. Most accessors lock on the
 * instance, but Length, GetTickDelta(int), ContainsPage, Sort, the Append overloads' callers and
 * the serializers do not.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Braretro.Common.Utility;
using Braretro.XStream.Model.Build;

namespace Braretro.XStream.Model.Assets { 
    public class PageSequence {

        public const int Version = 1;

        /// <summary>
        /// Parallel lists: the page at index n and the tick delta at index n belong to the same
        /// entry.
        /// </summary>
        private List<int> _lPages;
        private List<int> _lTickDeltas;

        /// <summary>
        /// Maps a page to the index it was appended at; Append consults it to reject duplicates.
        /// </summary>
        private Dictionary<int, int> _dictIndex;

        /// <summary>
        /// Out-of-range indexes throw from the underlying List.
        /// </summary>
        public int this[int i] {
            get {
                lock (this) {
                    return _lPages[i];
                }
            }
        }

        public int Length {
            get { return _lPages.Count; }
        }

        /// <summary>
        /// Returns -1 for an empty sequence, as LastPage does.
        /// </summary>
        public int FirstPage {
            get {
                lock (this) {
                    if (_lPages.Count > 0)
                        return _lPages[0];
                    else 
                        return -1;
                }
            }
        }

        public int LastPage {
            get {
                lock (this) {
                    if (_lPages.Count > 0)
                        return _lPages[_lPages.Count-1];
                    else
                        return -1;
                }
            }            
        }

        public PageSequence() {
            _lPages = new List<int>();
            _lTickDeltas = new List<int>();
            _dictIndex = new Dictionary<int, int>();
        }

        public void Append(int iPage) {
            this.Append(iPage, 0);
        }

        /// <summary>
        /// A page already present is ignored along with its tick delta, so its first position and
        /// delta are kept.
        /// </summary>
        public void Append(int iPage, int iTickDelta) {
            lock (this) {
                if (_dictIndex.ContainsKey(iPage))
                    return;

                _lPages.Add(iPage);
                _lTickDeltas.Add(iTickDelta);

                _dictIndex[iPage] = _lPages.Count - 1;
            }
        }

        /// <summary>
        /// Copies each entry of seq in order; pages this sequence already holds are skipped.
        /// </summary>
        public void Append(PageSequence seq) {
            for (int i = 0; i < seq.Length; i++)
                this.Append(seq[i], seq.GetTickDelta(i));
        }

        public void TrimFirst() {
            lock (this) {
                _lPages.RemoveAt(0);
                _lTickDeltas.RemoveAt(0);
            }
        }

        /// <summary>
        /// Removes the first i entries from both lists; RemoveRange throws if i exceeds Length, and
        /// the parameterless overload throws when the sequence is empty.
        /// </summary>
        public void TrimFirst(int i) {
            lock (this) {
                _lPages.RemoveRange(0, i);
                _lTickDeltas.RemoveRange(0, i);
            }
        }

        /// <summary>
        /// Copies up to length entries starting at i and stops at the end. For example, with Length
        /// 5, i = 3 and length 4, only entries 3 and 4 are copied. An i at or past Length yields an
        /// empty sequence.
        /// </summary>
        public PageSequence GetSubsequence(int i, int length) {
            PageSequence subsequence = new PageSequence();

            for (int j = i; j < i + length && j < this.Length; j++) {
                subsequence.Append(this[j], this.GetTickDelta(j));
            }

            return subsequence;
        }
   
        public bool StartsWith(int iPage) {
            lock (this) {
                return (_lPages.Count >= 1 && _lPages[0] == iPage);
            }
        }

        public bool EndsWith(int iPage) {
            lock (this) {
                return (_lPages.Count >= 1 && _lPages[_lPages.Count-1] == iPage);
            }
        }

        public int GetTickDelta(int i) {
            return _lTickDeltas[i];
        }

        /// <summary>
        /// Sums every delta into a long so that many int deltas cannot overflow the total.
        /// </summary>
        public long GetTickDelta() {
            lock (this) {
                long tickDelta = 0;

                for (int i = 0; i < _lTickDeltas.Count; i++)
                    tickDelta += _lTickDeltas[i];

                return tickDelta;
            }
        }

        public void Clear() {
            lock (this) {
                _lPages.Clear();
                _lTickDeltas.Clear();
                _dictIndex.Clear();
            }
        }

        /// <summary>
        /// True when this sequence's pages match the start of seq in the same order; an empty
        /// sequence is a prefix of any sequence.
        /// </summary>
        public bool IsPrefix(PageSequence seq) {
            if (this.Length > seq.Length)
                return false;

            for (int i = 0; i < this.Length; i++)
                if (this[i] != seq[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Order is ignored. Each page is found by a linear scan of seq, so the cost grows with the
        /// product of both lengths.
        /// </summary>
        public bool IsSubset(PageSequence seq) {
            if (this.Length > seq.Length)
                return false;
        
            //
            // We can't use a bit set here because the pages aren't
            // necessarily consecutive.  They can be outliers for
            // example.
            //

            for (int i = 0; i < this.Length; i++) {
                if (!seq.ContainsPage(_lPages[i]))
                    return false;
            }

            return true;
        }

        public bool ContainsPage(long l) {
            for (int i = 0; i < _lPages.Count; i++) {
                if (_lPages[i] == l)
                    return true;
            }

            return false;
        }

        public void Sort() {
            _lPages.Sort();
        }

        /// <summary>
        /// Format: a version byte, a uint page count, then one record per run of consecutive pages
        /// as written by _SavePages.
        /// </summary>
        public void Save(BinaryWriter writer) {
            writer.Write((byte) Version);

            writer.Write((uint) _lPages.Count);

            int i = 0;
            while (i < _lPages.Count)
                i = this._SavePages(i, writer);            

        }

        /// <summary>
        /// Extends the run while the next page is one more than the previous one and the run holds
        /// fewer than 127 pages. It returns the index after the run. For example, pages 5,6,7,20
        /// give a run of 3 at base 5 and then a run of 1 at base 20. The 127 cap keeps the count in
        /// 7 bits.
        /// </summary>
        private int _SavePages(int i, BinaryWriter writer) {
            int baseAddress = _lPages[i];

            int j = i + 1;
            while (j < _lPages.Count && j - i < 127 && _lPages[j] == (_lPages[j - 1] + 1)) {
                j++;            
            }

            sbyte nSeq = (sbyte)(j - i);

            //
            // We need to distinguish the case where we overflow the
            // 16 bit representation of the base address.  If we do
            // overflow that, just store it 32 bit and don't do any
            // deltas.  This is a hack and we don't expect it to
            // happen much.
            //

            if (baseAddress <= (UInt16.MaxValue))
            {
                writer.Write(nSeq);
                writer.Write((ushort)baseAddress);
            }
            else
            {
                // When the base exceeds 65535, adding 128 sets the high bit as a flag and the base
                // is written as a uint. For example, a run of 2 at 70000 writes byte 130 and then
                // uint 70000.
                writer.Write((byte)(nSeq + 128));
                writer.Write((uint)baseAddress);
            }
            
            return j;
        }

        public void Load(BinaryReader reader) {

            // Versions at or below Version load; newer ones are rejected.
            if (reader.ReadByte() > Version)
                throw new InvalidDataException("Forward sequence version");

            long nCount = reader.ReadUInt32();
            long nRead = 0;

            // The loop ends once the runs read hold nCount pages, whether or not Append keeps them.
            while (nRead < nCount)
                nRead += _LoadPages(reader);

        }

        /// <summary>
        /// Decodes one run record. It returns the run's count even when Append drops pages that
        /// were already present, so Load's total counts pages read rather than pages kept.
        /// </summary>
        private int _LoadPages(BinaryReader reader) {
            byte countAndFlag = reader.ReadByte();
            
            // Use flag in byte to say 32 or 16 bit
            bool is32BitBase = ((countAndFlag & 128) != 0);
            byte count = (byte)(countAndFlag & 127);
            int baseValue;
            if (is32BitBase)
                baseValue = (int)reader.ReadUInt32();
            else
                baseValue = reader.ReadUInt16();
            
            // Rebuilds the run as base, base+1, and so on; deltas are not stored in the format, so
            // each becomes 0.
            for (int i = 0; i < count; i++)
                this.Append(baseValue + i, 0);

            return count;
        }

        /// <summary>
        /// Hands the page list, in its current order, together with ModelCompiler.PageSize to
        /// SequencedFile.MakeSequencedFile.
        /// </summary>
        public void SaveXStream(Stream stmInput, Stream stmOuput, bool compress = true, bool forwardHeaders = false) {

            //
            // Call the helper function in SequencedFile
            //

            SequencedFile.MakeSequencedFile(stmInput, _lPages, stmOuput, ModelCompiler.PageSize, -1, compress, forwardHeaders);
        }

        #region object overrides

        /// <summary>
        /// Compares only the pages, in order; tick deltas do not affect equality.
        /// </summary>
        public override bool Equals(object obj) {
            PageSequence seq = obj as PageSequence;

            if (seq == null)
                return false;

            if (this.Length != seq.Length)
                return false;

            for (int i = 0; i < this.Length; i++)
                if (this[i] != seq[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Combines the length with the hash of the first page. Equal sequences have equal pages,
        /// so their hashes match. For example, [4,9] gives 2 + 4 = 6.
        /// </summary>
        public override int GetHashCode() {
            lock (this) {
				//
				//	Backup plan for an empty sequence is to return 0.
				//
				int	iSequenceHashCode = this.Length;

				if (this.Length > 0) {
					iSequenceHashCode = this[0].GetHashCode();
				}

				return this.Length.GetHashCode() + iSequenceHashCode;
			}
        }

        /// <summary>
        /// Prints up to the first 16 pages and adds " ... " when there are more than 17. The tail
        /// loop starts at Count-16 and runs only when that start is at least 16, so the last 16
        /// pages appear only for 32 or more. For example, 40 pages print pages 0–15, " ... ", then
        /// pages 24–39.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < _lPages.Count && i < 16; i++) {
                if (i != 0)
                    sb.Append(" ");
                
                sb.Append(_lPages[i].ToString());
            }

            if (_lPages.Count > 17)
                sb.Append(" ... ");

            for (int i = _lPages.Count - 16; i < _lPages.Count && i >= 16; i++) {
                if (i != _lPages.Count - 16)
                    sb.Append(" ");

                sb.Append(_lPages[i].ToString());
            }

            return sb.ToString();

        }
        #endregion
    }


}
