/*
 * Prints, lists or exports a container's logs. The container id is matched through
 * ContainerStorage, and the container's sandbox path locates a logs directory holding stream files
 * (xcstream_0x<pid>.txt) and diagnostic files (xclog_0x<pid>.txt). With --export the directory is
 * copied; with --list both kinds are tabulated by pid and the command read from each file's first
 * line. Otherwise one file is chosen by pid, and its lines are filtered to stdout or stderr,
 * written out and collected into the Result; for stream files, the 4-character prefix and the
 * timestamp are stripped unless requested. --tail positions the reader near the end, -f polls the
 * file until the container stops, and all reads go through a ReadLine wrapper that retries one
 * specific IO error.
 */
using ManyConsole;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Rpc;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa;

namespace Braretro.Cmd.Commands
{
    public class LogsCommand : OutputCommand
    {
        /// <summary>
        /// Container id or partial match text taken from the single positional argument and
        /// resolved by ContainerStorage.GetMatchingContainer.
        /// </summary>
        private string _containerId;
        private bool _follow = false;
        private bool _timestamps = false;
        /// <summary>
        /// Number of trailing matching lines to show; 0 means no tail, and an unparseable --tail
        /// value leaves it at 0.
        /// </summary>
        private uint _tail = 0;
        /// <summary>
        /// Setting both stream flags is rejected; setting exactly one restricts output to lines
        /// starting with "out" or "err".
        /// </summary>
        private bool _stdout = false;
        private bool _stderr = false;
        private bool _prefix = false;
        /// <summary>
        /// Process id whose log file is read; 0 means RunWithOutput chooses one automatically.
        /// </summary>
        private uint _pid = 0;
        /// <summary>
        /// Selects the xclog diagnostic file instead of the stream file, and turns off prefix and
        /// timestamp stripping.
        /// </summary>
        private bool _diagnsotic = false;
        private bool _list = false;
        /// <summary>
        /// Destination directory for --export; when set, the logs directory is copied and nothing
        /// is printed.
        /// </summary>
        private string _exportDir = null;

        public LogsCommand() :
            base(true)
        {
            IsCommand("logs", Properties.Resources.Logs_Command_ShortDescription);

            HasOption("f", Properties.Resources.Logs_Command_Help_Follow, v => _follow = true);
            HasOption("t", Properties.Resources.Logs_Command_Help_Timestamp, v => _timestamps = true);
            HasOption("s", Properties.Resources.Logs_Command_Help_Prefix, v => _prefix = true);
            // Convert.ToUInt32 throws on non-numeric, negative or too-large text; the exception is
            // swallowed, so the previous value stays.
            HasOption("tail=", Properties.Resources.Logs_Command_Help_Tail, v => { try { _tail = Convert.ToUInt32(v); } catch (Exception) {/*eat it*/ } });
            HasOption("stdout", Properties.Resources.Logs_Command_Help_Stdout, v => _stdout = true);
            HasOption("stderr", Properties.Resources.Logs_Command_Help_Stderr, v => _stderr = true);
            HasOption("diagnostic", Properties.Resources.Logs_Command_Help_Diagnostic, v => _diagnsotic = true);
            // Parsed as decimal, whereas pids in file names are hexadecimal and converted by
            // _GetPid.
            HasOption("pid=", Properties.Resources.Logs_Command_Help_Pid, v => { try { _pid = Convert.ToUInt32(v); } catch (Exception) {/*eat it*/ } });
            HasOption("list", Properties.Resources.Logs_Command_Help_List, v => _list = true);
            HasOption("export=", "Export logs to the specified directory", v => _exportDir = v);

            // ManyConsole then requires exactly one positional argument, which
            // OverrideAfterHandlingArgumentsBeforeRun reads.
            HasAdditionalArguments(1, Properties.Resources.Logs_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Follow mode is turned off for non-interactive runs, so they read the file once and
            // return.
            if (!Interactive)
            {
                _follow = false;
            }

            _containerId = remainingArguments[0];

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // Checked before the container lookup, so this invalid combination fails without
            // touching storage.
            if (_stdout && _stderr)
            {
                return Result.Failed(Properties.Resources.Logs_Command_StreamOptionsError);
            }

            var storage = new ContainerStorage();
            var containerMetaResult = storage.GetMatchingContainer(_containerId);
            if (containerMetaResult.IsFailure)
            {
                return containerMetaResult.ToResult();
            }

            string sandboxPath = Paths.Current.GetContainerSandboxPath(containerMetaResult.Value.Id);

            // Export skips every later step, including --list and line filtering.
            if (!String.IsNullOrEmpty(_exportDir))
            {
                LongFile.CreateDirectory(_exportDir);
                Util.CopyDirectory(Paths.GetLogsPathFromSandbox(sandboxPath), _exportDir);
                return Result.Success();
            }

            Encoding encoding = Encoding.UTF8;
            try
            {
                // Setting UTF-8 matches the encoding used below to decode the log file. An
                // IOException here is only traced at verbose level, and the command continues.
                Console.OutputEncoding = encoding;
            }
            catch (IOException ioe)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Verbose, "Failed to set output encoding for console." +
                    "This happens when no console is attached," +
                    "Like when braretro.exe is launched from other process, which redirects all input/output." +
                    "Or the test suite. {0}", ioe);
            }

