/*
 * Builds derived copies of log files for viewing and comparison: filtered and normalized logs,
 * time-resolved logs, inventory and comparison reports, VM flag listings and delta logs. It also
 * drives an external text diff of two prepared logs. Most generators share one caching pattern:
 * they hash the source file's last write time together with the parameters that shape the output,
 * and turn that hash into a file name in a hidden .dbg folder beside the log via
 * _CreateOutputFilePath. If that file already exists it is reused. If generation throws, the
 * partial output is deleted and the exception rethrown, so a broken file is never picked up as
 * cached. Compare and DoSearchCompare run their preparation through Util.DoAsync and then hand
 * both results to the diff tool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Config;
using Braretro.Common.Logging;
using TelvoVex.Common;
using TelvoVex.Common.Debugger;
using TelvoVex.Common.Debugger.Logs;
using TelvoVex.UI.Debugger.Search;

namespace TelvoVex.UI.Debugger.Logs
{
    public static class LogsUtil
    {
        /// <summary>
        /// Maps an input log to an output path in a .dbg folder beside it, creating that folder as
        /// hidden if needed. An input already inside .dbg keeps its folder, so outputs made from
        /// outputs don't nest. The hash is cast to uint so the name has no minus sign: for
        /// C:\l\a.log, hash -5 and postfix .inv.norm give C:\l\.dbg\a.4294967291.inv.norm.log.
        /// </summary>
        private static string _CreateOutputFilePath(string inputLogPath, string postfix, int paramsHash)
        {
            var dirPath = Path.GetDirectoryName(inputLogPath);
            var name = Path.GetFileNameWithoutExtension(inputLogPath);
            var ext = Path.GetExtension(inputLogPath);

            if (Path.GetFileName(dirPath) != ".dbg") {
                dirPath = Path.Combine(dirPath, ".dbg");
            }
            if (!Directory.Exists(dirPath)) {
                Directory.CreateDirectory(dirPath).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            return Path.Combine(dirPath, name + "." + (uint)paramsHash + postfix + ext);
        }

        public static string GenerateFilteredLogFile(string logFilePath, string filterName, IEnumerable<Regex> filters, CancellationToken cancelToken)
        {
            var fi = new FileInfo(logFilePath);
            // The cache key XORs the file's write time with each filter pattern's hash, so editing
            // the log or changing a pattern gives a new file name. Because XOR ignores order,
            // reordered filters map to the same file, and two identical patterns cancel each other
            // out.
            var hash = fi.LastWriteTimeUtc.GetHashCode();
            foreach (var filter in filters) {
                hash ^= filter.ToString().GetHashCode();
            }
            var path = _CreateOutputFilePath(logFilePath, string.Format(".{0}.filt", filterName), hash);

            // The filter pass runs only when no cached file exists; on failure the partial output
            // is removed before the exception is rethrown.
            if (!File.Exists(path)) {
                try {
                    Filter.Process(logFilePath, path, filters, cancelToken);
                } catch {
                    File.Delete(path);
                    throw;
                }
            }

            return path;
        }

        public static string GenerateInventoryReport(string logPath, string configPath, bool showFlatList, bool includeStatusCounts, IEnumerable<Regex> filters, CancellationToken cancelToken)
        {
            var fi = new FileInfo(logPath);
            var hash = fi.LastWriteTimeUtc.GetHashCode();
            // The two flags land on different bits (includeStatusCounts is shifted left by one),
            // because bool hashes to 1 or 0. Toggling one flag therefore never produces the same
            // key as toggling the other.
            hash ^= showFlatList.GetHashCode();
            hash ^= includeStatusCounts.GetHashCode() << 1;
            // A config file adds both its path and its write time to the key, so an edited config
            // invalidates the cached report. Filters may be null here, unlike in
            // GenerateFilteredLogFile.
            if (!string.IsNullOrEmpty(configPath)) {
                hash ^= configPath.GetHashCode();
                fi = new FileInfo(configPath);
                hash ^= fi.LastWriteTimeUtc.GetHashCode();
            }
            if (filters != null) {
                foreach (var filter in filters) {
                    hash ^= filter.ToString().GetHashCode();
                }
            }
            var path = _CreateOutputFilePath(logPath, ".inventory", hash);

            if (!File.Exists(path)) {
                try {
                    TelvoVex.Common.Debugger.Logs.Inventory.Create(logPath, configPath, filters, cancelToken).WriteReport(path, showFlatList, includeStatusCounts);
                } catch {
                    File.Delete(path);
                    throw;
                }
            }

            return path;
        }

        /// <summary>
        /// Normalizes both logs, then builds and caches a comparison of their inventories. Returns
        /// the report path, or null if the background work never set it.
        /// </summary>
        public static string CompareInventoryReport(Window owner, string leftLogPath, string rightLogPath)
        {
            var cancelSource = new CancellationTokenSource();
            string reportPath = null;
            Util.DoAsync(owner, "Generating inventory comparison report...",
                () => {
                    // Normalize logs
                    var leftLogsPath = GenerateNormalizedLogFile(leftLogPath, "inv", _GetNormalizationRule(leftLogPath), cancelSource.Token);
                    var rightLogsPath = GenerateNormalizedLogFile(rightLogPath, "inv", _GetNormalizationRule(rightLogPath), cancelSource.Token);

                    // Fill report from log files
                    reportPath = Path.Combine(Path.GetDirectoryName(leftLogsPath), Path.GetFileName(leftLogsPath) + "-" + Path.GetFileName(rightLogsPath) + ".inventory");
                    if (!File.Exists(reportPath)) {
                        try {
                            var leftInventory = Inventory.Create(leftLogsPath, null, null, cancelSource.Token);
                            var rightInventory = Inventory.Create(rightLogsPath, null, null, cancelSource.Token);
                            LogInventoryComparison.Compare(leftInventory, rightInventory).WriteReport(reportPath);
                        } catch {
                            File.Delete(reportPath);
                            throw;
                        }
                    }
                }, cancelSource);

            return reportPath;
        }

        /// <summary>
        /// Composes two rules, applied in order: the sandbox-path rule built for this log, then the
        /// sanitizer rule.
        /// </summary>
        private static TextFileProcessorRule _GetNormalizationRule(string logPath)
        {
            var compositionRule = new CompositionRule();
            compositionRule.AddRule(new SanitizeSandboxPathRule(logPath));
            compositionRule.AddRule(new SanitizerRule());
            return compositionRule;
        }

        /// <summary>
        /// When additionalFirstRule is given, it is placed ahead of the default normalization in a
        /// new composition. The rule's own GetHashCode goes into the cache key, so whether
        /// different rule instances share a cached file depends on how those rule types hash.
        /// </summary>
        public static string GenerateNormalizedLogFile(string logFilePath, string filterName, TextFileProcessorRule additionalFirstRule, CancellationToken cancelToken)
        {
            var rule = _GetNormalizationRule(logFilePath);
            if (additionalFirstRule != null) {
                rule = new CompositionRule(additionalFirstRule, rule);
            }

            var fi = new FileInfo(logFilePath);
            var hash = fi.LastWriteTimeUtc.GetHashCode();
            hash ^= rule.GetHashCode();
            var path = _CreateOutputFilePath(logFilePath, string.Format(".{0}.norm", filterName), hash);

            if (!File.Exists(path)) {
                try {
                    TextFileProcessor.Process(logFilePath, path, rule, cancelToken);
                } catch {
                    File.Delete(path);
                    throw;
                }
            }

            return path;
        }

        public static void Compare(Control owner, ILogCompareDocumentControl doc, Func<LogFile, CancellationToken, string> prepareLeft, Func<LogFile, CancellationToken, string> prepareRight, Action onExit = null)
        {
            // Both logs must be chosen and a diff tool path must be configured; otherwise the user
            // is warned and nothing runs.
            if (string.IsNullOrEmpty(doc.LeftPath) || string.IsNullOrEmpty(doc.RightPath)) {
                MessageBox.Show(Window.GetWindow(owner), "Select logs to compare", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(Settings.Current.TextDiffPath)) {
                MessageBox.Show(Window.GetWindow(owner), "Please specify a text comparison tool path in your options", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var cancelSource = new CancellationTokenSource();
            string leftPath = null, rightPath = null;
            // Both preparation callbacks run inside Util.DoAsync with a shared token. The diff is
            // launched only when DoAsync returns true, and onExit is passed on to
            // Util.DiffTextFiles.
            if (Util.DoAsync(owner, "Preparing logs for comparison...",
                () => {
                    leftPath = prepareLeft(doc.LeftLogFile, cancelSource.Token);
                    rightPath = prepareRight(doc.RightLogFile, cancelSource.Token);
                }, cancelSource)) {
                // Compare
                Util.DiffTextFiles(leftPath, rightPath, onExit);
            }
        }

        public static void DoSearchCompare(Window owner, ILogCompareDocumentControl doc)
        {
            // Get string to search for
            var searchTerm = SearchWindow.ShowDialog(owner, "Logs");
            // A null term from the search prompt ends the comparison before any file work.
            if (searchTerm == null) {
                return;
            }

            // Collects the normalized search outputs from both sides, so the onExit callback can
            // delete them after the diff.
            var files = new List<string>();
            Compare(owner, doc,
                (logFile, cancelToken) => {
                    // The search results go to a temporary file that is disposed when the block
                    // ends. The normalized copy, written to a .dbg folder beside that temp file,
                    // is what gets returned and recorded for cleanup.
                    using (var logCopy = new Braretro.Common.Utility.TempFile()) {
                        // Search the log and write the results to a file
                        var searchResults = SearchUtil.DoSearch(new[] { logFile.Path }, searchTerm.Term, searchTerm.UseRegEx);
                        File.WriteAllText(logCopy.FilePath, searchResults.Results);

                        // Normalize that file
                        var path = LogsUtil.GenerateNormalizedLogFile(logCopy.FilePath, "search", _GetNormalizationRule(logCopy.FilePath), cancelToken);
                        files.Add(path);
                        return path;
                    }
                },
                (logFile, cancelToken) => {
                    // Same steps as the left side, applied to the right log.
                    using (var logCopy = new Braretro.Common.Utility.TempFile()) {
                        // Search the log and write the results to a file
                        var searchResults = SearchUtil.DoSearch(new[] { logFile.Path }, searchTerm.Term, searchTerm.UseRegEx);
                        File.WriteAllText(logCopy.FilePath, searchResults.Results);

                        // Normalize that file
                        var path = LogsUtil.GenerateNormalizedLogFile(logCopy.FilePath, "search", _GetNormalizationRule(logCopy.FilePath), cancelToken);
                        files.Add(path);
                        return path;
                    }
                },
                () => {
                    // Delete the temporary search files
                    files.ForEach(f => File.Delete(f));
                });
        }

        public static string ResolveTime(LogFile log, bool resolveTicksToTimespan, CancellationToken cancelToken)
        {
            // Create filename and compute hash to see if two inputs with the same parameters have been processed previously
            var fi = new FileInfo(log.Path);
            // The converter rule's hash is part of the key. Whether the resolveTicksToTimespan
            // choice affects reuse therefore depends on TickConverterRule's GetHashCode.
            var rule = new TickConverterRule(log, resolveTicksToTimespan);
            var hash = fi.LastWriteTimeUtc.GetHashCode();
            hash ^= rule.GetHashCode();
            var path = _CreateOutputFilePath(log.Path, ".time", hash);

            // Create file if doesn't already exist
            if (!File.Exists(path)) {
                try {
                    TextFileProcessor.Process(log.Path, path, rule, cancelToken);
                } catch {
                    File.Delete(path);
                    throw;
                }
            }

            return path;
        }

        /// <summary>
        /// Splits each mask into one enum value per set bit, lowest bit first. For example, flags
        /// 0x5 gives 0x1 and 0x4, and 0 gives an empty list. Bits with no named enum member are
        /// still added as raw values.
        /// </summary>
        public static void ResolveVmFlags(uint flags, ulong flagsEx, out List<ConfigStreamerBinary.VmFlag> flagList, out List<ConfigStreamerBinary.VmFlagEx> flagExList)
        {
            // Convert flags to list
            flagList = new List<ConfigStreamerBinary.VmFlag>();
            uint flagsIndex = 1;
            var curFlag = ((uint)1);
            // 32 passes cover every bit of the uint; after the last pass curFlag has shifted out
            // to 0, but it is no longer tested.
            while (flagsIndex <= 32) {
                if ((flags & curFlag) != 0) {
                    flagList.Add((ConfigStreamerBinary.VmFlag)curFlag);
                }
                ++flagsIndex;
                curFlag <<= 1;
            }

            // Convert extended flags to list
            flagExList = new List<ConfigStreamerBinary.VmFlagEx>();
            ulong flagsExIndex = 1;
            var curFlagEx = ((ulong)1);
            // Same walk over all 64 bits of the extended mask.
            while (flagsExIndex <= 64) {
                if ((flagsEx & curFlagEx) != 0) {
                    flagExList.Add((ConfigStreamerBinary.VmFlagEx)curFlagEx);
                }
                ++flagsExIndex;
                curFlagEx <<= 1;
            }
        }

        /// <summary>
        /// The flags come from the LogFile object rather than the file text, and the output is
        /// written every time, with no existence check. The write time still names the file.
        /// </summary>
        public static string GenerateVmFlagsFile(LogFile log)
        {
            // Create filename and compute hash to see if two inputs with the same parameters have been processed previously
            var fi = new FileInfo(log.Path);
            var hash = fi.LastWriteTimeUtc.GetHashCode();

            // Resolve the flags
            List<ConfigStreamerBinary.VmFlag> flagList;
            List<ConfigStreamerBinary.VmFlagEx> flagExList;
            ResolveVmFlags(log.VmFlags, log.VmFlagsEx, out flagList, out flagExList);

            var sb = new System.Text.StringBuilder();
            flagList.ForEach(f => {
                // Each line is the value in hex followed by the flag's name, e.g. "00000004 - "
                // plus the name. Extended flags are padded to 16 hex digits.
                sb.AppendFormat("{0} - {1}\n", ((uint)f).ToString("x8"), f.ToString());
            });
            flagExList.ForEach(f => {
                sb.AppendFormat("{0} - {1}\n", ((ulong)f).ToString("x16"), f.ToString());
            });

            var path = _CreateOutputFilePath(log.Path, ".flags", hash);
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        public static LogFile GenerateDeltaLog(LogFile left, LogFile right, CancellationToken token)
        {
            // Both logs must come from the same process id; otherwise an InvalidOperationException
            // is thrown.
            if (left.Pid != right.Pid) {
                throw new InvalidOperationException("The delta log is only for logs from the same process");
            }

            var fi = new FileInfo(left.Path);
            var h1 = fi.LastWriteTimeUtc.GetHashCode();
            fi = new FileInfo(right.Path);
            var h2 = fi.LastWriteTimeUtc.GetHashCode();

            LogFile shortLog, longLog;
            // The log with more lines becomes the long one; with equal counts, the right log is
            // used as the long one.
            if (left.Lines > right.Lines) {
                longLog = left; shortLog = right;
            } else {
                shortLog = left; longLog = right;
            }

            // Force generation of delta log
            var targetPath = DeltaLogFile.CreateDeltaFilename(longLog.Path);
            // Any earlier delta file is deleted so the output is always rebuilt from the current
            // logs.
            if (File.Exists(targetPath)) {
                File.Delete(targetPath);
            }
            
            // Matches the configuration extraction line inside EssentialInit. Once it is seen, the
            // remaining lines up to the short log's length are skipped.
            var inFuncStartRule = new Regex(@"func\:EssentialInit, log\:""Extracted configuration", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            using (var sw = new StreamWriter(targetPath)) {
                // FileShare.ReadWrite lets the long log be read while another process still has it
                // open for writing.
                using (var reader = new StreamReader(File.Open(longLog.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    var inRest = false;
                    var i = 0;
                    while (!reader.EndOfStream) {
                        if ((i % 100) == 0) {
                            token.ThrowIfCancellationRequested();
                        }
                        ++i;

                        var line = reader.ReadLine();
                        if (i > shortLog.Lines) {
                            // If we exceed the line length of the small log, then return all remaining lines
                            sw.WriteLine(line);
                        } else if (!inRest) {
                            // When we see the configuration fetch line we'll skip
                            sw.WriteLine(line);
                            if (inFuncStartRule.IsMatch(line)) {
                                inRest = true;
                                sw.WriteLine("...");
                            }
                        }
                    }
                }
            }

            // Wraps the written file in a DeltaLogFile, passing the token on.
            return new DeltaLogFile(targetPath, token);
        }
    }
}
