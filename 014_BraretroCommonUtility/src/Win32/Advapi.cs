using System;
using System.Runtime.InteropServices;

namespace Braretro.Common.Utility.Win32
{
    /// <summary>
    /// Currently implements service management support.
    /// </summary>
    public class Advapi
    {
        #region Service Manager Options

        /// <summary>
        /// The service manager can realistically enumerate services and allow connections.
        /// </summary>
        public const int SC_MANAGER_CONNECT = 0x0001;
        /// <summary>
        /// The service manager can create a service on the computer.
        /// </summary>
        public const int SC_MANAGER_CREATE_SERVICE = 0x0002;
        /// <summary>
        /// The service manager can otherwise enumerate services.
        /// </summary>
        public const int SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
        /// <summary>
        /// The service manager may lock the service manager.
        /// </summary>
        public const int SC_MANAGER_LOCK = 0x0008;
        /// <summary>
        /// The service manager can retrieve the lock status of the service manager.
        /// </summary>
        public const int SC_MANAGER_QUERY_LOCK_STATUS = 0x0010;
        /// <summary>
        /// Service manager can modify the boot configuration of the device.
        /// </summary>
        public const int SC_MANAGER_MODIFY_BOOT_CONFIG = 0x0020;
        /// <summary>
        /// Allows all access permissions to the service manager.
        /// </summary>
        public const int SC_MANAGER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE | SC_MANAGER_ENUMERATE_SERVICE | SC_MANAGER_LOCK | SC_MANAGER_QUERY_LOCK_STATUS | SC_MANAGER_MODIFY_BOOT_CONFIG);

        #endregion

        #region Service Types

        /// <summary>
        /// The service will be a kernel driver.
        /// </summary>
        public const int SERVICE_KERNEL_DRIVER = 0x00000001;
        /// <summary>
        /// The service will be a file system driver. This type of service can run in any mode.
        /// </summary>
        public const int SERVICE_FILE_SYSTEM_DRIVER = 0x00000002;
        /// <summary>
        /// The service will run the executable.
        /// </summary>
        public const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        /// <summary>
        /// The service will share its process.
        /// </summary>
        public const int SERVICE_WIN32_SHARE_PROCESS = 0x00000020;
        /// <summary>
        /// The service will allow user interaction.
        /// </summary>
        public const int SERVICE_INTERACTIVE_PROCESS = 0x00000100;

        #endregion

        #region Service Start Types

        /// <summary>
        /// The service will be loaded by the system loader.
        /// </summary>
        public const int SERVICE_BOOT_START = 0x00000000;
        /// <summary>
        /// The service will be loaded in the system.
        /// </summary>
        public const int SERVICE_SYSTEM_START = 0x00000001;
        /// <summary>
        /// The service will be automatically started by the service controller.
        /// </summary>
        public const int SERVICE_AUTO_START = 0x00000002;
        /// <summary>
        /// The service will be started manually.
        /// </summary>
        public const int SERVICE_DEMAND_START = 0x00000003;
        /// <summary>
        /// This service(?) will run in the system account.
        /// </summary>
        public const int SERVICE_SYSTEM = 0x00000003;

        #endregion

        #region Error Control Options

        /// <summary>
        /// The process starting the service will ignore the error.
        /// </summary>
        public const int SERVICE_ERROR_IGNORE = 0x00000000;
        /// <summary>
        /// The process starting the service will log the error in the event log and continue.
        /// </summary>
        public const int SERVICE_ERROR_NORMAL = 0x00000001;
        /// <summary>
        /// The process starting the service will log the error and then
        /// re-attempt to load it with a known good configuration (if booted with last known good).
        /// </summary>
        public const int SERVICE_ERROR_SEVERE = 0x00000002;
        /// <summary>
        /// If booted with last known good configuration, that will fail. If not, perform at SERVICE_ERROR_SEVERE.
        /// </summary>
        public const int SERVICE_ERROR_CRITICAL = 0x00000003;

        #endregion

        #region Service Access Rights

        /// <summary>
        /// This value specifies the right to read data from the service registry key. Windows does not use this value. (?)
        /// </summary>
        public const int GENERIC_READ = unchecked((int)0x80000000);
        /// <summary>
        /// This value specifies the right to delete the service key's data in the service registry key. (?)
        /// </summary>
        public const int DELETE = 0x10000;
        /// <summary>
        /// The STANDARD_RIGHTS_REQUIRED access type combines the DELETE, READ_CONTROL, WRITE_DAC, and WRITE_OWNER access types.
        /// </summary>
        public const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        /// <summary>
        /// The right to query the service configuration.
        /// </summary>
        public const int SERVICE_QUERY_CONFIG = 0x00000001;
        /// <summary>
        /// Changing the configuration will be allowed.
        /// </summary>
        public const int SERVICE_CHANGE_CONFIG = 0x00000002;
        /// <summary>
        /// Querying the status will be allowed.
        /// </summary>
        public const int SERVICE_QUERY_STATUS = 0x00000004;
        /// <summary>
        /// The right to enumerate dependents of the service.
        /// </summary>
        public const int SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        /// <summary>
        /// Starting this service will be allowed.
        /// </summary>
        public const int SERVICE_START = 0x00000010;
        /// <summary>
        /// The right to stop the service.
        /// </summary>
        public const int SERVICE_STOP = 0x00000020;
        /// <summary>
        /// The right to pause or continue the service.
        /// </summary>
        public const int SERVICE_PAUSE_CONTINUE = 0x00000040;
        /// <summary>
        /// The right to interrogate the service.
        /// </summary>
        public const int SERVICE_INTERROGATE = 0x00000080;
        /// <summary>
        /// The right to specify user-defined control codes.
        /// </summary>
        public const int SERVICE_USER_DEFINED_CONTROL = 0x00000100;
        /// <summary>
        /// Access to service will be allowed.
        /// </summary>
        public const int SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL);

        #endregion

        /// <summary>
        /// This returns a handle to the service manager.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        /// <summary>
        /// Strings are marshalled as ANSI by default. lpDependencies is a list separated by nulls
        /// that must end in two nulls, so several names need embedded "\0" characters and a
        /// trailing one. The call returns IntPtr.Zero on failure, and the handle must be closed
        /// with CloseServiceHandle. SetLastError is not set here, so Marshal.GetLastWin32Error is
        /// not reliable after this call.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpBinaryPathName,
            string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        /// <summary>
        /// Every handle from OpenSCManager, OpenService or CreateService must be passed here once.
        /// Closing it more than once, or using it after closing, is invalid.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern void CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Returns nonzero on success. Pass 0 and null for no arguments. The native parameter is an
        /// array of strings, so only a single argument can be given through this declaration.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern int StartService(IntPtr hService, int dwNumServiceArgs, string lpServiceArgVectors);

        /// <summary>
        /// Only this import sets SetLastError, so Marshal.GetLastWin32Error is meaningful only
        /// after this call returns IntPtr.Zero.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        /// <summary>
        /// The service is only marked for deletion. It is removed after it stops and all open
        /// handles to it are closed. Returns nonzero on success. The handle needs the DELETE right.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern int DeleteService(IntPtr hService);
    }
}
