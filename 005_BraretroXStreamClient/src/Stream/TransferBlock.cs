using System;
using Braretro.XStream.Model.Assets;
using XS = Braretro.XStream.Model.Automata;

namespace Braretro.XStream.Client.Stream
{
    ///
    /// <summary>
    /// Represents a byte chunk to be downloaded then decompressed.
    /// </summary>
    ///
    public class TransferBlock
    {
        ///
        /// <summary>
        /// Length indicating that the stream download will read to the end of the stream with no fixed length.
        /// </summary>
        ///
        public const long ReadToEndLength = -1;

        private ApplicationStreamManager _mgr;
        public readonly AssetTypes AssetType;
        private XS.Transition _e;
        private long _lXStream;
        private long _lOffset;
        private long _lLength;
        private long _lReceived;

        ///
        /// <summary>
        /// Prediction transition associated with this block.
        /// </summary>
        ///
        public XS.Transition Transition
        {
            get { return _e; }
        }

        ///
        /// <summary>
        /// Stream id associated with this block.
        /// </summary>
        ///
        public long XStream
        {
            get { return _lXStream; }
        }

        ///
        /// <summary>
        /// Block offset to download.
        /// </summary>
        ///
        public long Offset
        {
            get { return _lOffset; }
        }

        ///
        /// <summary>
        /// Block length to download.
        /// </summary>
        ///
        public long Length
        {
            get { return _lLength; }
        }

        ///
        /// <summary>
        /// Length received.
        /// </summary>
        ///
        public long Received
        {
            get { return _lReceived; }
        }

        ///
        /// <summary>
        /// Get a value indicating whether this block has been completed.
        /// </summary>
        ///
        public bool Completed
        {
            // Completion requires an exact match; a read-to-end block with length -1 never
            // completes by counting pages.
            get { return _lReceived == _lLength; }
        }

        ///
        /// <summary>
        /// Construct a region that describes a cacheline to be downloaded.
        /// </summary>
        ///
        public TransferBlock(ApplicationStreamManager mgr, AssetTypes type, XS.Transition e, long lXStream, long lOffset, long lLength)
        {
            _mgr = mgr;
            AssetType = type;
            _e = e;
            _lXStream = lXStream;
            _lOffset = lOffset;
            _lLength = lLength;

            // Since we don't prefetch meta blocks (they are not part of the prediction model), just set them to received.
            if (type == AssetTypes.MetaBlocks || type == AssetTypes.NativePrefetch)
            {
                _lReceived = _lLength;
            }
        }

        ///
        /// <summary>
        /// Notify the transfer block that another page has been received for this block.
        /// </summary>
        ///
        /// <param name="lPage">Index of the target page in the virtual application.</param>
        ///
        public void OnPageReceived(long lPage)
        {
            // Locked because pages are reported from both the download loop and decode callbacks;
            // the count and the manager notification stay in step.
            lock (this)
            {
                _lReceived++;
                _mgr.OnPageReceived(lPage);
            }
        }

        ///
        /// <summary>
        /// Overridden method to determine equality between one region and another object.
        /// </summary>
        ///
        /// <param name="obj">The other object to compare to this one.</param>
        ///
        /// <returns>True if the objects are equal - false otherwise.</returns>
        ///
        public override bool Equals(object obj)
        {
            TransferBlock b = obj as TransferBlock;
            if (b is null)
            {
                return false;
            }
            // Equality ignores the transition and the received count. GetHashCode is not
            // overridden, so hash-based collections will not treat equal blocks as one.
            return AssetType == b.AssetType && XStream == b.XStream && Offset == b.Offset && Length == b.Length;
        }

        ///
        /// <summary>
        /// Simple equality method comparing two regions.
        /// </summary>
        ///
        /// <param name="s1">First item to compare.</param>
        /// <param name="s2">Second item to compare.</param>
        ///
        /// <returns>True if the regions are equal - false otherwise.</returns>
        ///
        public static bool Equals(TransferBlock s1, TransferBlock s2)
        {
            // Here == is reference equality, which also makes two nulls equal.
            if (s1 == s2)
            {
                return true;
            }
            if ((s1 is null) || (s2 is null))
            {
                return false;
            }
            return s1.Equals(s2);
        }

        ///
        /// <summary>
        /// Overridden method to trace this region as a string in meaningful format for debug.
        /// </summary>
        ///
        /// <returns>This region represented as a string for trace where possible.</returns>
        ///
        public override string ToString()
        {
            return string.Format("Type: {3}, XStream: {0}, Offset: {1}, Length: {2}", XStream, Offset, Length, AssetType);
        }
    }
}
