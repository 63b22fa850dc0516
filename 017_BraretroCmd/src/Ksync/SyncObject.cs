/*
 * Drives an external ksync process that synchronizes a local path with a remote URI. SyncUp and
 * SyncDown turn their arguments into one command line and send it over a KSyncChannel. Success is
 * read from the "exit N" line that comes back. The channel is created lazily on the first message,
 * and the mode decides which side listens. In Client launch mode a local SyncServer listens and
 * the ksync process is started to connect back to it. In Server launch mode a SyncClient is built
 * with a port read from the connection info file. Before each sync command, a ping checks that
 * ksync answers, and the process is launched if it does not. Shutdown sends "exit" and kills the
 * process if that goes unanswered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Shared;
using Braretro.Common.Shared.Communication;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Ksync
{
    /// <summary>
    /// One instance can serve several sync calls. The channel and the ksync process started by the
    /// first call are kept until Shutdown or Dispose.
    /// </summary>
    public class SyncObject : IDisposable
    {
        public enum KSyncLogFormat
        {
            Regular,
            Json
        }

        public enum KSyncLaunchMode
        {
            Client,
            Server
        }

        /// <summary>
        /// The transport between SyncObject and ksync. As SyncServer implements it, QueueAndWait
        /// returns whether the message was fully handled, TryStartProcess launches ksync and
        /// reports whether it connected, and Cancel kills the launched process.
        /// </summary>
        public interface KSyncChannel
        {
            bool Connected { get; }
            void StartChannel();
            void ShutdownChannel();
            /// <summary>
            /// The callback receives each response line and returns true to keep reading or false
            /// to finish the message.
            /// </summary>
            bool QueueAndWait(string msg, TcpClient.HandleResponseCallback funcCallback, int iTimeoutMs);
            bool TryStartProcess(KSyncLaunchArguments args);

            void Cancel();
        }

        /// <summary>
        /// Set to WebRequest.DefaultWebProxy by the constructor. It is consulted by NeedsProxy and
        /// _BuildParamsTemplate to add proxy flags. Setting it to null turns those flags off.
        /// </summary>
        public IWebProxy Proxy
        {
            get;
            set;
        }

        /// <summary>
        /// Receives each non-final response line. Returning false, or throwing, makes _SendMsg kill
        /// the running ksync process and stop reading.
        /// </summary>
        public delegate bool OnProgressHandler(string sStatus);

        /// <summary>
        /// Launch settings for the ksync process, kept on SyncObject and passed to TryStartProcess
        /// and KSyncProcess.Start.
        /// </summary>
        public struct KSyncLaunchArguments
        {
            public readonly string ProcessPath;
            /// <summary>
            /// Concatenated with extra flags in TryStartProcess, so it must not be null.
            /// </summary>
            public readonly IEnumerable<string> AddionalArguments;
            /// <summary>
            /// Sent to ksync as --connection-info-file when non-empty. In Server launch mode the
            /// port is read from this file, and _GetConnectionInfoFile throws if it is empty.
            /// </summary>
            public readonly string ConnectionInfoFile;
            /// <summary>
            /// Sent to ksync as --db-root at launch when non-empty.
            /// </summary>
            public readonly string DbRoot;
            public readonly KSyncLaunchMode LaunchMode;

            public KSyncLaunchArguments(string processPath, IEnumerable<string> addionalArguments, string connectionInfoFile = "", string dbRoot = "", KSyncLaunchMode launchMode = KSyncLaunchMode.Client)
            {
                ProcessPath = processPath;
                AddionalArguments = addionalArguments;
                ConnectionInfoFile = connectionInfoFile;
                LaunchMode = launchMode;
                DbRoot = dbRoot;
            }

            /// <summary>
            /// Uses the newest ksync.exe that BraretroClient.FindLatestBin returns, in Client mode
            /// with no connection file or db root. It adds "--verbosity DEBUG" only when the log
            /// level equals Info.
            /// </summary>
            public static KSyncLaunchArguments DefaultKSync()
            {
                IEnumerable<string> additionalArgsList = new string[0];

                if (LogManager.Current.Level == LogManager.TraceLevel.Info)
                {
                    additionalArgsList = new[]{ "--verbosity", "DEBUG" };
                }

                return new KSyncLaunchArguments(BraretroClient.FindLatestBin("ksync.exe"), additionalArgsList);
            }
        }

        /// <summary>
        /// Null until _StartServerIf creates it on the first message. Shutdown resets it to null so
        /// that a later message creates a fresh channel.
        /// </summary>
        private KSyncChannel _server = null;
        /// <summary>
        /// When true, every sync command gets --ignore-errors.
        /// </summary>
        private readonly bool _fIgnoreErrors;
        /// <summary>
        /// Used by _EnsureRunning to launch ksync when a ping goes unanswered.
        /// </summary>
        private readonly KSyncLaunchArguments kSyncBinary;
        /// <summary>
        /// Selects the --logFormat value: "human" for Regular and "json" for Json.
        /// </summary>
        private readonly KSyncLogFormat _logFormat;

        public SyncObject(bool fIgnoreErrors)
            : this(fIgnoreErrors, KSyncLogFormat.Regular, KSyncLaunchArguments.DefaultKSync())
        { }
        public SyncObject(bool fIgnoreErrors, KSyncLaunchArguments kSyncPath)
            : this(fIgnoreErrors, KSyncLogFormat.Regular, kSyncPath)
        { }

        /// <summary>
        /// Nothing is started here. The channel and process come up on the first message or on
        /// PrestartInstance.
        /// </summary>
        public SyncObject(bool fIgnoreErrors, KSyncLogFormat logFormat, KSyncLaunchArguments kSyncPath)
        {
            _fIgnoreErrors = fIgnoreErrors;
            kSyncBinary = kSyncPath;
            _logFormat = logFormat;

            Proxy = WebRequest.DefaultWebProxy;
        }

        public static Uri ComputeUrl(ServiceTopology server, string sDbPath, Uri uriIoWebServiceRootOverride = null)
        {
            string sRelativeUrl = sDbPath.Replace("\\", "/").TrimStart('/');

            UriBuilder builder;
            Uri uriServiceRoot = uriIoWebServiceRootOverride ?? server.IoWebServiceRoot;
            if (uriServiceRoot != null)
            {
                builder = new UriBuilder(uriServiceRoot);
                builder.Path = Path.Combine(uriServiceRoot.GetComponents(UriComponents.Path, UriFormat.Unescaped), sRelativeUrl);
            }
            else
            {
                builder = new UriBuilder(server.PortalRoot);
                builder.Path = Path.Combine(server.PortalRoot.GetComponents(UriComponents.Path, UriFormat.Unescaped), string.Format("_db/{0}", sRelativeUrl));
            }
            return builder.Uri;
        }

        /// <summary>
        /// Lets a using block stop ksync through Shutdown.
        /// </summary>
        public void Dispose()
        {
            Shutdown();
        }

        /// <summary>
        /// Tries a polite "exit" first, with a 250 ms wait. If the channel does not report it
        /// handled, Cancel kills the process tree. The channel is closed in either case. A second
        /// call does nothing because _server is null by then.
        /// </summary>
        public void Shutdown()
        {
            if (_server != null)
            {
                if (!_SendExit())
                {
                    _server.Cancel();
                }
                _server.ShutdownChannel();
                _server = null;
            }
        }

        /// <summary>
        /// Packs the flag parameters into SyncArguments and forwards them to the main overload.
        /// </summary>
        public bool SyncUp(string sLocalPath, Uri uriRemotePath, bool fRecursive = false, bool fDelete = false, IEnumerable<string> excludes = null, Credential cred = null, OnProgressHandler funcProgressCallback = null)
        {
            return SyncUp(sLocalPath, uriRemotePath, new Braretro.Cmd.Ksync.SyncArguments
            {
                Cred = cred,
                Delete = fDelete,
                Excludes = excludes,
            }, funcProgressCallback);
        }

        /// <summary>
        /// A named semaphore with a fresh "run-lock-&lt;guid&gt;" name exists for the whole call.
        /// This method does not acquire it. Its name reaches ksync as --run-lock-name, but only
        /// when args.SharedSyncLock is set. The call blocks until ksync reports its exit line.
        /// </summary>
        public bool SyncUp(string sLocalPath, Uri uriRemotePath, Braretro.Cmd.Ksync.SyncArguments args, OnProgressHandler funcProgressCallback = null)
        {
            string sExclude = null;
            string sExcludesFile = null;
            string sRunLockId = "run-lock-" + Guid.NewGuid().ToString();

            using (Semaphore sharedLock = new Semaphore(1, 1, sRunLockId))
            {
                // _DetermineExcludes returns null for zero or one exclude, and a using block on
                // null is allowed. A temporary excludes file is deleted along with its directory
                // once the reply is in.
                using (_DetermineExcludes(args.Excludes, ref sExclude, ref sExcludesFile))
                {
                    string sParams = _BuildSyncUpParams(uriRemotePath, sLocalPath, args, sExclude, sExcludesFile, sRunLockId);
                    // True only when ksync answered "exit 0".
                    return _SendMsg(sParams, funcProgressCallback);
                }
            }
        }

        /// <summary>
        /// Same packing as the SyncUp overload, forwarded to the SyncDown main overload.
        /// </summary>
        public bool SyncDown(string sLocalPath, Uri uriRemotePath, bool fRecursive = false, bool fDelete = false, IEnumerable<string> excludes = null, Credential cred = null, OnProgressHandler funcProgressCallback = null)
        {
            return SyncDown(sLocalPath, uriRemotePath, new Braretro.Cmd.Ksync.SyncArguments
            {
                Cred = cred,
                Excludes = excludes,
                Delete = fDelete,
            }, funcProgressCallback);
        }

        /// <summary>
        /// Mirrors SyncUp, except that the built command puts the remote URI first as the source
        /// and the local path second as the target.
        /// </summary>
        public bool SyncDown(string sLocalPath, Uri uriRemotePath, Braretro.Cmd.Ksync.SyncArguments args, OnProgressHandler funcProgressCallback = null)
        {
            string sExclude = null;
            string sExcludesFile = null;

            string sRunLockId = "run-lock-" + Guid.NewGuid().ToString();

            using (Semaphore sharedLock = new Semaphore(1, 1, sRunLockId))
            {
                using (_DetermineExcludes(args.Excludes, ref sExclude, ref sExcludesFile))
                {
                    string sParams = _BuildSyncDownParams(sLocalPath, uriRemotePath, args, sExclude, sExcludesFile, sRunLockId);
                    return _SendMsg(sParams, funcProgressCallback);
                }
            }
        }

        /// <summary>
        /// Sends a raw command through the same path as a sync. That path pings and starts ksync if
        /// needed, masks secrets in the log, and reports true only on "exit 0".
        /// </summary>
        public bool RunCommand(string msg, OnProgressHandler funcProgressCallback)
        {
            return _SendMsg(msg, funcProgressCallback);
        }

        private string LogFormat()
        {
            return _logFormat == KSyncLogFormat.Regular ? "human" : "json";
        }

        #region KSync API

        /// <summary>
        /// Null or empty excludes leave both outputs null. Exactly one exclude goes to sExclude for
        /// an inline --exclude. Two or more are written one per line, in UTF-8, to excludes.txt in
        /// a new temp directory. Its path goes to sExcludesFile for --exclude-from. Example:
        /// ["*.tmp"] sets sExclude to "*.tmp". ["a","b"] writes a two-line file. The caller owns
        /// and disposes the returned TempDirectory.
        /// </summary>
        private static TempDirectory _DetermineExcludes(IEnumerable<string> excludes, ref string sExclude, ref string sExcludesFile)
        {
            TempDirectory tmpDir = null;
            if (excludes != null)
            {
                int iAmount = excludes.Count();
                if (iAmount == 1)
                {
                    sExclude = excludes.First();
                }
                else if (iAmount > 0)
                {
                    // A fixed subfolder under the system temp path. TempDirectory supplies the
                    // actual directory in TempPath.
                    tmpDir = new TempDirectory(Path.Combine(Path.GetTempPath(), Path.Combine("ExampleVendor", "ksync")));

                    sExcludesFile = Path.Combine(tmpDir.TempPath, "excludes.txt");
                    using (StreamWriter excludesWriter = new StreamWriter(sExcludesFile, false, Encoding.UTF8))
                    {
                        foreach (string sPath in excludes)
                        {
                            excludesWriter.WriteLine(sPath);
                        }
                    }
                }
            }
            return tmpDir;
        }

        /// <summary>
        /// Core send path. It creates the channel if needed and, only when asked, pings and
        /// launches ksync first. It logs the message with secrets masked. An exception thrown by
        /// the channel is logged and turned into false. iTimeoutMs -1 waits without limit. The
        /// result is the channel's handled flag, not ksync's exit code.
        /// </summary>
        private bool _SendMsg(string sMsg, TcpClient.HandleResponseCallback funcCallback, bool fStartServerIfNotRunning, int iTimeoutMs)
        {
            _StartServerIf();

            // make sure the server has been started
            if (fStartServerIfNotRunning && !_EnsureRunning())
            {
                return false;
            }

            try
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Sending to message to sync: {0}", MaskSecrets(sMsg));
                // Exceptions raised before this point, such as the one from _GetConnectionInfoFile
                // in _StartServerIf, are outside the try and reach the caller.
                return _server.QueueAndWait(sMsg, funcCallback, iTimeoutMs);
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while sending a message: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Waits at most 1000 ms. The callback returns false after the first line, so exactly one
        /// line is read. Success requires that line to be exactly "exit 0". bDidPing is only
        /// logged.
        /// </summary>
        private bool _SendPing()
        {
            bool bPingSuccessful = false;
            bool bDidPing = _SendMsg("ping", (string res) =>
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, res);
                if (string.Equals(res, "exit 0"))
                {
                    bPingSuccessful = true;
                }
                else
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Unexpected ping response from ksync");
                }
                return false;
            }, false, 1000);

            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Sent ping with results {0} {1}", bPingSuccessful, bDidPing);
            return bPingSuccessful;
        }

        /// <summary>
        /// Reads and ignores one reply line. Returns whether the channel handled the message within
        /// 250 ms.
        /// </summary>
        private bool _SendExit()
        {
            return _SendMsg("exit", (string res) =>
            {
                return false;
            }, false, 250);
        }

        /// <summary>
        /// Matches only lines that contain "Ksync command" followed later by --proxy-password
        /// "...". The greedy group runs to the last double quote on the line. Example: `Ksync
        /// command: x --proxy-password "pw"` becomes `... --proxy-password "XXXXXXX"`.
        /// </summary>
        private static readonly Regex RegexPw = new Regex(".*Ksync command.*--proxy-password \"(.*)\"", RegexOptions.Compiled);
        private static string ScratchPassword(string line)
        {
            Match match = RegexPw.Match(line);
            if (match.Success)
            {
                // String.Replace swaps every occurrence of the captured text in the line, not only
                // the one after the flag.
                line = line.Replace(match.Groups[1].Value, "XXXXXXX");
            }
            return line;
        }

        /// <summary>
        /// Masks the value after --proxy-password, --ticket or --cryptoKeyBase64, whether the value
        /// is quoted or bare. Example: `--ticket "a b" --cryptoKeyBase64 k1` becomes `--ticket
        /// XXXXXXX --cryptoKeyBase64 XXXXXXX`.
        /// </summary>
        private static readonly Regex RegexSecrets = new Regex("(--proxy-password|--ticket|--cryptoKeyBase64)\\s+(\"[^\"]*\"|\\S+)", RegexOptions.Compiled);
        private static string MaskSecrets(string msg)
        {
            // A null message is logged as null instead of throwing.
            return msg == null ? msg : RegexSecrets.Replace(msg, "$1 XXXXXXX");
        }

        /// <summary>
        /// Not anchored, so the first "exit N" anywhere in a line counts as the final result.
        /// Digits beyond the int range make int.Parse throw.
        /// </summary>
        private static readonly Regex RegexComplete = new Regex(@"exit (-?\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Example: "exit -1" returns -1, and "copying a" returns null.
        /// </summary>
        private int? ExitCode(string line)
        {
            Match match = RegexComplete.Match(line);
            if (match.Success)
            {
                // exit code
                int iResultCode = int.Parse(match.Groups[1].Value);
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Ksync finished with exit code {0}.", iResultCode);
                return iResultCode;
            }

            return null;
        }

        /// <summary>
        /// Runs a sync-style command: ping or launch ksync first, then wait with no time limit.
        /// Each reply line is password-scrubbed, logged, then checked for "exit N". The result
        /// comes only from fSuccess. A timeout, a channel failure or a cancel therefore all yield
        /// false, because no exit line set it.
        /// </summary>
        private bool _SendMsg(string sMsg, OnProgressHandler funcProgressCallback)
        {
            bool fSuccess = false;

            _SendMsg(sMsg, (string line) =>
            {
                line = ScratchPassword(line); // clean up password from ksync server that handles ticket auth
                LogManager.Current.Trace(LogManager.TraceLevel.Info, line);

                // An exit line ends reading. Only exit code 0 counts as success.
                int? iResultCode = ExitCode(line);
                if (iResultCode != null)
                {
                    fSuccess = iResultCode.Value == 0;
                    return false;
                }

                if (funcProgressCallback != null)
                {
                    try
                    {
                        // A false return from the progress handler means the caller wants to stop.
                        // The process is killed so ksync does not keep syncing with no reader.
                        if (!funcProgressCallback(line))
                        {
                            _server.Cancel();
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while handling ksync progress: {0}", ex);
                        _server.Cancel();
                        return false;
                    }
                }
                // True asks the channel for the next reply line.
                return true;
            }, true, -1);

            return fSuccess;
        }

        #endregion

        #region KSync Impl

        /// <summary>
        /// Reads the port from a config file as the first line starting with "port = N", matched
        /// case-insensitively on any line. Example: "host=x\nPORT = 5123" gives 5123. A missing
        /// file, a non-matching file or any read error is logged, and the method returns null.
        /// </summary>
        private class PortFinder
        {
            private static readonly Regex PortOption =
                new Regex(@"^port\s*=\s*(?<portNumber>\d+)\s*", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            private readonly string _configFilepath;

            public PortFinder(string configFilepath)
            {
                _configFilepath = configFilepath;
            }

            public int? TryGetPort()
            {
                try
                {
                    if (File.Exists(_configFilepath))
                    {
                        string fileContent = File.ReadAllText(_configFilepath);
                        
                        var match = PortOption.Match(fileContent);
                        if (match.Success)
                        {
                            var sPort = match.Groups["portNumber"].Value;
                            int iPort = 0;
                            // Digits that overflow int make TryParse fail, which falls through to
                            // the parse-failure log and a null result.
                            if (int.TryParse(sPort, out iPort))
                            {
                                return iPort;
                            }
                        }

                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to parse port number from content '{0}'", fileContent);
                    }
                    else 
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "File not found in read port number (path='{0}'), expected during startup of new ksync version", this._configFilepath);

                    }
                }
                catch (FileNotFoundException)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "File not found in read port number (path='{0}'), expected during startup of new ksync version", this._configFilepath);
                }
                catch (Exception ex)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to read port number from file (path='{0}'): {1}", this._configFilepath, ex);
                }
                
                return null;
            }
        }


        #endregion


        /// <summary>
        /// Only Server launch mode uses this. An empty setting throws.
        /// </summary>
        private string _GetConnectionInfoFile()
        {
            if (!String.IsNullOrEmpty(kSyncBinary.ConnectionInfoFile))
            {
                return kSyncBinary.ConnectionInfoFile;
            }
            throw new Exception("No connect file location specified");
        }

        /// <summary>
        /// Mode names are from ksync's point of view. In Client mode this side listens (SyncServer)
        /// and ksync connects to it. In Server mode SyncClient is given the PortFinder's TryGetPort
        /// method, so the file is read when that method is called, not here. StartChannel runs
        /// before any message is queued.
        /// </summary>
        private void _StartServerIf()
        {
            if (_server != null)
            {
                //already running
                return;
            }

            if (kSyncBinary.LaunchMode == KSyncLaunchMode.Client)
            {
                _server = new SyncServer();
            }
            else
            {
                var portFinder = new PortFinder(_GetConnectionInfoFile());
                _server = new SyncClient(portFinder.TryGetPort);
            }

            _server.StartChannel();
        }

        /// <summary>
        /// Pings, and launches ksync if needed, ahead of the first sync. A failure is only logged
        /// and is not reported.
        /// </summary>
        public void PrestartInstance()
        {
            _EnsureRunning();
        }

        /// <summary>
        /// _SendPing goes through _SendMsg, which creates _server. That is why _server is non-null
        /// when TryStartProcess is called after a failed ping.
        /// </summary>
        private bool _EnsureRunning()
        {
            if (_SendPing())
            {
                return true;
            }

            if (_server.TryStartProcess(kSyncBinary))
            {
                return true;
            }

            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Unable to start ksync server.");
            return false;
        }

        /// <summary>
        /// Owns one launched ksync process, from start until Kill.
        /// </summary>
        internal class KSyncProcess
        {
            private Process _procKSync = null;
            /// <summary>
            /// In Server launch mode, when a log file path exists, ksync runs through cmd.exe with
            /// its output sent to that file and no stream redirection. Example: cmd.exe /c (
            /// &lt;ksync&gt; &lt;args&gt; &gt; &lt;log&gt; 2&gt;&amp;1 ). In every other case ksync
            /// runs directly with stdout and stderr redirected into this process's log.
            /// </summary>
            public void Start(string ksyncPath, IEnumerable<string> arguments, KSyncLaunchArguments allLaunchInfo)
            {
                ProcessStartInfo startInfo = _CreateProcessStartInfo(ksyncPath);
                
                // We only need to redirect the output streams for background (in-process) processes, because the process will otherwise wait for them to be closed/consumed.
                List<string> allArgs = new List<string>();

                string sLogFilePath = LogManager.Current.GetLogFilePath("ksync.exe");
                // True only for Server launch mode with a non-null log path. It decides both the
                // launch form and whether output events are wired.
                var useShellExecute = allLaunchInfo.LaunchMode == KSyncLaunchMode.Server && sLogFilePath != null; 
                if (useShellExecute)
                {
                    startInfo.UseShellExecute = true;
                    startInfo.RedirectStandardOutput = false;
                    startInfo.RedirectStandardError = false;
                    // FileName is replaced by cmd.exe, while WorkingDirectory still comes from the
                    // ksync path.
                    startInfo.FileName = "cmd.exe";
                    allArgs.Add("/c");
                    allArgs.Add("(");

                    allArgs.Add(ksyncPath);
                }
                else
                {
                    if (allLaunchInfo.LaunchMode == KSyncLaunchMode.Server)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Warning, "WARNING: Dangerous KSync setup, with 'hanging' process pitfall. KSync server mode without file logging forces us to redirect the ksync log output. This might cause that a script/process waits on a stdin/stderr stream, until the background ksync process completed.");
                    }
                    startInfo.FileName = ksyncPath;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardError = true;
                    startInfo.RedirectStandardOutput = true;
                }
                // Caller arguments follow the executable, and the connection file and db root
                // flags follow them. In shell mode all of these sit inside the parentheses.
                allArgs.AddRange(arguments);

                if (!string.IsNullOrEmpty(allLaunchInfo.ConnectionInfoFile))
                {
                    allArgs.Add("--connection-info-file");
                    allArgs.Add(allLaunchInfo.ConnectionInfoFile);
                }

                if (!string.IsNullOrEmpty(allLaunchInfo.DbRoot))
                {
                    allArgs.Add("--db-root");
                    allArgs.Add(allLaunchInfo.DbRoot);
                }

                // The redirection and the closing parenthesis must come last so that every ksync
                // argument falls inside the group whose output goes to the log file.
                if (useShellExecute)
                {
                    allArgs.Add(">");
                    allArgs.Add(sLogFilePath);
                    allArgs.Add("2>&1");
                    allArgs.Add(")");
                }

                // The argument list is joined into one command line by ArgvToCommandLine.
                startInfo.Arguments = Braretro.Common.Shared.Util.ArgvToCommandLine(allArgs);
                // Redirection is the opposite of shell mode.
                _procKSync = _StartProcess(startInfo, !useShellExecute);
            }

            /// <summary>
            /// Kills the whole process tree and forgets the process. Without a started process it
            /// does nothing.
            /// </summary>
            public void Kill()
            {
                _KillProcess(_procKSync);
                _procKSync = null;
            }

            /// <summary>
            /// Handlers are attached before Start, and the Begin*ReadLine calls come after Start,
            /// as System.Diagnostics.Process requires. Empty lines are skipped. stderr is logged as
            /// Warning and stdout as Info. Handler exceptions are caught and logged inside the
            /// handler.
            /// </summary>
            private Process _StartProcess(ProcessStartInfo startInfo, bool redirect)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Running ksync: {0} {1}", startInfo.FileName, startInfo.Arguments);

                Process proc = new Process();
                proc.StartInfo = startInfo;

                if (redirect)
                {
                    proc.ErrorDataReceived += (sender, e) =>
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Warning, e.Data);

                            }
                        }
                        catch (Exception ex)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while handling standard error stream: {0}", ex);
                        }
                    };

                    proc.OutputDataReceived += (sender, e) =>
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                LogManager.Current.Trace(LogManager.TraceLevel.Info, e.Data);

                            }
                        }
                        catch (Exception ex)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while handling standard output stream: {0}", ex);
                        }
                    };
                }
                proc.Start();

                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Ksync process {0} was started.", proc.Id);
                if (redirect)
                {
                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();
                }

                return proc;
            }

            /// <summary>
            /// The working directory is the folder containing ksync. A bare file name without a
            /// folder falls back to the Desktop. No window is shown.
            /// </summary>
            private ProcessStartInfo _CreateProcessStartInfo(string filepath)
            {
                string sWorkingDir = Path.GetDirectoryName(filepath);

                if (string.IsNullOrEmpty(sWorkingDir))
                {
                    sWorkingDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                }

                return new ProcessStartInfo
                {
                    WorkingDirectory = sWorkingDir,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                };
            }

            /// <summary>
            /// The Id is read before KillTree so it can still be logged. The Process object is
            /// disposed afterwards.
            /// </summary>
            private void _KillProcess(Process p)
            {
                if (p != null)
                {
                    int pid = p.Id;
                    ProcessUtil.KillTree(pid);
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Ksync process {0} was killed.", pid);
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds all options after source and target and returns them behind "{0} {1}".
        /// Preconditions: DbRoot, Index, IndexExcluded, AddionalArguments and Headers must be
        /// non-null. Combining UseLocalSyncMeta with a non-empty DbRoot throws ArgumentException.
        /// Example: Delete set, Regular format, nothing else gives "{0} {1} -v  --delete
        /// --logFormat human".
        /// </summary>
        private string _BuildParamsTemplate(string sLocalPath, Braretro.Cmd.Ksync.SyncArguments args, string sExclude, string sExcludesFile, Uri remoteHost, string runLockName)
        {
            if (args.UseLocalSyncMeta && args.DbRoot.Length > 0)
            {
                throw new ArgumentException("Cannot mix --sync with --db-root at the moment. Decide on a format and locations for ksync data");
            }

            string sTicket = string.Empty;
            // Lowercased, and quoted if it contains a space. The --sync value below is built from
            // this form. Example: "C:\Data" gives --sync c:\data.db.
            sLocalPath = SafeLocalPath(sLocalPath);

            if (args.Cred != null)
            {
                // The ticket is wrapped in double quotes. Any double quote inside it becomes a
                // single quote so it cannot end the quoted value early.
                sTicket = string.Format(" --ticket \"{0}\"", args.Cred.Ticket.Replace("\"", "'"));
            }

            string exclude = string.IsNullOrEmpty(sExclude) ? string.Empty : string.Format(" --exclude \"{0}\"", sExclude);
            string excludesFile = string.IsNullOrEmpty(sExcludesFile) ? string.Empty : string.Format(" --exclude-from \"{0}\"", sExcludesFile);

            string sEncryptionKey = "";
            if (!string.IsNullOrEmpty(args.EncryptionKey))
            {
                // The key goes in unquoted. Log output hides it through MaskSecrets.
                sEncryptionKey = $" --encrypt --decrypt --cryptoKeyBase64 {args.EncryptionKey}";
            }

            string sLocalSyncMeta = "";
            // A non-empty encryption key adds --sync even when UseLocalSyncMeta is false.
            if (!string.IsNullOrEmpty(args.EncryptionKey) || args.UseLocalSyncMeta)
            {
                sLocalSyncMeta = $" --sync {sLocalPath}.db";
            }

            string sIndexPath = "";
            if (args.Index.Any())
            {
                // Each path passes through SafeLocalPath. Example: two paths give " --index a
                // --index b".
                sIndexPath = string.Concat(args.Index.Select(path => " --index " + SafeLocalPath(path)).ToArray());
            }
            string sIndexExcludedPath = "";
            if (args.Index.Any())
            {
                sIndexExcludedPath = string.Concat(args.IndexExcluded.Select(path => " --index-exclude " + SafeLocalPath(path)).ToArray());
            }

            StringBuilder bld = new StringBuilder();
            // The "{0} {1}" placeholders added on return are filled by string.Format in _BuildSyncUpParams or
            // _BuildSyncDownParams, so the result of this method is a format string, not a
            // finished command.
            bld.Append(" -v ");
            bld.Append(args.Delete ? " --delete" : string.Empty);
            bld.Append(args.DeleteEncryptedFilesOnExit ? " --encryptOnShutdown" : string.Empty);
            bld.Append(_fIgnoreErrors ? " --ignore-errors" : string.Empty);
            bld.Append(" --logFormat ").Append(this.LogFormat());

            bld.Append(sEncryptionKey);
            bld.Append(sLocalSyncMeta);

            if (args.UseSnapshotBehavior)
            {
                bld.Append(" --snapshot ");
            }

            if (args.DbRoot.Length > 0)
            {
                bld.Append(" --db-root ").Append(SafeLocalPath(args.DbRoot));
            }

            if (!string.IsNullOrEmpty(args.SharedSyncLock))
            {
                // The run lock name from SyncUp or SyncDown is sent only together with a shared
                // lock name.
                bld.AppendFormat(" --shared-lock-name {0} --run-lock-name {1}", args.SharedSyncLock, runLockName);
            }

            bld.Append(exclude);
            bld.Append(excludesFile);
            bld.Append(sTicket);

            bld.Append(sIndexPath);
            bld.Append(sIndexExcludedPath);

            foreach (string sAddlArg in args.AddionalArguments)
            {
                bld.Append(" ").Append(sAddlArg);
            }

            foreach (KeyValuePair<string, string> header in args.Headers)
            {
                bld.Append(" --header ");
                bld.Append(header.Key).Append("=").Append(header.Value);
            }

            // Proxy host and port come from Proxy.GetProxy for the target. The user and password
            // come from the Basic credential for that proxy URI, and each is added only when
            // non-empty.
            if (NeedsProxy(remoteHost))
            {
                Uri uri = Proxy.GetProxy(remoteHost);
                bld.AppendFormat(" --proxy-host {0}", uri.Host);
                bld.AppendFormat(" --proxy-port {0}", uri.Port);

                ICredentials credentials = Proxy.Credentials;
                if (Proxy.Credentials != null)
                {
                    var cred = credentials.GetCredential(uri, "Basic");
                    if (cred != null)
                    {
                        if (!string.IsNullOrEmpty(cred.UserName))
                        {
                            bld.AppendFormat(" --proxy-user {0}", cred.UserName);
                        }
                        if (!string.IsNullOrEmpty(cred.Password))
                        {
                            bld.AppendFormat(" --proxy-password \"{0}\"", cred.Password);
                        }
                    }
                }
            }

            // Braces inside option values are doubled so that the later string.Format fills only
            // {0} and {1}. Example: a header value "{x}" appears as "{{x}}" here and as "{x}" in
            // the final command.
            return "{0} {1}" + bld.ToString().Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// True only when a proxy is set, the target is not bypassed, and GetProxy returns a URI
        /// other than the target itself. GetProxy returns the target itself when no proxy applies.
        /// </summary>
        private bool NeedsProxy(Uri remoteHost)
        {
            return Proxy != null && !Proxy.IsBypassed(remoteHost) && remoteHost != Proxy.GetProxy(remoteHost);
        }

        /// <summary>
        /// Upload order: the local path is {0} (source) and the remote path is {1} (target).
        /// </summary>
        private string _BuildSyncUpParams(Uri uriRemotePath, string sLocalPath, Braretro.Cmd.Ksync.SyncArguments args, string sExclude, string sExcludesFile, string runLockName)
        {
            return string.Format(_BuildParamsTemplate(sLocalPath, args, sExclude, sExcludesFile, uriRemotePath, runLockName), SafeLocalPath(sLocalPath), RemotePath(uriRemotePath, args));
        }

        private string _BuildSyncDownParams(string sLocalPath, Uri uriRemotePath, Braretro.Cmd.Ksync.SyncArguments args, string sExclude, string sExcludesFile, string runLockName)
        {
            // Download order: the remote path is {0} (source) and the local path is {1} (target).
            return string.Format(_BuildParamsTemplate(sLocalPath, args, sExclude, sExcludesFile, uriRemotePath, runLockName), RemotePath(uriRemotePath, args), SafeLocalPath(sLocalPath));
        }

        /// <summary>
        /// Lowercases the whole path, then wraps it in double quotes if it contains a space.
        /// Example: "C:\My Files" gives "\"c:\\my files\"". A null path throws.
        /// </summary>
        public static string SafeLocalPath(string localPath)
        {
            localPath = localPath.ToLowerInvariant(); // T11461
            if (localPath.Contains(" "))
            {
                localPath = "\"" + localPath + "\"";
            }
            return localPath;
        }

        private string RemotePath(Uri uriRemotePath, Braretro.Cmd.Ksync.SyncArguments args)
        {
            string sUri = Workaround.SafeAbsoluteUri(uriRemotePath);
            if (args.Cred != null)
            {
                return "\"" + args.Cred.Username + "@" + sUri + "\"";
            }
            return sUri;
        }
    }

    /// <summary>
    /// The listening side of Client launch mode. It is built with port 0, UTF-8 encoding without a
    /// BOM, and a second base argument of true. The resulting Port is passed to ksync as
    /// --client-mode. Callers queue messages, and the HandleRequest thread for a connected ksync
    /// sends them one at a time.
    /// </summary>
    public class SyncServer : TcpServer, SyncObject.KSyncChannel
    {
        /// <summary>
        /// One queued command. Handled turns true only when the reply callback finishes without an
        /// exception. CompleteEvent releases the waiting caller in every outcome.
        /// </summary>
        internal class Message
        {
            public readonly string Command = string.Empty;
            public readonly ManualResetEvent CompleteEvent = new ManualResetEvent(false);
            public readonly TcpClient.HandleResponseCallback ResponseCallback;
            /// <summary>
            /// Written on the connection thread before CompleteEvent is set, and read by the caller
            /// after the wait.
            /// </summary>
            public bool Handled;
            public Message(string sCommand, TcpClient.HandleResponseCallback funcResponseCallback)
            {
                Command = sCommand;
                ResponseCallback = funcResponseCallback;
            }
        }

        /// <summary>
        /// A FIFO guarded by a lock on the queue, with an auto-reset signal set after each Enqueue.
        /// Dequeue returns null when empty. Clear releases every waiter without setting Handled, so
        /// those callers get false.
        /// </summary>
        internal class MessageQueue
        {
            private readonly Queue<Message> _messages = new Queue<Message>();
            private readonly AutoResetEvent _messageAvailableEvent = new AutoResetEvent(false);

            public WaitHandle AvailableEvent
            {
                get { return _messageAvailableEvent; }
            }

            public Message Dequeue()
            {
                lock (_messages)
                {
                    if (_messages.Count > 0)
                    {
                        return _messages.Dequeue();
                    }
                }
                return null;
            }

            public void Enqueue(Message msg)
            {
                lock (_messages)
                {
                    _messages.Enqueue(msg);
                }
                _messageAvailableEvent.Set();
            }

            public void Clear()
            {
                lock (_messages)
                {
                    foreach (Message msg in _messages)
                    {
                        msg.CompleteEvent.Set();
                    }
                    _messages.Clear();
                }
            }
        }

        private readonly MessageQueue _messages = new MessageQueue();
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private SyncObject.KSyncProcess _procKSync = null;
        /// <summary>
        /// The number of HandleRequest loops currently running. Connected means at least one.
        /// </summary>
        private int _iConnected = 0;
        /// <summary>
        /// Total connections ever accepted. TryStartProcess compares it with a snapshot to see that
        /// the new process connected, not an older one.
        /// </summary>
        private int _iConnectionCount = 0;
        public bool Connected => _iConnected > 0;

        public SyncServer()
            : base(0, true, new UTF8Encoding(false))
        { }

        public void StartChannel()
        {
            Start();
        }

        public void ShutdownChannel()
        {
            Shutdown();
        }

        /// <summary>
        /// Order: stop the listener, release queued callers, wake the handler loop through
        /// _shutdownEvent, then kill the process.
        /// </summary>
        public override void Shutdown()
        {
            base.Shutdown();
            _messages.Clear();
            this._shutdownEvent.Set();
            Cancel();
        }

        /// <summary>
        /// Returns false at once when no ksync is connected or the server is not alive. Otherwise
        /// it waits up to iTimeoutMs, where -1 means no limit, and returns Handled. After a timeout
        /// that is false, while the message stays in the queue.
        /// </summary>
        public bool QueueAndWait(string sCommand, TcpClient.HandleResponseCallback funcCallback, int iTimeoutMs)
        {
            if (Connected == false)
            {
                return false;
            }
            Message msg = new Message(sCommand, funcCallback);
            if (Alive == false)
            {
                return false;
            }
            _messages.Enqueue(msg); // COMMUNICATION IS HOPEFULLY POSSIBLE

            msg.CompleteEvent.WaitOne(iTimeoutMs);
            return msg.Handled;
        }

        /// <summary>
        /// Kills any earlier process and snapshots the connection count. It then starts ksync with
        /// "--client-mode &lt;Port&gt;" and polls every 100 ms, 300 times, which is about 30
        /// seconds, for a new connection. The process is kept only on success. On timeout it is
        /// killed and the method returns false.
        /// </summary>
        public bool TryStartProcess(SyncObject.KSyncLaunchArguments args)
        {
            Cancel();

            int iConnectionsBefore = Thread.VolatileRead(ref _iConnectionCount);
            SyncObject.KSyncProcess procKSync = new SyncObject.KSyncProcess();
            procKSync.Start(args.ProcessPath, args.AddionalArguments.Concat(new string[] { "--client-mode", Port.ToString() }), args);

            const int FAIL_AFTER = 30 * 10; // if not connect after 30 seconds, we have a problem 
            for (int i = 0; i < FAIL_AFTER; ++i)
            {
                if (Connected && Thread.VolatileRead(ref _iConnectionCount) != iConnectionsBefore)
                {
                    // connected
                    _procKSync = procKSync;
                    return true;
                }
                Thread.Sleep(100);
            }

            // fail
            procKSync.Kill();
            return false;
        }

        public void Cancel()
        {
            if (_procKSync != null)
            {
                _procKSync.Kill();
                _procKSync = null;
            }
        }

        /// <summary>
        /// Runs for each accepted connection and increments both counters. The lines per message
        /// are one command out, then reply lines read until the callback returns false. An
        /// exception marks the message unhandled, but CompleteEvent is still set. _iConnected drops
        /// in finally when the client disconnects or the server stops.
        /// </summary>
        protected override void HandleRequest(System.Net.Sockets.TcpClient client, System.Net.Sockets.NetworkStream stream, Encoding encoding)
        {
            LogManager.Current.Trace(LogManager.TraceLevel.Info, "Connection received on ksync server.");
            using (StreamReader reader = new StreamReader(stream, this.Encoding))
            {
                using (StreamWriter writer = new StreamWriter(stream, this.Encoding))
                {
                    writer.AutoFlush = true;
                    try
                    {
                        Interlocked.Increment(ref _iConnected);
                        Interlocked.Increment(ref _iConnectionCount);
                        while (Alive && client.Connected)
                        {
                            // The loop wakes for a new message or for shutdown. After shutdown,
                            // Dequeue finds nothing because the queue was cleared. Every queued
                            // message is taken, since one signal can stand for several messages.
                            WaitHandle.WaitAny(new WaitHandle[] { _messages.AvailableEvent, _shutdownEvent });
                            Message msg;
                            while (Alive && client.Connected && (msg = _messages.Dequeue()) != null)
                            {
                                try
                                {
                                    writer.WriteLine(msg.Command);
                                    string sLine;
                                    do
                                    {
                                        // ReadLine blocks until ksync sends a line. A closed
                                        // stream yields null, which is passed to the callback.
                                        sLine = reader.ReadLine();
                                    } while (msg.ResponseCallback(sLine));
                                    msg.Handled = true;
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Exception while reading response from ksync: {0}\n{1}", ex.Message, ex.StackTrace);
                                }
                                msg.CompleteEvent.Set();
                            }
                        }
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _iConnected);
                    }
                }
            }
        }
    }
}
