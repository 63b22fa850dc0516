using System;
using Braretro.Common.Utility.Win32;

namespace TelvoVex.Common
{
    /// <summary>
    /// Installs a service on this machine through the Windows service control manager (advapi32),
    /// so it runs on Windows only, with the rights to create services.
    /// </summary>
    public static class HostServiceInstaller
    {
        /// <summary>
        /// Creates a service of its own process that runs sCommandLine, started with Windows when
        /// fAutoStart is set and on demand otherwise. Throws when the service manager cannot be
        /// opened or the service cannot be created (for example, it exists already).
        /// </summary>
        public static void Install(string sCommandLine, string sName, string sFriendlyName, bool fAutoStart)
        {
            IntPtr hManager = Advapi.OpenSCManager(null, null, Advapi.SC_MANAGER_CREATE_SERVICE);
            if (hManager == IntPtr.Zero)
                throw new InvalidOperationException("Unable to open the service control manager.");
            try
            {
                IntPtr hService = Advapi.CreateService(hManager, sName, sFriendlyName, Advapi.SERVICE_ALL_ACCESS,
                    Advapi.SERVICE_WIN32_OWN_PROCESS, fAutoStart ? Advapi.SERVICE_AUTO_START : Advapi.SERVICE_DEMAND_START,
                    Advapi.SERVICE_ERROR_NORMAL, sCommandLine, null, 0, null, null, null);
                if (hService == IntPtr.Zero)
                    throw new InvalidOperationException(string.Format("Unable to create the service '{0}'.", sName));
                Advapi.CloseServiceHandle(hService);
            }
            finally
            {
                Advapi.CloseServiceHandle(hManager);
            }
        }
    }
}