            // List mode prints a blank line between the two tables; each list is null when no file
            // of its kind exists.
            if (_list)
            {
                List<AvailableLogResult> availableStream = ListAvailableStreamLogs(sandboxPath, lineOutput);
                lineOutput.OutputLine("");
                List<AvailableLogResult> availableDiagnostic = ListAvailableDiagnosticLogs(sandboxPath, lineOutput);

                return new Result { StreamLogs = availableStream, DiagnosticLogs = availableDiagnostic };
            }

            // When --pid is absent and the session has more than one process id, the second id
            // (index 1) is used.
            uint[] processIds = PelvaZa.Utils.GetAppSessionProcessIds(sandboxPath);
            if (processIds.Length > 1 && _pid == 0)
            {
                _pid = processIds[1];
            }
            // A pid still 0 means no --pid and at most one session process. The first stream log
            // enumerated from the dictionary is then used, even in diagnostic mode.
            if (_pid == 0)
            {
                var availableLogs = GetAvailableStreamLogs(sandboxPath);
                if (availableLogs.Count > 0)
                {
                    _pid = availableLogs.First().Key;
                }
            }
            // The file name comes from the Paths helpers for the chosen pid and kind; if the file
            // is missing, the no-logs failure is returned.
            string logFilePath = Path.Combine(Paths.GetLogsPathFromSandbox(sandboxPath), _diagnsotic ? Paths .CombineLogDiagnosticFilename(_pid) : Paths.CombineLogStreamFilename(_pid));
            if (!LongFile.FileExists(logFilePath))
            {
                return Result.Failed(Properties.Resources.Logs_Command_ContainerNoLogs);
            }
            string type = null;
            // type stays null when neither flag is set, since both set was rejected earlier, so
            // the filter then passes every line.
            if (_stdout != _stderr)
            {
                if (_stdout) type = "out";
                if (_stderr) type = "err";
            }
            Func<string, bool> lineFilter = line => type == null || line.StartsWith(type);

            string result = "";
            using (var fileStream = LongFile.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader1 = new StreamReader(fileStream, encoding))
            {
                // Tail mode seeks back far enough for the requested matching lines, and follow
                // without tail starts at the end so only new lines appear. A plain read skips the
                // first line, the header that _GetInfo parses for the command line.
                if (_tail > 0)
                {
                    setStreamPositionToEndLines(reader1, _tail, lineFilter);
                }
                else if (_follow)
                {
                    reader1.BaseStream.Seek(0, SeekOrigin.End);
                }
                else
                {
                    ReadLine(reader1);
                }

                StringBuilder resultBuffer = new StringBuilder();
                do
                {
                    // The length is captured before reading, so the wait loop below can tell
                    // whether the file grew while lines were being read.
                    long oldLength = reader1.BaseStream.Length;
                    string line = null;
                    while ((line = ReadLine(reader1)) != null)
                    {
                        if (lineFilter(line))
                        {
                            string prefix = null, timestamp = null;
                            if (!_diagnsotic)
                            {
                                if (_prefix)
                                {
                                    prefix = line.Substring(0, 4);
                                }
                                // For a stream line "out 12:00:01 hello", the first 4 characters
                                // "out " are the prefix. After they are removed, the text up to
                                // and including the first space, "12:00:01 ", is the timestamp.
                                // Only "hello" is printed unless -s or -t keep those parts.
                                line = line.Remove(0, 4);
                                int seperatorPos = line.IndexOf(' ');
                                // A line with no space keeps all its remaining text and has no
                                // timestamp.
                                if (seperatorPos != -1)
                                {
                                    seperatorPos++;
                                    if (_timestamps)
                                    {
                                        timestamp = line.Substring(0, seperatorPos);
                                    }
                                    line = line.Remove(0, seperatorPos);
                                }
                            }
                            string outPut = prefix + timestamp + line;
                            lineOutput.OutputLineNoFormatting(outPut);
                            resultBuffer.AppendLine(outPut);
                        }
                    }
                    // Polls every 25 ms while the file has not grown. If the sandbox is no longer
                    // running, a message is printed and following stops after this pass.
                    while (_follow && (reader1.BaseStream.Length == oldLength))
                    {
                        Thread.Sleep(25);
                        if (!CmdClient.IsRunning(sandboxPath))
                        {
                            lineOutput.OutputLine(Properties.Resources.Logs_Command_ContainerTerminated);
                            _follow = false;
                            break;
                        }
                    }
                    // The result is rebuilt from the buffer after each pass, so it holds
                    // everything printed so far.
                    result = resultBuffer.ToString();
                } while (_follow);
            }

