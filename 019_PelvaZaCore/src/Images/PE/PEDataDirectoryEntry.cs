using System.IO;

namespace PelvaZa.Core.Images.PE
{
    /// <summary>
    /// One entry of the optional header's data directory: an RVA and a size.
    /// </summary>
    public class PEDataDirectoryEntry
    {
        /// <summary>
        /// Index of each directory in the optional header.
        /// </summary>
        public enum StandardHeaders
        {
            Export = 0,
            Resource = 2
        }

        public uint VirtualAddress;
        public uint Size;

        public PEDataDirectoryEntry(BinaryReader reader)
        {
            VirtualAddress = reader.ReadUInt32();
            Size = reader.ReadUInt32();
        }

        public bool ContainsRva(uint rva)
        {
            return rva >= VirtualAddress && (ulong)rva < (ulong)VirtualAddress + Size;
        }
    }
}
