using System;
using System.Collections.Generic;
using System.IO;

namespace Braretro.Common.Utility.Delta
{
	/// <summary>
	/// Builds an EditScript that turns the source stream into the target stream. The target is
	/// sampled at fixed offsets, and the source is searched for exact copies of those samples. Both
	/// streams must be seekable, because every byte read seeks first.
	/// </summary>
	public class DeltaEngine
	{
        /// <summary>
        /// The number of target samples. Each sample is a fixed-size window of the target that
        /// becomes one pattern in the matcher.
        /// </summary>
        public const int Samples = 2048;
        public const int SampleSize = 256;

        /// <summary>
        /// The source and target readers are shared with the byte properties and with the matcher.
        /// Every read seeks first, so the stream position is never relied on between calls.
        /// </summary>
        private BinaryReader _readerSource;
        private BinaryReader _readerTarget;

        private List<long> _listSampleOffsets;
        private PatternMatcherHitCollection _hits;

        // cursors and other interesting values
        private long _lSourceCursor, _lTargetCursor;

		/// <summary>
		/// Constructs a delta engine object to construct delta packages which
		/// convert the given source stream into the given target stream.
		/// </summary>
		public DeltaEngine(Stream sSource, Stream sTarget)
		{
            _readerSource = new BinaryReader(sSource);
            _readerTarget = new BinaryReader(sTarget);
		}

        /// <summary>
        /// Reads the single source byte at _lSourceCursor. The cursor must be below the source
        /// length, or ReadByte throws at end of stream.
        /// </summary>
        private byte SourceByte
        {
            get
            {
                _readerSource.BaseStream.Seek(_lSourceCursor, SeekOrigin.Begin);
                return _readerSource.ReadByte();
            }
        }

        /// <summary>
        /// Reads the single target byte at _lTargetCursor. The same bound applies against the
        /// target length.
        /// </summary>
        private byte TargetByte
        {
            get
            {
                _readerTarget.BaseStream.Seek(_lTargetCursor, SeekOrigin.Begin);
                return _readerTarget.ReadByte();
            }
        }

		/// <summary>
		/// A source or target shorter than one sample yields a single Insert item holding the whole
		/// target. Otherwise, target samples are matched against the source first, and then the
		/// target is walked from offset 0.
		/// </summary>
		public EditScript ConstructEditScript()
		{
            // construct return value
            EditScript script = new EditScript();

            // if the target file consists of fewer than 256 bytes,
            // we don't need any fancy algorithms to handle match detection;
            // we'll just construct an Insert edit script item and dump
            // the contents of the target file.
            if (_readerTarget.BaseStream.Length < SampleSize ||
                _readerSource.BaseStream.Length < SampleSize)
            {
                // ReadBytes reads from the target's current position, so the target stream is
                // expected to be at its start here.
                script.Add(new EditScriptItem(_readerTarget.ReadBytes((int)_readerTarget.BaseStream.Length)));

                return script;
            }

            PatternMatcher pm = new PatternMatcher(true);

            // construct the set of 2k samples from the target file,
            _listSampleOffsets = new List<long>();

            for (int i = 0; i < Samples; i++)
            {
                // Samples are spread evenly across the target. On a short target, neighbouring
                // indexes can map to the same offset and add identical patterns.
                _listSampleOffsets.Add(_SampleOffset(i, _readerTarget.BaseStream.Length));
                _readerTarget.BaseStream.Seek(_listSampleOffsets[i], SeekOrigin.Begin);

                pm.AddPattern(_readerTarget.ReadBytes(SampleSize));
            }

            // and get back the hits we'll need to reconstruct the file.
            _hits = pm.FindMatches(_readerSource);

            // finally, we traverse the target file, generating
            // edit script entries for either copies or inserts as
            // we go.
            _lTargetCursor = 0;

            // _lSourceCursor starts at its default of 0, so the first byte pair is compared at the
            // start of both streams.
            while (_lTargetCursor < _readerTarget.BaseStream.Length)
            {
                script.Add(_GetNextEditScriptItem());
            }

            return script;
        }

