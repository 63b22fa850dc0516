/*
 * Parses and writes a generic instantiation blob: a 0x0A header byte, an element count, then that
 * many Type entries, kept in order in Params.
 */
using System;
using Braretro.Common.Utility;
using System.IO;
using PelvaZa.Core.Specialized;

namespace PelvaZa.Core.Metadata
{
    public class Instantiation
    {
        protected TypeList _typelist;

        public TypeList Params
        {
            get { return _typelist; }
        }

        public Instantiation(TypeDefs typedefs, TypeRefs typerefs, TypeSpecs typespecs, byte[] abBlob)
        {
            _typelist = new TypeList();

            BinaryReader reader = new BinaryReader(new MemoryStream(abBlob));

            byte bHead = reader.ReadByte();

            if (bHead != 0x0A)
                throw new InvalidMetadataException(MessageTable.Messages.InvalidGenericTypeInstantiation);

            // The count comes from BlobHeap.GetBlobSize, mirroring the WriteCompressedUInt32 call
            // in Write. A blob 0A 02 followed by two type encodings yields two Params; any other
            // first byte throws before the count is read.
            uint ulRemainingBytes = BlobHeap.GetBlobSize(reader);

            while (ulRemainingBytes > 0)
            {
                _typelist.Add(new Type(typedefs, typerefs, typespecs, reader));
                ulRemainingBytes--;
            }
        }

        public void Write(TypeSpecs typespecs, BinaryWriter writer)
        {
            writer.Write((byte) 0x0A); // header, elemental type GENERICINST
            BlobHeap.WriteCompressedUInt32(_typelist.Count, writer); // number of elements

            // write out each element
            foreach (Type t in _typelist)
                t.Write(typespecs, writer);
        }
    }
}
