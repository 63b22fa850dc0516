#region Using Directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace PelvaZa.Platform
{
    /// <summary>
    /// Provides control over duplication for a handle and its access.
    /// </summary>
    [Flags]
    public enum DuplicateOptions : uint
    {
        /// <summary>
        /// CloseSource closes the source handle even when duplication fails, so the caller must not
        /// use or close it again.
        /// </summary>
        CloseSource = 0x00000001,
        SameAccess = 0x00000002,
    }

    /// <summary>
    /// Provides control over the handle permission settings.
    /// </summary>
    [Flags]
    public enum HandleFlags : uint
    {
        /// <summary>
        /// ProtectFromClose makes a close call on the handle fail until this flag is cleared again.
        /// </summary>
        Inherit = 0x00000001,
        ProtectFromClose = 0x00000002,
    }

    /// <summary>
    /// Provides memory page protection flags.
    /// </summary>
    [Flags]
    public enum MemoryProtection : uint
    {
        /// <summary>
        /// The low bits are page protections and the Sec values are section attributes; they share
        /// one enum only because the mapping call takes both in one argument.
        /// </summary>
        PageNoAccess = 0x01,
        PageReadOnly = 0x02,
        PageReadWrite = 0x04,
        PageWriteCopy = 0x08,
        SecImage = 0x1000000,
        SecReserve = 0x4000000,
        SecCommit = 0x8000000,
        SecNoCache = 0x10000000,
    }

    /// <summary>
    /// Defines the standard handles that can be used when spawning a new process.
    /// </summary>
    public enum StdHandle : uint
    {
        /// <summary>
        /// These are the Win32 STD_*_HANDLE values -10, -11 and -12 stored as unsigned, e.g. -10 is
        /// 0xFFFFFFF6.
        /// </summary>
        StdInputHandle = 0xFFFFFFF6,
        StdOutputHandle = 0xFFFFFFF5,
        StdErrorHandle = 0xFFFFFFF4,
    }

    /// <summary>
    /// Contains information about the current computer system. This includes the architecture and type of the processor, 
    /// the number of processors in the system, the page size, and other such information.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemInfo
    {
        /// <summary>
        /// The architecture of the processor. This member can be one of the following values. 
        /// Architecture values:  PROCESSOR_ARCHITECTURE_AMD64 (AMD64), PROCESSOR_ARCHITECTURE_IA64 (Intel Itanium), PROCESSOR_ARCHITECTURE_INTEL (x86).
        /// </summary>
        public ushort processorArchitecture;

        /// <summary>
        /// The reserved field keeps the native layout, so pageSize starts at offset 4; removing the
        /// field would shift every later member.
        /// </summary>
        private ushort reserved;

        /// <summary>
        /// The page size and the granularity of page protection and commitment. This is the page size used by the VirtualAlloc function.
        /// </summary>
        public uint pageSize;

        /// <summary>
        /// A pointer to the lowest memory address accessible to applications and dynamic-link libraries (DLLs). 
        /// </summary>
        public IntPtr minimumApplicationAddress;

        /// <summary>
        /// A pointer to the highest memory address accessible to applications and DLLs.
        /// </summary>
        public IntPtr maximumApplicationAddress;

        /// <summary>
        /// A mask representing the set of processors configured into the system. Bit 0 is processor 0; bit 31 is processor 31.
        /// </summary>
        public IntPtr activeProcessorMask;

        /// <summary>
        /// The number of logical processors in the current group.
        /// </summary>
        public uint numberOfProcessors;

        /// <summary>
        /// An obsolete member that is retained for compatibility with Windows NT 3.5 and Windows 3.1.
        /// </summary>
        public uint processorType;

        /// <summary>
        /// The granularity with which virtual memory is allocated. 
        /// </summary>
        public uint allocationGranularity;

        /// <summary>
        /// The architecture-dependent processor level.  
        /// </summary>
        public ushort processorLevel;

        /// <summary>
        /// The architecture-dependent processor revision.
        /// </summary>
        public ushort processorRevision;
    }
}