        private EditScriptItem _GetNextEditScriptItem()
        {
            // if the target has been consumed entirely...
            if (_lTargetCursor == _readerTarget.BaseStream.Length)
            {
                // why, we're done, of course.
                return null;
            }

            // if we still need to know where the source cursor is,
            // then we should construct a match edit script item.
            // Otherwise, we should construct a nonmatch edit script
            // item.
            if (_lSourceCursor != -1)
            {
                // When the bytes under both cursors are equal, a copy run starts. Otherwise the
                // next sample hit is looked up.
                if (_lSourceCursor < _readerSource.BaseStream.Length && SourceByte == TargetByte)
                {
                    return _GetMatchEditScriptItem();
                }
                else
                {
                    return _GetNonMatchEditScriptItem();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an edit script item listing a copy command.
        /// This command consists of a source offset, and a number of bytes
        /// to copy over. We incrementally examine our source and target streams
        /// to figure this information out.
        /// </summary>
        private EditScriptItem _GetMatchEditScriptItem()
        {
            // The run starts where the cursors already are. Both cursors advance together, byte
            // for byte.
            long lSourceOffset = _lSourceCursor;
            int iLength = 0;

            while (_lSourceCursor < _readerSource.BaseStream.Length && _lTargetCursor < _readerTarget.BaseStream.Length && SourceByte == TargetByte)
            {
                iLength++;
                _lSourceCursor++;
                _lTargetCursor++;
            }
            // For example, a run starting at source 100 over 40 equal bytes gives Copy(100, 40),
            // and both cursors end 40 bytes further on.
            return new EditScriptItem(lSourceOffset, iLength);
        }

        private EditScriptItem _GetNonMatchEditScriptItem()
        {
            // This finds the first sample index at or after the target cursor. A value of -1 means
            // there is no such sample.
            int iOffsetIndex = _GetNextSampleAfterOffset(_lTargetCursor);

            // if no hits at all, then that means we should dump the rest of the target file.
            if (iOffsetIndex == -1)
            {
                // seek the target to the correct position and dump the rest to the target.
                _readerTarget.BaseStream.Seek(_lTargetCursor, SeekOrigin.Begin);
                // The rest of the target, from the cursor to the end, goes into one Insert item.
                return new EditScriptItem(_readerTarget.ReadBytes(
                    (int)(_readerTarget.BaseStream.Length - _readerTarget.BaseStream.Position)));
            }

            // otherwise, look for the next sample that has a hit.
            int i = iOffsetIndex;

            // This skips samples whose pattern was never found in the source. GetHitsForPattern
            // returns null for those.
            for (; i < _listSampleOffsets.Count; i++)
            {
                // for this to be valid, there must be no ambiguous situation.
                if (_hits.GetHitsForPattern(i) != null)
                {
                    break;
                }
            }

            // no later sample was found in the source, so the rest of the target is inserted.
            if (i == _listSampleOffsets.Count)
            {
                _readerTarget.BaseStream.Seek(_lTargetCursor, SeekOrigin.Begin);
                return new EditScriptItem(_readerTarget.ReadBytes(
                    (int)(_readerTarget.BaseStream.Length - _readerTarget.BaseStream.Position)));
            }

            // determine the closest hit to the next sample.
            long lSourceOffset = _hits.GetHitsForPattern(i)[0];
            // The first stored hit is the lowest source offset found, because hits are added in
            // ascending scan order.
            long lTargetOffset = _listSampleOffsets[i];

            // while the source offset is bigger than the last place
            // we appended overlapping data, then we need to figure out where to start the file.
            while (lSourceOffset >= _lSourceCursor && lTargetOffset >= 0)
            {
                // These steps walk backwards from the sample hit, one byte at a time. The walk
                // never goes below the current source cursor.
                _readerSource.BaseStream.Seek(lSourceOffset, SeekOrigin.Begin);
                _readerTarget.BaseStream.Seek(lTargetOffset, SeekOrigin.Begin);

                // until we find a mismatch, since we know these indices
                // match
                if (_readerSource.ReadByte() != _readerTarget.ReadByte())
                {
                    // we're done if we find the first place we have a mismatch.
                    lSourceOffset++;
                    // The walk stepped onto a mismatching byte, so both offsets move forward again
                    // to the last matching pair.
                    lTargetOffset++;

                    break;
                }

                // otherwise, we need to move the two offsets back.
                lSourceOffset--;
                lTargetOffset--;
            }

            return null;
        }

        /// <summary>
        /// Returns the list entry for the next sample after a given offset.
        /// </summary>
        private int _GetNextSampleAfterOffset(long lOffset)
        {
            throw new Exception("The method or operation is not implemented.");
        }

		/// <summary>
		/// Spaces samples evenly so that the last one ends at the end of the file. Multiplying
		/// before dividing keeps the fractions. For example, with a 10,000-byte file: i=1024 gives
		/// 9744*1024/2048 = 4872, and i=2047 gives 9739. Max clamps files shorter than SampleSize
		/// to 0.
		/// </summary>
		public long _SampleOffset(int i, long lFilesize)
		{
			return Math.Max((lFilesize - SampleSize) * i / Samples, 0);
		}
	}
}