            return new Result { Log = result };
        }

        /// <summary>
        /// Returns one entry per stream log in dictionary order, while the printed table is sorted
        /// by pid. The table is printed only on an interactive console, and null is returned when
        /// no stream log exists.
        /// </summary>
        private List<AvailableLogResult> ListAvailableStreamLogs(string sandboxPath, LineOutput lineOutput)
        {
            List<AvailableLogResult> results = new List<AvailableLogResult>();

            var availableLogs = GetAvailableStreamLogs(sandboxPath);

            lineOutput.OutputLine(Properties.Resources.Logs_Command_AvailableStream);
            if (availableLogs.Count > 0)
            {
                foreach (var info in availableLogs)
                {
                    results.Add(new AvailableLogResult() { PID = info.Key.ToString(), Command = info.Value });
                }

                FormattedTableBuilder table = FormattedTableBuilder.WithHeaders(
                    Properties.Resources.PS_Command_Pid_Column,
                    Properties.Resources.PS_Command_Name_Column);
                var data = availableLogs.OrderBy(info => info.Key).Select(info => new[] { info.Key.ToString(), info.Value }).ToList();
                table.WithData(data);

                if (Interactive)
                {
                    table.PrintTo(lineOutput);
                }
                return results;
            }
            else
            {
                lineOutput.OutputLine(Properties.Resources.Logs_Command_NoAvailableLogs);
                return null;
            }            
        }

        /// <summary>
        /// Does the same as ListAvailableStreamLogs for diagnostic logs, with the Command column
        /// header in place of Name.
        /// </summary>
        private List<AvailableLogResult> ListAvailableDiagnosticLogs(string sandboxPath, LineOutput lineOutput)
        {
            List<AvailableLogResult> results = new List<AvailableLogResult>();

            var availableLogs = GetAvailableDiagnosticLogs(sandboxPath);
            lineOutput.OutputLine(Properties.Resources.Logs_Command_AvailableDiagnostic);
            if (availableLogs.Count > 0)
            {
                foreach (var info in availableLogs)
                {
                    results.Add(new AvailableLogResult() { PID = info.Key.ToString(), Command = info.Value });
                }

                FormattedTableBuilder table = FormattedTableBuilder.WithHeaders(
                    Properties.Resources.PS_Command_Pid_Column,
                    Properties.Resources.PS_Command_Command_Column);
                var data = availableLogs.OrderBy(info => info.Key).Select(info => new[] { info.Key.ToString(), info.Value }).ToList();
                table.WithData(data);

                if (Interactive)
                {
                    table.PrintTo(lineOutput);
                }
                return results;
            }
            else
            {
                lineOutput.OutputLine(Properties.Resources.Logs_Command_NoAvailableLogs);
                return null;
            }
        }

