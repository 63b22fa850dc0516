/*
 * Finds where equal-length byte patterns occur in a stream, using a rolling polynomial hash in
 * base 256 modulo a constant. Patterns are registered first and indexed by signature; FindMatches
 * then slides a window of the pattern size over the stream, updating the signature one byte at a
 * time, and confirms each signature hit byte by byte before recording it. AddPattern must come
 * before FindMatches, since the first pattern fixes the window size.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Braretro.Common.Utility.Delta
{
	public class PatternMatcher
	{
        /// <summary>
        /// Every signature stays below this value, which is below 2^54, so multiplying by 256 or by
        /// a byte stays below 2^62 and fits in Int64.
        /// </summary>
        public const Int64 Modulus = 18014398509481984 - 3;

        private bool _fExact;
        private int _iPatternSize;
        /// <summary>
        /// Holds 256 raised to the pattern size, modulo Modulus: the weight the oldest byte carries
        /// once a new byte has been pushed into the window.
        /// </summary>
        private Int64 _lHighByteSignature;
        private List<byte[]> _listPatterns;
        private List<Int64> _listSignatures;
        /// <summary>
        /// Maps a signature to the indices of all patterns sharing it, so duplicate or colliding
        /// patterns are each checked.
        /// </summary>
        private Dictionary<Int64, List<int>> _dictSignatures;

        public PatternMatcher(bool fExact)
        {
            _fExact = fExact;

            _listPatterns = new List<byte[]>();
            _listSignatures = new List<Int64>();
            _dictSignatures = new Dictionary<Int64, List<int>>();
        }

        /// <summary>
        /// Adds a pattern to the matcher.
        /// </summary>
        public int AddPattern(byte[] abPattern)
        {
            if (_iPatternSize == 0)
            {
                // set the pattern size.
                _iPatternSize = abPattern.Length;

                _lHighByteSignature = 1;

                for (int i = 0; i < _iPatternSize; i++)
                {
                    _lHighByteSignature = _PushZero(_lHighByteSignature);
                }
            }

            _listPatterns.Add(abPattern);

            Int64 lSignature = _ComputeSignature(abPattern);
            _listSignatures.Add(lSignature);

            if (!_dictSignatures.ContainsKey(lSignature))
            {
                _dictSignatures[lSignature] = new List<int>();
            }
            _dictSignatures[lSignature].Add(_listPatterns.Count - 1);

            return _listPatterns.Count - 1;
        }

        public PatternMatcherHitCollection FindMatches(BinaryReader reader)
        {
            PatternMatcherHitCollection hits = new PatternMatcherHitCollection();

            Int64 lWindowSignature = 0;

            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            lWindowSignature = _ComputeSignature(reader.ReadBytes(_iPatternSize));

            // Offsets run from 0 to length minus the pattern size, so each offset starts a full
            // window; if the stream is shorter than the patterns, the loop body never runs.
            for (int i = 0; i <= reader.BaseStream.Length - _iPatternSize; i++)
            {
                if (_dictSignatures.ContainsKey(lWindowSignature))
                {
                    foreach (int iPattern in _dictSignatures[lWindowSignature])
                    {
                        reader.BaseStream.Seek(i, SeekOrigin.Begin);

                        if (_ExplicitMatch(_listPatterns[iPattern], reader))
                        {
                            hits.Add(iPattern, i);
                        }
                    }
                }

                reader.BaseStream.Seek(i, SeekOrigin.Begin);
                byte b = reader.ReadByte();

                // Rolling step for a 3-byte window {a, b, c} to {b, c, d}: pushing d gives a·256^3
                // + b·256^2 + c·256 + d, then subtracting a times the high-byte weight 256^3
                // removes a; adding Modulus first keeps the result non-negative.
                if (i + _iPatternSize < reader.BaseStream.Length)
                {
                    reader.BaseStream.Seek(i + _iPatternSize, SeekOrigin.Begin);
                    lWindowSignature = _Push(lWindowSignature, reader.ReadByte());
                    lWindowSignature = (lWindowSignature + Modulus - _lHighByteSignature * b % Modulus) % Modulus;
                }
            }

            return hits;
        }

        private bool _ExplicitMatch(byte[] abPattern, BinaryReader reader)
        {
            for (int i = 0; i < abPattern.Length; i++)
            {
                if (reader.ReadByte() != abPattern[i])
                {
                    return false;
                }
            }
            return true;
        }

        private Int64 _ComputeSignature(byte[] abPattern)
        {
            Int64 lSignature = 0;
            // Bytes are pushed from first to last. For {1, 2}: push 1 gives 1, then push 2 gives
            // 1*256+2 = 258.
            for (int i = 0; i < abPattern.Length; i++)
            {
                lSignature = _Push(lSignature, abPattern[i]);
            }
            return lSignature;
        }

        private Int64 _Push(Int64 lSignature, byte b)
        {
            lSignature *= 256;
            lSignature %= Modulus;
            lSignature += b;
            lSignature %= Modulus;
            return lSignature;
        }

        private Int64 _PushZero(Int64 lSignature)
        {
            return _Push(lSignature, 0);
        }
    }
}
