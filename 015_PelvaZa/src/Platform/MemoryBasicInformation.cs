#region Using Directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace PelvaZa.Platform
{
    /// <summary>
    /// Contains information about a range of memory in a virtual address region.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryBasicInformation
    {
        /// <summary>
        /// A pointer to the base address of the region of pages.
        /// </summary>
        public IntPtr baseAddress;

        /// <summary>
        /// A pointer to the base address of a range of pages allocated by the VirtualAlloc function. This pointer can be the same as the BaseAddress member.
        /// </summary>
        public IntPtr allocationBase;

        /// <summary>
        /// The memory protection option when the region was initially allocated. 
        /// </summary>
        public uint allocationProtect;

        /// <summary>
        /// The size of the region beginning at the base address in which all pages have identical attributes, in bytes.
        /// </summary>
        public UIntPtr regionSize;

        /// <summary>
        /// The state of the pages in the region. 
        /// </summary>
        public uint state;

        /// <summary>
        /// The access protection of the pages in the region.
        /// </summary>
        public uint protect;

        /// <summary>
        /// The type of pages in the region.
        /// </summary>
        public uint type;
    }
}
