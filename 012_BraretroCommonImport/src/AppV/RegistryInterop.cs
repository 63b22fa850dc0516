/*
 * Win32 bindings for mounting and dismounting a registry hive and for reading raw value type
 * codes. Load, QueryValueEx and Unload each call GetPrivileges first unless the shared static flag
 * is set, so the privilege setup runs once per process. Load mounts a hive file under HIVE_SUBKEY;
 * keys there can be read only after Load succeeds, and Unload releases the mount. Each wrapper
 * turns a nonzero Win32 result into a logged warning and returns false instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;


using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Braretro.Common.Import.AppV {
    /// <summary>
    /// P/Invoke wrappers that mount a hive file under HKEY_LOCAL_MACHINE\Braretro-App-V, which is the
    /// prefix RegistryImporter strips, and that read raw value types.
    /// </summary>
    public class RegistryInterop
    {
        /// <summary>
        /// Token access rights combined when opening the process token, so its privileges can be
        /// both changed and queried.
        /// </summary>
        public const Int32 TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const Int32 TOKEN_QUERY = 0x00000008;
        /// <summary>
        /// Attribute value that switches a privilege on inside TOKEN_PRIVILEGES.
        /// </summary>
        public const Int32 SE_PRIVILEGE_ENABLED = 0x00000002;
        /// <summary>
        /// Loading and unloading a hive needs both the restore and the backup privilege enabled on
        /// the calling token.
        /// </summary>
        public const string SE_RESTORE_NAME = "SeRestorePrivilege";
        public const string SE_BACKUP_NAME = "SeBackupPrivilege";

        /// <summary>
        /// Mirrors the Win32 LUID: a 64-bit identifier split into two 32-bit halves.
        /// </summary>
        public struct LUID
        {
            public Int32 LowPart;
            public Int32 HighPart;
        }
        /// <summary>
        /// Holds exactly one LUID and attributes pair inline, so PrivilegeCount is 1 and each
        /// privilege needs its own structure.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            public Int32 PrivilegeCount;
            public LUID Luid;
            public Int32 Attributes;
        }


        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern Int32 OpenProcessToken(Int32 ProcessHandle, Int32 DesiredAccess, ref Int32 tokenhandle);

        /// <summary>
        /// Returns the pseudo-handle for the current process; it needs no closing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetCurrentProcess();

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern Int32 LookupPrivilegeValue(string lpsystemname, string lpname, [MarshalAs(UnmanagedType.Struct)] ref LUID lpLuid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern Int32 AdjustTokenPrivileges(Int32 tokenhandle, Int32 disableprivs, [MarshalAs(UnmanagedType.Struct)] ref TOKEN_PRIVILEGES Newstate, Int32 bufferlength, Int32 PreivousState, Int32 Returnlength);

        public const UInt32 HKEY_LOCAL_MACHINE = 0x80000002;
        public const string HIVE_SUBKEY = "Braretro-App-V";

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int RegLoadKey(UInt32 hKey, String lpSubKey, String lpFile);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int RegUnLoadKey(UInt32 hKey, String lpSubKey);

        /// <summary>
        /// lpData is a StringBuilder, so the raw data bytes arrive as characters. lpcbData carries
        /// the buffer size in and the needed size out.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int RegQueryValueEx(SafeRegistryHandle hKey, String lpValueName, Int32[] lpReserved, out Int32 lpType, StringBuilder lpData, ref Int32 lpcbData);
        
        /// <summary>
        /// Shared by every public method. Once GetPrivileges has run, this flag makes the later
        /// calls skip it.
        /// </summary>
        private static bool gotPrivileges = false;
        /// <summary>
        /// Looks up the two privilege LUIDs, opens the process token, then enables each privilege
        /// with its own AdjustTokenPrivileges call.
        /// </summary>
        private static void GetPrivileges()
        {
            Int32 tokenHandle = 0;
            TOKEN_PRIVILEGES tokenRestorePrivilege = new TOKEN_PRIVILEGES();
            TOKEN_PRIVILEGES tokenBackupPrivilege = new TOKEN_PRIVILEGES();
            LUID luidRestorePrivilege = new LUID();
            LUID luidBackupPrivilege = new LUID();

            LookupPrivilegeValue(null, SE_RESTORE_NAME, ref luidRestorePrivilege);
            tokenRestorePrivilege.PrivilegeCount = 1;
            tokenRestorePrivilege.Attributes = SE_PRIVILEGE_ENABLED;
            tokenRestorePrivilege.Luid = luidRestorePrivilege;

            LookupPrivilegeValue(null, SE_BACKUP_NAME, ref luidBackupPrivilege);
            tokenBackupPrivilege.PrivilegeCount = 1;
            tokenBackupPrivilege.Attributes = SE_PRIVILEGE_ENABLED;
            tokenBackupPrivilege.Luid = luidBackupPrivilege;

            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tokenHandle);

            // Two calls are needed because each structure carries only one privilege.
            AdjustTokenPrivileges(tokenHandle, 0, ref tokenRestorePrivilege, 1024, 0, 0);
            AdjustTokenPrivileges(tokenHandle, 0, ref tokenBackupPrivilege, 1024, 0, 0);

            gotPrivileges = true;
        }

        /// <summary>
        /// Returns the subkey name through the out parameter even when the mount fails. On failure
        /// it logs the Win32 error text and returns false.
        /// </summary>
        public static bool Load(string file, out string hiveSubkey)
        {
            hiveSubkey = RegistryInterop.HIVE_SUBKEY;
            if (!gotPrivileges) GetPrivileges();
            int result = RegLoadKey(RegistryInterop.HKEY_LOCAL_MACHINE, RegistryInterop.HIVE_SUBKEY, file);
            if (result != 0)
            {
                var ex = new Win32Exception(result);
                ImportLog.LogWarning(ImportResources.UnableToLoadRegistryFormat, ex.Message);
                return false;
            }
            return true;
        }

        public static bool QueryValueEx(SafeRegistryHandle handle, string valueName, out int valueType, out StringBuilder value)
        {
            value = null;
            
            if (!gotPrivileges) GetPrivileges();


            // Starting buffer size. It doubles each time the call reports that the data did not
            // fit.
            int cbData = 1024;

            do
            {
                StringBuilder registryData = new StringBuilder((int)cbData);
                // The buffer size is passed in, and the call overwrites it with the size it wrote
                // or needs.
                int valueLen = registryData.Capacity;

                int result = RegistryInterop.RegQueryValueEx(handle, valueName, null, out valueType, registryData, ref valueLen);

                // 234 is ERROR_MORE_DATA. The sizes tried are 1024, 2048, 4096, 8192 and 16384;
                // after that the doubled size of 32768 ends the loop, which returns false with
                // value still null.
                if (result == 234)
                {
                    cbData *= 2;
                }
                else if (result != 0)
                {
                    var ex = new Win32Exception(result);
                    ImportLog.LogWarning(ImportResources.UnableToQueryRegistryFormat, ex.Message);
                    return false;
                }
                else
                {
                    value = registryData;
                    return true;
                }
            } while (cbData <= 16384);// somewhat arbitary limit on the size of the buffer

            return false;
        }

        /// <summary>
        /// "silent" only suppresses the warning; a failed unmount still returns false.
        /// </summary>
        public static bool Unload(bool silent = false)
        {
            if (!gotPrivileges) GetPrivileges();
            int result = RegUnLoadKey(HKEY_LOCAL_MACHINE, HIVE_SUBKEY);
            if (result != 0)
            {
                if (!silent)
                {
                    var ex = new Win32Exception(result);
                    ImportLog.LogWarning(ImportResources.UnableToUnloadRegistryFormat, ex.Message);
                }

                return false;
            }
            return true;
        }
    }
}