        /// <summary>
        /// Reads only the first line of a log file and extracts the command line recorded there.
        /// </summary>
        private string _GetInfo(string x)
        {
            string result = null;
            using (var fileStream = LongFile.Open(x, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                result = ReadLine(reader);
            }

            // An empty file makes result null, which is matched as an empty string.
            var matches = Regex.Match(result ?? "", "with command line: (.+), current pid:", RegexOptions.IgnoreCase);
            if (matches.Success)
            {
                // Example: a first line containing with command line: app.exe \"a b\", current
                // pid: yields app.exe "a b", since escaped quotes are unescaped.
                return matches.Groups[1].Value.Replace("\\\"", "\"");
            }
            else
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Parses hexadecimal text; Convert.ToUInt32 with base 16 accepts the 0x prefix that the
        /// file-name pattern requires, so "0x1a2c" gives 6700.
        /// </summary>
        private uint _GetPid(string x) { return Convert.ToUInt32(x, 16); }

        /// <summary>
        /// The filter narrows the directory listing, and the regex keeps only xcstream_/xclog_
        /// names with a 0x hex pid. Each kept file maps its pid to the command from its first line.
        /// Dictionary.Add throws if two names parse to the same pid, for example names differing
        /// only in hex letter case.
        /// </summary>
        private Dictionary<uint, string> _GetAvailableLogs(string sandboxPath, string filter)
        {
            var sandboxLogsPath = Paths.GetLogsPathFromSandbox(sandboxPath);
            Dictionary<uint, string> availableLogs = new Dictionary<uint, string>();
            var logs = LongFile.GetFiles(sandboxLogsPath, filter, SearchOption.TopDirectoryOnly);
            foreach (var log in logs)
            {
                Match m = Regex.Match(LongFile.GetFileName(log), @"^xc(stream|log)_(0x[\d,a-f,A-F]+).txt$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    availableLogs.Add(_GetPid(m.Groups[2].Value), _GetInfo(log));
                }
            }
            return availableLogs;
        }

        public Dictionary<uint, string> GetAvailableStreamLogs(string sandboxPath)
        {
            return _GetAvailableLogs(sandboxPath, "xcstream_*.txt");
        }

        public Dictionary<uint, string> GetAvailableDiagnosticLogs(string sandboxPath)
        {
            return _GetAvailableLogs(sandboxPath, "xclog_*.txt");
        }

        /// <summary>
        /// Positions the reader so that the remaining lines hold the requested number of matching
        /// lines. Each attempt widens the window by 1024 bytes from a start of 80 bytes per line,
        /// seeks back that far, discards the first, possibly partial, line and counts matches to
        /// the end. It stops once enough matches are found or the window covers the whole file.
        /// Example: for tail 10 the first window is 80*10+1024 = 1824 bytes; if only 6 matches turn
        /// up, the next window is 2848 bytes.
        /// </summary>
        private void setStreamPositionToEndLines(StreamReader stream, uint line, Func<string, bool> predicate)
        {
            // because of the prefix and timestamp, and also line number is wrong on windows with \r\n, I use 80 chars per line as a heuristic
            long seekLength = 80 * line;
            int lineCount = 0;
            while (lineCount < line)
            {
                seekLength += 1024;
                if (seekLength > stream.BaseStream.Length)
                {
                    seekLength = stream.BaseStream.Length;
                }
                stream.BaseStream.Seek(-seekLength, SeekOrigin.End);

                // trim half read
                ReadLine(stream);

                lineCount = 0;
                string content = null;
                while ((content = ReadLine(stream)) != null)
                {
                    if (predicate(content))
                    {
                        lineCount++;
                    }
                }
                if (seekLength == stream.BaseStream.Length)
                {
                    break;
                }
            }
            // Re-seeks to the final window and skips matching lines beyond the requested count, so
            // the caller's next reads yield the last ones. If the whole file holds fewer matches,
            // all of them are kept.
            stream.BaseStream.Seek(-seekLength, SeekOrigin.End);
            // trim half read
            ReadLine(stream);
            while (lineCount > line)
            {
                if (predicate(ReadLine(stream)))
                {
                    lineCount--;
                }
            }
        }
            
        /// <summary>
        /// Retries stream.ReadLine after 25 ms, with no limit, whenever an IOException coincides
        /// with last Win32 error 33; any other IOException is rethrown.
        /// </summary>
        private string ReadLine(StreamReader stream)
        {
            while (true)
            {
                try
                {
                    return stream.ReadLine();
                }
                catch (IOException ioex)
                {
                    // Lock is held by other processes, so we just wait.
                    if (Marshal.GetLastWin32Error() == 33)
                    {
                        Thread.Sleep(25);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }
}
