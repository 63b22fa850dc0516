using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelvaZa.Core.Images.PE
{
    /// <summary>
    /// One 40-byte entry of the section table.
    /// </summary>
    public class SectionHeader
    {
        public string Name;
        public uint VirtualSize;
        public uint VirtualAddress;
        public uint SizeOfRawData;
        public uint PointerToRawData;
        public uint Characteristics;

        public SectionHeader(BinaryReader reader)
        {
            Name = Encoding.ASCII.GetString(reader.ReadBytes(8)).TrimEnd('\0');
            VirtualSize = reader.ReadUInt32();
            VirtualAddress = reader.ReadUInt32();
            SizeOfRawData = reader.ReadUInt32();
            PointerToRawData = reader.ReadUInt32();
            // Relocation and line-number pointers and counts are not used.
            reader.ReadBytes(12);
            Characteristics = reader.ReadUInt32();
        }
    }

    public class Section
    {
        private SectionHeader _header;

        public SectionHeader Header { get { return _header; } }
        public string Name { get { return _header.Name; } }
        public uint RVA { get { return _header.VirtualAddress; } }

        public Section(SectionHeader header)
        {
            _header = header;
        }

        /// <summary>
        /// A section spans the larger of its virtual and raw sizes.
        /// </summary>
        public bool ContainsRva(uint rva)
        {
            return rva >= RVA && (ulong)rva < (ulong)RVA + Math.Max(_header.VirtualSize, _header.SizeOfRawData);
        }
    }

    public class SectionList : List<Section>
    {
        /// <summary>
        /// Returns null when no section holds the RVA.
        /// </summary>
        public Section FindSectionForRva(uint rva)
        {
            foreach (Section s in this)
            {
                if (s.ContainsRva(rva))
                    return s;
            }
            return null;
        }
    }
}
