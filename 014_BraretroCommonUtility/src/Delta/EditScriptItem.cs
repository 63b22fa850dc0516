/*
 * Represents one edit step, either copying a byte range or inserting literal bytes, together with
 * its binary form: a type byte, then for a copy an Int64 offset and an Int32 length, for an insert
 * an Int32 length and the bytes.
 */
using System;
using System.IO;

namespace Braretro.Common.Utility.Delta
{
    public class EditScriptItem
    {
        public EditScriptItemType Type;
        public long SourceOffset;
        public int Length;
        public byte[] Blob;

        public EditScriptItem(long lSourceOffset, int iLength)
        {
            Type = EditScriptItemType.Copy;
            SourceOffset = lSourceOffset;
            Length = iLength;
        }

        /// <summary>
        /// An insert built here leaves Length at 0; Save writes Blob.Length instead, so after a
        /// save and a load Length equals the blob size.
        /// </summary>
        public EditScriptItem(byte[] abBlob)
        {
            Type = EditScriptItemType.Insert;
            Blob = abBlob;
        }

        public EditScriptItem(BinaryReader reader)
        {
            // A type byte matching neither case leaves the other fields at their defaults.
            Type = (EditScriptItemType) reader.ReadByte();

            switch (Type)
            {
                case EditScriptItemType.Copy:
                    SourceOffset = reader.ReadInt64();
                    Length = reader.ReadInt32();
                    break;
                case EditScriptItemType.Insert:
                    Length = reader.ReadInt32();
                    Blob = reader.ReadBytes(Length);
                    break;
            }
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write((byte) Type);

            switch (Type)
            {
                case EditScriptItemType.Copy:
                    writer.Write(SourceOffset);
                    writer.Write(Length);
                    break;
                case EditScriptItemType.Insert:
                    writer.Write(Blob.Length);
                    writer.Write(Blob);
                    break;
            }
        }
    }
}
