using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PelvaZa.Platform
{
    /// <summary>
    /// Kernel32 and ntdll calls used by the file mapping streams, the streamed layer and the
    /// session's pause and resume.
    /// </summary>
    public static class Win32
    {
        const uint GenericRead = 0x80000000;
        const uint GenericWrite = 0x40000000;
        public const uint ProcessSuspendResume = 0x0800;

        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATUS_BLOCK
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FILE_RENAME_INFORMATION
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool ReplaceIfExists;
            public IntPtr RootDirectory;
            public uint FileNameLength;
            public ushort FileName0;
        }

        public enum FILE_INFORMATION_CLASS
        {
            FileRenameInformation = 10,
        }

        /// <summary>
        /// Takes the managed access flags and passes the matching generic rights; FileMode and
        /// FileShare values equal the native creation disposition and share mode.
        /// </summary>
        public static SafeFileHandle CreateFile(string fileName, FileAccess access, FileShare share, IntPtr securityAttributes,
            FileMode mode, FileAttributes attributes, IntPtr templateFile)
        {
            uint rights = ((access & FileAccess.Read) != 0 ? GenericRead : 0) | ((access & FileAccess.Write) != 0 ? GenericWrite : 0);
            return CreateFileW(fileName, rights, (uint)share, securityAttributes, (uint)mode, (uint)attributes, templateFile);
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool GetFileSizeEx(SafeFileHandle file, out long size);

        [DllImport("kernel32", EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFileMapping(SafeFileHandle file, ref SecurityAttributes attributes,
            MemoryProtection protection, uint maximumSizeHigh, uint maximumSizeLow, string name);

        [DllImport("kernel32", EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFileMapping(SafeFileHandle file, IntPtr attributes,
            MemoryProtection protection, uint maximumSizeHigh, uint maximumSizeLow, string name);

        [DllImport("kernel32", SetLastError = true)]
        public static extern SafeMappedViewHandle MapViewOfFile(SafeFileHandle mapping, FileMapAccess access,
            uint offsetHigh, uint offsetLow, uint numberOfBytes);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FlushViewOfFile(SafeMappedViewHandle address, uint numberOfBytes);

        [DllImport("kernel32", SetLastError = true)]
        public static extern UIntPtr VirtualQuery(IntPtr address, out MemoryBasicInformation buffer, UIntPtr length);

        [DllImport("kernel32")]
        public static extern void GetSystemInfo(ref SystemInfo info);

        [DllImport("ntdll")]
        public static extern int NtSetInformationFile(IntPtr file, out IO_STATUS_BLOCK ioStatus, IntPtr information,
            int length, FILE_INFORMATION_CLASS informationClass);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("ntdll")]
        public static extern int NtSuspendProcess(IntPtr process);

        [DllImport("ntdll")]
        public static extern int NtResumeProcess(IntPtr process);

        // libc's, where Mono runs off Windows: processes are suspended and resumed by signal
        public const int SIGCONT = 18, SIGSTOP = 19;

        [DllImport("libc")]
        public static extern int kill(int pid, int signal);
    }
}
