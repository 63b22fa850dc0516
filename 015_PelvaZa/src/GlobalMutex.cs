/*
 * Serializes work across processes with a named system mutex held for the lifetime of a
 * GlobalMutex object. The constructor opens or creates the mutex, widens its ACL on Windows, then
 * waits up to the timeout. It throws TimeoutException if the wait fails and treats an abandoned
 * mutex as acquired. Dispose releases only a mutex actually held, then closes the handle.
 * DebugOutput is a process-wide switch that traces entry, exit and time held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

namespace PelvaZa
{
    public class ManagerInUseException : Exception
    {
        public ManagerInUseException() :
            base("VirtualAppManager instance is already in use.")
        {
        }
    }

    /// <summary>
    /// A wrapper around System.Threading.Mutex to support built-in timeouts
    /// </summary>
    public class GlobalMutex : IDisposable
    {
        public static bool DebugOutput = false;

        string _name;
        Mutex _mutex;
        bool _hasHandle;

        /// <summary>
        /// Set by the field initializer before the constructor body runs, so the traced duration
        /// includes the wait.
        /// </summary>
        DateTime _startTime = DateTime.UtcNow;

        public GlobalMutex(TimeSpan timeout, string name)
        {
            if (DebugOutput) Trace.WriteLine(string.Format("Entering global mutex '{0}', started at {1}", name,
                _startTime.ToLocalTime()));

            _name = name;
            _mutex = new Mutex(false, name);

            // The ACL grants Everyone full control so processes running under other accounts can
            // open and wait on the same named mutex (Mono has no mutex ACLs).
            var allowEveryoneRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);
            if (Braretro.Common.Utility.Util.IsWindows)
                _mutex.SetAccessControl(securitySettings);

            try
            {
                _hasHandle = _mutex.WaitOne(timeout, false);
                if (_hasHandle == false)
                    throw new TimeoutException("Timeout waiting for exclusive access");
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing, but WaitOne still granted ownership,
                // so Dispose must release it.
                _hasHandle = true;
            }
        }

        public void Dispose()
        {
            if (_hasHandle)
                _mutex.ReleaseMutex();
            _mutex.Close();

            if (DebugOutput)
            {
                var endTime = DateTime.UtcNow;
                Trace.WriteLine(string.Format("Exiting global mutex '{0}', exited at {1} for duration of {2}", _name,
    endTime.ToLocalTime(), endTime - _startTime));
            }
        }
    }
}
