/*
 * P/Invoke declarations for Remote Desktop Services session calls in wtsapi32.dll, plus a helper
 * that disconnects the caller's own session.
 */
using System;
using System.Runtime.InteropServices;

namespace Braretro.Cmd.WindowsApi
{
    public static class Wtsapi32
    {
        /// <summary>
        /// A zero handle and session -1 are the API's values for the local server and the current
        /// session.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        public static int WTS_CURRENT_SESSION = -1;
        public static int LOGONID_CURRENT = -1;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSConnectSession(
            int targetSessionId,
            int sourceSessionId,
            string password,
            bool wait
        );

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

        public static bool DisconnectCurrentSession()
        {
            // bWait false returns without waiting for the disconnect to complete; a false result
            // means failure, with details in the last Win32 error.
            return WTSDisconnectSession(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, false);
        }
    }
}
