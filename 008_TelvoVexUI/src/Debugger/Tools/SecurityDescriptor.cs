using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace TelvoVex.UI.Debugger.Tools
{
    /// <summary>
    /// Reads the security descriptor of a thread of any process on this machine (Windows only:
    /// advapi32's GetSecurityInfo on the thread handle).
    /// </summary>
    public static class SecurityDescriptor
    {
        private const uint READ_CONTROL = 0x00020000;
        private const int SE_KERNEL_OBJECT = 6;
        private const uint OWNER_SECURITY_INFORMATION = 0x1;
        private const uint GROUP_SECURITY_INFORMATION = 0x2;
        private const uint DACL_SECURITY_INFORMATION = 0x4;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        [DllImport("advapi32.dll")]
        private static extern uint GetSecurityInfo(IntPtr handle, int objectType, uint securityInfo,
            out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr securityDescriptor);

        [DllImport("advapi32.dll")]
        private static extern uint GetSecurityDescriptorLength(IntPtr securityDescriptor);

        /// <summary>
        /// The owner, group and DACL of the thread, or null when the thread can't be opened or read.
        /// </summary>
        public static RawSecurityDescriptor GetThreadSecurityDescriptor(uint threadId)
        {
            IntPtr thread = OpenThread(READ_CONTROL, false, threadId);
            if (thread == IntPtr.Zero)
                return null;

            try
            {
                IntPtr owner, group, dacl, sacl, sd;
                if (GetSecurityInfo(thread, SE_KERNEL_OBJECT, OWNER_SECURITY_INFORMATION | GROUP_SECURITY_INFORMATION | DACL_SECURITY_INFORMATION,
                    out owner, out group, out dacl, out sacl, out sd) != 0)
                    return null;

                try
                {
                    var bytes = new byte[GetSecurityDescriptorLength(sd)];
                    Marshal.Copy(sd, bytes, 0, bytes.Length);
                    return new RawSecurityDescriptor(bytes, 0);
                }
                finally
                {
                    LocalFree(sd);
                }
            }
            finally
            {
                CloseHandle(thread);
            }
        }

        /// <summary>
        /// The descriptor in SDDL form, e.g. "O:BAG:SYD:(A;;0x1fffff;;;SY)".
        /// </summary>
        public static string GetSecurityDescriptorString(RawSecurityDescriptor sd)
        {
            return sd.GetSddlForm(AccessControlSections.All);
        }
    }
}
