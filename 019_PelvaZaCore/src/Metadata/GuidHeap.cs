/*
 * In-memory GUID heap that reads 16-byte entries from a stream, keeps each distinct GUID once, and
 * writes them back out. The constructor seeds a placeholder at index 0, so stored GUIDs get
 * indices from 1 and the writer leaves the placeholder out.
 */
using System;
using System.Collections;
using Braretro.Common.Utility;
using System.IO;

namespace PelvaZa.Core.Metadata
{
    public class GuidHeap
    {
        protected ArrayList _aGuids;
        protected Hashtable _hashGuids;

        public int Count
        {
            get { return _aGuids.Count; }
        }

        public bool WideHeap
        {
            // Count includes the placeholder. At 65536 entries or more, an index no longer fits in
            // 16 bits.
            get { return _aGuids.Count > 0xFFFF; }
        }

        public GuidHeap()
        {
            _aGuids = new ArrayList();
            _hashGuids = new Hashtable();

            InsertGuid(Guid.Empty);
        }

        public GuidHeap(BinaryReader reader, long llOffset, uint ulSize)
            : this()
        {
            // Integer division, so a size of 50 yields 3 entries and the trailing 2 bytes are
            // never read.
            uint ulRecords = ulSize/16;
            reader.BaseStream.Seek(llOffset, SeekOrigin.Begin);
            for (uint i = 0; i < ulRecords; i++)
            {
                Guid guid = new Guid(reader.ReadBytes(16));
                InsertGuid(guid);
            }
        }

        public Guid GetGuid(uint ulIndex)
        {
            if (ulIndex >= _aGuids.Count)
                throw new InvalidAssemblyException(MessageTable.Messages.InvalidHeapOffset);

            return (Guid) _aGuids[(int) ulIndex];
        }

        /// <summary>
        /// A duplicate returns the index of its first insertion instead of adding a new entry. For
        /// a new GUID, ArrayList.Add supplies the index, which is also recorded in the hashtable.
        /// </summary>
        public uint InsertGuid(Guid guid)
        {
            if (_hashGuids[guid] != null)
                return (uint) _hashGuids[guid];

            // otherwise add it and return new offset
            uint ulIndex = (uint) _aGuids.Add(guid);
            _hashGuids[guid] = ulIndex;

            return ulIndex;
        }

        public void Write(BinaryWriter writer)
        {
            // skip first element since its empty
            for (uint i = 1; i < _aGuids.Count; i++)
                writer.Write(((Guid) _aGuids[(int) i]).ToByteArray());
        }
    }
}
