using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Ksync
{
    internal static class ProcessUtil
    {
        /// <summary>Kills the process and, where WMI can list them, its child processes first.</summary>
        public static void KillTree(int pid)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + pid))
                {
                    foreach (ManagementObject child in searcher.Get())
                        KillTree(Convert.ToInt32(child["ProcessId"]));
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Child processes of {0} not listed: {1}", pid, e.Message);
            }
            try
            {
                using (var process = Process.GetProcessById(pid))
                    process.Kill();
            }
            catch (ArgumentException) { } // already gone
            catch (InvalidOperationException) { }
            catch (Win32Exception) { } // ended between the lookup and the kill
        }
    }

    internal static class Workaround
    {
        /// <summary>The address as given: .NET 4's AbsoluteUri can unescape characters such as %2F.</summary>
        public static string SafeAbsoluteUri(Uri uri)
        {
            return uri.IsAbsoluteUri ? uri.OriginalString : uri.ToString();
        }
    }
}
