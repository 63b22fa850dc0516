/*
 * Takes a named system-wide mutex, lets every account use it, and waits up to the given timeout to
 * own it, throwing GlobalMutexException if the wait runs out. Dispose releases the mutex when it
 * is held and then closes the handle. PathToGlobalLockName turns a prefix and a file path into a
 * mutex name.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Braretro.Cmd;

namespace Braretro.Cmd
{
    public class GlobalMutexException : Braretro.Cmd.Commands.ErrorMsgException
    {
        public GlobalMutexException() : base(Properties.Resources.LocalRepoLocked)
        {
        }
    }

    public class GlobalMutex : IDisposable
    {
        private static readonly Regex WaitHandleNameInvalidChars = new Regex(@"\W+", RegexOptions.Compiled);

        private readonly Mutex _mutex;

        private readonly bool _hasHandle;

        public GlobalMutex(TimeSpan timeout, string name)
        {
            // Names that already carry a Global\ or Local\ scope, in any letter case, are used as
            // given; any other name gets Global\ so it is shared across sessions.
            if (name.StartsWith(@"Global\", StringComparison.CurrentCultureIgnoreCase) ||
                name.StartsWith(@"Local\", StringComparison.CurrentCultureIgnoreCase))
            {
                _mutex = new System.Threading.Mutex(false, name);
            }
            else
            {
                _mutex = new System.Threading.Mutex(false, @"Global\" + name);
            }

            // In case another user created the lock, it has to grant world access
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

            var sec = new MutexSecurity(); 
            sec.AddAccessRule(rule); 
            
            _mutex.SetAccessControl(sec);
            
            try
            {
                // WaitOne returns false on timeout, and the throw below means a constructed
                // instance holds the mutex.
                _hasHandle = _mutex.WaitOne(timeout, false);
                if (!_hasHandle)
                {
                    throw new GlobalMutexException();
                }
            }
            catch (AbandonedMutexException)
            {
                // Another process exited while holding the mutex; ownership passes to this one
                _hasHandle = true;
            }
        }

        public static string PathToGlobalLockName(string name, string path)
        {
            // Each run of non-word characters becomes one dash, so "C:\Repo Dir" becomes
            // "C-Repo-Dir" and then "c-repo-dir" below; only the path is lowercased, not the name.
            var sanitisedPath = WaitHandleNameInvalidChars.Replace(path, "-");

            string unsafeString = @"Global\" + name + sanitisedPath.ToLowerInvariant();

            // Names are cut to 260 characters, so two paths that differ only after that point
            // share one lock.
            return unsafeString.Substring(0, Math.Min(unsafeString.Length, 260));
        }

        public void Dispose()
        {
            // ReleaseMutex throws when the calling thread does not own the mutex, so Dispose
            // belongs on the thread that built the instance.
            if (_hasHandle)
            {
                _mutex.ReleaseMutex();
            }

            _mutex.Dispose();
        }
    }
}
