/*
 * Follows every process of a container and streams each one's log file to a web endpoint.
 * ContainerLogsReader runs a background thread that polls the container's process ids about once a
 * second and starts a SingleLogReader for each new pid. Each SingleLogReader waits for its
 * process's log file, tails it on its own thread and posts the collected text as JSON chunks from
 * background tasks. Both classes stop through a volatile flag plus a reset event that cuts their
 * one-second waits short. Disposing the outer reader disposes every inner one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Cmd.Containers;

namespace Braretro.Cmd.WebStream {
internal class ContainerLogsReader : IDisposable {
    private string _containerId;
    /// <summary>
    /// Set by Dispose to wake the polling loop from its one-second wait early.
    /// </summary>
    private readonly ManualResetEvent _disposedEvent = new ManualResetEvent(false);
    private Thread _thread;
    private string _webUrl;
    private Credential _creds;
    private volatile bool _disposed;
    /// <summary>
    /// Readers started so far; the polling thread adds to it and Dispose disposes each entry.
    /// </summary>
    private List<SingleLogReader> _readers = new List<SingleLogReader>();

    public ContainerLogsReader(string containerId, string webUrl, Credential creds) {
        _containerId = containerId;
        _webUrl = webUrl;
        _creds = creds;
    }

    public ContainerLogsReader Start() {
        _thread = new Thread(SafeReadLogs);
        _thread.IsBackground = true;
        _thread.Start();
        return this;
    }

    public void Dispose() {
        _disposed = true;
        _disposedEvent.Set();
        // Waits at most 100 ms for the polling thread, then carries on whether or not it has
        // ended.
        _thread.Join(100);
        _readers.ForEach(r => r.Dispose());
    }

    private void SafeReadLogs() {
        try {
            ReadLogs();
        } catch (Exception e) {
            LogManager.Current.Trace(LogManager.TraceLevel.Warn, "Exception while reading logs: {0}\n{1}", e.Message, e.StackTrace);
        }
    }

    private void ReadLogs() {
        // Pids from the previous poll; it starts empty, so every pid found in the first poll is
        // joined.
        var pidsAlreadyJoined = new uint[0];
        while (!_disposed) {
            uint[] currentContainerPids = ContainerPids(_containerId);
            // Only pids missing from the last poll get a reader. Example: previous {10, 11} and
            // current {11, 12} join only 12. A pid that drops out and later reappears is joined
            // again.
            var pidsToJoin = currentContainerPids.Except(pidsAlreadyJoined);

            foreach (var pid in pidsToJoin) {
                try {
                    var singleLogReader = new SingleLogReader(_containerId, pid, _webUrl, _creds);
                    singleLogReader.Start();
                    _readers.Add(singleLogReader);
                } catch (Exception e) {
                    // when process does not exist (Process.GetProcessById throws exception), don't read from that process
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Exception while creating single log reader: {0}", e);
                }
            }

            // Replaced by the full current list, including pids whose reader failed, so a failed
            // pid is not retried while it stays listed.
            pidsAlreadyJoined = currentContainerPids;
            // Sleeps one second unless Dispose signals first.
            _disposedEvent.WaitOne(1000);
        }
    }

    private uint[] ContainerPids(string containerId) {
        string containerSandboxPath = Paths.Current.GetContainerSandboxPath(containerId);
        var allPids = PelvaZa.Utils.GetAppSessionProcessIds(containerSandboxPath);
        // An empty or one-entry list gives an empty result.
        return allPids.Skip(1).ToArray();           // first PID is C# process so skip it
    }
}

internal class SingleLogReader : IDisposable {
    private string _containerId;
    private uint _pid;
    private string _title;
    private string _module;
    private Thread _thread;
    private volatile bool _disposed;
    private string _webUrl;
    private Credential _creds;
    private ManualResetEvent _disposedEvent = new ManualResetEvent(false);

    public SingleLogReader(string containerId, uint pid, string webUrl, Credential creds) {
        _containerId = containerId;
        _pid = pid;
        _webUrl = webUrl;
        _creds = creds;
        _module = _GetMainModuleFilepath(_pid);
        // GetProcessById throws when the process is no longer running; the polling loop catches
        // that and skips the pid.
        var process = System.Diagnostics.Process.GetProcessById((int)_pid);
        _title = process.MainWindowTitle;
    }

    private string _GetMainModuleFilepath(uint processId)
    {
        // WMI query for one process's executable path; when no row matches, the method returns
        // null.
        string wmiQueryString = "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
        using (var searcher = new ManagementObjectSearcher(wmiQueryString))
        using (var results = searcher.Get())
        {
            ManagementObject mo = results.Cast<ManagementObject>().FirstOrDefault();
            if (mo != null)
            {
                return (string)mo["ExecutablePath"];
            }
        }
        return null;
    }

    public void Start() {
        _thread = new Thread(SafeReadLog);
        _thread.IsBackground = true;
        _thread.Start();
    }

    public void Dispose() {
        // The flag ends the tail loop and the event wakes its one-second idle wait.
        _disposed = true;
        _disposedEvent.Set();
        // Waits at most 100 ms; the tail loop still waits for its pending posts before its thread
        // ends.
        _thread.Join(100);
    }

    private void SafeReadLog() {
        try {
            ReadLog();
        } catch (Exception e) {
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while log syncing: {0}\n{1}", e.Message, e.StackTrace);
        }
    }

    private void ReadLog() {
        var logPostBuffer = new System.Text.StringBuilder();

        string logFile = ContainerLogFile(_containerId, _pid);
        int maxRetries;
        // Polls once a second for the log file: maxRetries runs from 5 down to 0, giving up to six
        // sleeps, about six seconds, before the check below gives up.
        for (maxRetries = 5; !LongFile.FileExists(logFile) && maxRetries >= 0; maxRetries--) {
            Thread.Sleep(1000);
        }
        // With no log file after the wait, this pid is never streamed.
        if (!LongFile.FileExists(logFile)) {
            return;
        }
        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Starting sync of log for pid {0} in container {1}", _pid, _containerId);

        // FileShare.ReadWrite lets the process keep writing while this reader tails the file.
        using (LongFileStream logfileStream = LongFile.Open(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(logfileStream, System.Text.Encoding.UTF8)) {
            string logLine;
            var tasks=new List<Task>();
        while (!_disposed)
        {
            // Reads to the current end of file, where ReadLine returns null; later passes pick up
            // lines appended since.
            while ((logLine = ReadLine(reader)) != null)
            {
                logPostBuffer.AppendLine(logLine);
            }
            // When idle, waits a second or until Dispose signals, then reads again.
            if (logPostBuffer.Length == 0)
            {
                _disposedEvent.WaitOne(1000);
                continue;
            }
            // The chunk takes a copy of the buffer text before Clear, so each task posts its own
            // snapshot.
            var chunk = new ContainerLogChunk { Log = logPostBuffer.ToString(), Pid = _pid, Title = _title, Module = _module };
            // Each post runs as a pool task, so a slow HTTP request does not hold up tailing.
            var task = Task.Factory.StartNew(() =>
            {
                string jsonChunk = JsonConvert.SerializeObject(chunk);

                HttpRequestPoster poster = new HttpRequestPoster(_webUrl, _creds);
                poster.Post(jsonChunk);
            });
            // Pending posts are tracked so the end of the loop can wait for them; each task
            // removes itself when it completes.
            lock (tasks) { tasks.Add(task); }
            // Add and Remove share a lock, since Remove runs on pool threads while Add runs here.
            task.ContinueWith(tsk => { lock (tasks) { return tasks.Remove(tsk); } });
            logPostBuffer.Clear();
        }
        Task[] pending;
        // Copied under the lock because tasks that complete still remove themselves from the list.
        lock (tasks) { pending = tasks.ToArray(); }
        // Blocks until every outstanding post finishes, so the file closes only after the last
        // chunk is sent; a failed post in this set surfaces as an AggregateException, which
        // SafeReadLog logs.
        Task.WaitAll(pending);
        }
    }

    /// <summary>
    /// Reading from a FileStream opened with FILE_SHARE_DELETE can result in IO exception
    /// with the FILE_DELETE_PENDING (33) error code
    /// For this case keep on retrying until the FILE_DELETE_PENDING is cleared
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    private string ReadLine(StreamReader stream)
    {
        string line;
        while (true)
        {
            try
            {
                line = stream.ReadLine();
                break;
            } catch (IOException)
            {
                // Any IO error other than code 33 is rethrown to SafeReadLog, which logs it and
                // ends this reader.
                bool deleted = System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 33;
                if (!deleted)
                {
                    throw;
                }
                // Retries every 25 ms, with no limit, while that error persists.
                Thread.Sleep(25);
            }
        }
        return line;
    }

    private string ContainerLogFile(string containerId, uint pid) {
        string containerSandboxPath = Paths.Current.GetContainerSandboxPath(containerId);
        // The log path is the sandbox's logs folder combined with a per-pid file name.
        return Path.Combine(Paths.GetLogsPathFromSandbox(containerSandboxPath), Paths.CombineLogStreamFilename(pid));
   }
}

}
