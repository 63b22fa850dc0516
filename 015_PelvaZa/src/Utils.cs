using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PelvaZa
{
    /// <summary>
    /// Looks at the session that runs in a sandbox, from any process. A running session keeps
    /// its process ids in a file in the sandbox.
    /// </summary>
    public static class Utils
    {
        const string SessionFileName = "session.pids";

        internal static string GetSessionFilePath(string sandboxPath)
        {
            return Path.Combine(sandboxPath, SessionFileName);
        }

        public static bool IsAppSessionRunning(string sandboxPath)
        {
            return GetAppSessionProcessIds(sandboxPath).Length > 0;
        }

        /// <summary>
        /// The process that hosts the session first, then the virtual processes running in it;
        /// empty when no live process hosts a session there.
        /// </summary>
        public static uint[] GetAppSessionProcessIds(string sandboxPath)
        {
            string path = GetSessionFilePath(sandboxPath);
            if (!File.Exists(path))
                return new uint[0];
            string text;
            using (var stm = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stm))
                text = reader.ReadToEnd();
            var pids = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray();
            return pids.Length > 0 && _IsRunning(pids[0]) ? pids : new uint[0];
        }

        static bool _IsRunning(uint pid)
        {
            try
            {
                using (Process.GetProcessById((int)pid))
                    return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
