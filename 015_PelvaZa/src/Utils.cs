using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Google.Protobuf;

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

        internal static string GetLaunchPipeName(string sandboxPath)
        {
            return string.Format("_xmgr_sandbox_{0:X16}_launch", new Sandbox(sandboxPath).Hash());
        }

        /// <summary>
        /// Asks the session running in the sandbox to launch a file; gives the pid of the launched
        /// process, or null when the session could not launch it. TimeoutException when no session
        /// answers.
        /// </summary>
        public static uint? LaunchInSandbox(string sandboxPath, string verb, string file, string parameters, string workingDir, string[] mergeFiles)
        {
            var command = new LaunchInSandboxCommand();
            if (verb != null) command.VerbW = ByteString.CopyFromUtf8(verb);
            if (file != null) command.FileW = ByteString.CopyFromUtf8(file);
            if (parameters != null) command.ParametersW = ByteString.CopyFromUtf8(parameters);
            if (workingDir != null) command.DirectoryW = ByteString.CopyFromUtf8(workingDir);
            if (mergeFiles != null) command.MergeFilesW.AddRange(mergeFiles.Select(ByteString.CopyFromUtf8));

            using (var pipe = new NamedPipeClientStream(".", GetLaunchPipeName(sandboxPath), PipeDirection.InOut))
            {
                pipe.Connect(LaunchTimeout);
                command.WriteDelimitedTo(pipe);
                pipe.Flush();
                var result = LaunchInSandboxResult.Parser.ParseDelimitedFrom(pipe);
                return result.HasPid ? result.Pid : (uint?)null;
            }
        }

        const int LaunchTimeout = 5000;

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
