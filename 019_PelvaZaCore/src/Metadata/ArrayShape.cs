/*
 * Holds the array-shape part of a metadata signature: a rank, a count of dimension sizes followed
 * by the sizes, and a count of lower bounds followed by the bounds, all as compressed unsigned
 * integers. The constructor decodes these in that order from a blob reader, Write emits them in
 * the same order, and IsEquivalent compares two shapes field by field. Neither count is checked
 * against the rank.
 */
using System.Collections;
using System.IO;

namespace PelvaZa.Core.Metadata
{
    /// <summary>
    /// ArrayShape complex datatype.
    /// </summary>
    public class ArrayShape
    {

        protected uint      _ulRank;
        protected uint      _ulNumSizes;
        /// <summary>
        /// Holds the decoded size values in dimension order, one entry for each of the _ulNumSizes
        /// sizes.
        /// </summary>
        protected ArrayList _aSizes;
        protected uint      _ulNumLowBounds;
        protected ArrayList _aLowBounds;
        public uint Rank
        {
            get
            {
                return _ulRank;
            }
        }
        public uint NumSizes
        {
            get
            {
                return _ulNumSizes;
            }
        }
        public ArrayList Sizes
        {
            get
            {
                return _aSizes;
            }
        }
        public uint NumLowBounds
        {
            get
            {
                return _ulNumLowBounds;
            }
        }
        public ArrayList LowBounds
        {
            get
            {
                return _aLowBounds;
            }
        }

        /// <summary>
        /// Reads from the reader's current position and leaves it just past the shape. Running out
        /// of bytes anywhere in the shape is reported as an invalid signature rather than an
        /// end-of-stream error.
        /// </summary>
        public ArrayShape(BinaryReader reader)
        {
            try
            {
                // Determine how many dimensions the array has.
                _ulRank         = BlobHeap.GetBlobSize(reader);

                // Determine the length of each dimension.
                _ulNumSizes = BlobHeap.GetBlobSize(reader);
                _aSizes = new ArrayList();
                for (uint i = 0; i < _ulNumSizes; i++)
                {
                    _aSizes.Add(BlobHeap.GetBlobSize(reader));
                }

                // Determine the lower bound of each dimension.
                _ulNumLowBounds = BlobHeap.GetBlobSize(reader);
                _aLowBounds = new ArrayList();
                for (uint i = 0; i < _ulNumLowBounds; i++)
                {
                    _aLowBounds.Add(BlobHeap.GetBlobSize(reader));
                }
            }
            catch (EndOfStreamException)
            {
                throw new InvalidMetadataException(MessageTable.Messages.InvalidSignature);
            }
        }

        /// <summary>
        /// Writes the stored counts and then the list items. This round-trips only while each list
        /// holds exactly as many items as its count, which the constructor guarantees.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // Write the rank.
            BlobHeap.WriteCompressedUInt32(_ulRank,  writer);

            // Write the number of sizes.
            BlobHeap.WriteCompressedUInt32(_ulNumSizes,  writer);

            // Write the sizes of each dimension.
            foreach (uint ui in _aSizes)
            {
                BlobHeap.WriteCompressedUInt32(ui, writer);
            }

            // Write the number of low bounds.
            BlobHeap.WriteCompressedUInt32(_ulNumLowBounds,  writer);

            // Write the low bounds of each dimension.
            foreach (uint ui in _aLowBounds)
            {
                BlobHeap.WriteCompressedUInt32(ui, writer);
            }
        }

        /// <summary>
        /// The argument must not be null. Rank and both counts are compared first, so the index
        /// loops below never read past the end of either shape's lists.
        /// </summary>
        public bool IsEquivalent(ArrayShape shape)
        {
            if (_ulRank             != shape._ulRank        ||
                _ulNumSizes         != shape._ulNumSizes    ||
                _ulNumLowBounds     != shape._ulNumLowBounds)
            {
                return (false);
            }

            // For example, two rank-2 shapes with sizes [3, 4] and [3, 5] differ at i = 1, and the
            // method returns false.
            for (int i = 0; i < _ulNumSizes; i++)
            {
                if ((uint)_aSizes[i] != (uint)shape._aSizes[i])
                {
                    return (false);
                }
            }

            // Lower bounds are compared only after every size matches.
            for (int i = 0; i < _ulNumLowBounds; i++)
            {
                if ((uint)_aLowBounds[i] != (uint)shape._aLowBounds[i])
                {
                    return (false);
                }
            }

            return (true);
        }
    }
}
