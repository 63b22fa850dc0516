using System;
using System.Collections;
using System.IO;
using System.Text;

namespace PelvaZa.Core.Images.PE
{
    /// <summary>
    /// One directory of the resource tree (type, name or language level). Named entries and
    /// numbered entries are kept apart, each in file order.
    /// </summary>
    [Serializable]
    public class ResourceTable
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public ushort MajorVersion;
        public ushort MinorVersion;
        public ArrayList NameEntries = new ArrayList();
        public ArrayList IdEntries = new ArrayList();

        public ResourceTable()
        {
        }

        /// <summary>
        /// Reads the directory at lBase + ulOffset, lBase being the file position of the resource
        /// section's root; the tree has three levels below the root.
        /// </summary>
        internal ResourceTable(PE pe, BinaryReader reader, long lBase, uint ulOffset, int iDepth)
        {
            if (iDepth > 3)
                throw new BadImageFormatException("The resource directory is nested too deeply.");
            reader.BaseStream.Position = lBase + ulOffset;
            Characteristics = reader.ReadUInt32();
            TimeDateStamp = reader.ReadUInt32();
            MajorVersion = reader.ReadUInt16();
            MinorVersion = reader.ReadUInt16();
            int nNamed = reader.ReadUInt16();
            int nIds = reader.ReadUInt16();
            uint[] aNames = new uint[nNamed + nIds];
            uint[] aOffsets = new uint[nNamed + nIds];
            for (int i = 0; i < aNames.Length; i++)
            {
                aNames[i] = reader.ReadUInt32();
                aOffsets[i] = reader.ReadUInt32();
            }
            for (int i = 0; i < aNames.Length; i++)
            {
                ResourceEntry re = new ResourceEntry(pe, reader, lBase, aNames[i], aOffsets[i], iDepth);
                (i < nNamed ? NameEntries : IdEntries).Add(re);
            }
        }
    }

    /// <summary>
    /// An entry of a resource directory: either a sub-directory (ResourceTable) or, at the
    /// language level, the resource's bytes (Data).
    /// </summary>
    [Serializable]
    public class ResourceEntry
    {
        public enum ResourceTypeId : uint
        {
            Rt_icon = 3,
            Rt_groupIcon = 14
        }

        public uint Id;
        public string Name;
        public uint CodePage;
        public byte[] Data;
        public ResourceTable ResourceTable;

        public ResourceEntry()
        {
        }

        internal ResourceEntry(PE pe, BinaryReader reader, long lBase, uint ulName, uint ulOffset, int iDepth)
        {
            // The high bit marks a name (a counted UTF-16 string) or a sub-directory; offsets are
            // from the root of the resource section.
            if ((ulName & 0x80000000) != 0)
            {
                reader.BaseStream.Position = lBase + (ulName & 0x7FFFFFFF);
                int cch = reader.ReadUInt16();
                Name = Encoding.Unicode.GetString(reader.ReadBytes(cch * 2));
            }
            else
            {
                Id = ulName;
            }

            if ((ulOffset & 0x80000000) != 0)
            {
                ResourceTable = new ResourceTable(pe, reader, lBase, ulOffset & 0x7FFFFFFF, iDepth + 1);
            }
            else
            {
                reader.BaseStream.Position = lBase + ulOffset;
                uint rvaData = reader.ReadUInt32();
                int cbData = reader.ReadInt32();
                CodePage = reader.ReadUInt32();
                pe.ReadAtRVA(rvaData, reader);
                Data = reader.ReadBytes(cbData);
            }
        }
    }
}
