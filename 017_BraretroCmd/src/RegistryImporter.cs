/*
 * Re-imports registry keys listed in a text file: each key is exported from the registry with
 * reg.exe into a temporary .reg file, the files are joined in small batches, and each batch file
 * is imported with reg import through the command dispatch. GetRegistryKeys reads and normalizes
 * the list, BatchImporter keeps the current batch and a key counter shared by export, save and
 * progress, and ImportResult separates keys that failed to export from keys whose batch failed to
 * import. Only a failure to read the list fails the whole call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Cmd.Progress;
using Braretro.Cmd.BraretroScript;
using Braretro.Common.Logging;
using Braretro.Sync.Status;
using Braretro.Common.Utility;
using Resources = Braretro.Cmd.Properties.Resources;
using OutputCommand = Braretro.Cmd.BraretroScript.OutputCommand;

namespace Braretro.Cmd
{
    public class RegistryImporter
    {
        private readonly ICommandDispatch _cmdDispatch;

        public RegistryImporter(ICommandDispatch cmdDispatch)
        {
            _cmdDispatch = cmdDispatch;
        }

        public Return<ImportResult> DoImport(string path, IProgressPrinter progressPrinter)
        {
            var registryKeysResult = GetRegistryKeys(path);
            if (registryKeysResult.IsFailure)
            {
                return (Return<ImportResult>)registryKeysResult.AsFailed();
            }
            // With a size of 5, a batch is saved once it holds six keys, because BatchImporter
            // saves when the count exceeds the size.
            var batchImporter = new BatchImporter(5, registryKeysResult.Value, this._cmdDispatch, progressPrinter);

            return batchImporter.Import();
        }

        private class BatchImporter
        {
            private readonly ICommandDispatch _cmdDispatch;
            /// <summary>
            /// 1-based index of the key being handled, counting keys whose export failed; it names
            /// the temp files and is the current value of progress. It is set to 0 only in the
            /// constructor.
            /// </summary>
            private int _currentKey;
            private int _batchSize;
            private readonly string[] _registryKeys;
            private readonly List<string> _batchFiles;
            private readonly List<string> _batchKeys;
            private readonly RegistryProgressWrapper _progressWrapper;

            public BatchImporter(int batchSize, string[] registryKeys, ICommandDispatch cmdDispatch, IProgressPrinter progressPrinter)
            {
                _batchSize = batchSize;
                _registryKeys = registryKeys;
                this._cmdDispatch = cmdDispatch;
                this._progressWrapper = new RegistryProgressWrapper(progressPrinter);
                this._currentKey = 0;
                _batchKeys = new List<string>();
                _batchFiles = new List<string>();
            }

            /// <summary>
            /// A key whose export fails is recorded and never joins a batch. Example with 13 keys
            /// that all export: batches are saved after keys 6 and 12, six keys each, and the last
            /// key is saved after the loop. The temp directory is disposed only after every batch
            /// has been imported.
            /// </summary>
            public Return<ImportResult> Import()
            {
                var importResult = new ImportResult();
                using (var tempDir = new TempDir())
                {
                    foreach (var key in _registryKeys)
                    {
                        _currentKey++;
                        // Each key gets its own file, reg-1.reg, reg-2.reg and so on, so exports
                        // do not write over one another.
                        var regFilepath = Path.Combine(tempDir.Path, RegFile(_currentKey));
                        var exportResult = ExportKey(key, regFilepath);
                        if (exportResult.IsFailure)
                        {
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to export key: \"{0}\". Error: {1}", key, exportResult);
                            importResult.AddExportFailure(key, exportResult);
                            continue;
                        }
                        this._batchKeys.Add(key);
                        this._batchFiles.Add(regFilepath);

                        if (this._batchKeys.Count > this._batchSize)
                        {
                            this.SaveBatch(tempDir.Path, importResult);
                        }
                    }
                    // Saves the last batch, which holds fewer keys than the count that triggers a
                    // save.
                    if (_batchKeys.Any())
                    {
                        this.SaveBatch(tempDir.Path, importResult);
                    }
                }
                return Return.Success(importResult);
            }

            /// <summary>
            /// Progress counts keys, not bytes, and is sent only after a batch is saved, so it
            /// moves in steps that include any failed exports since the last save.
            /// </summary>
            private void UpdateProgress()
            {
                this._progressWrapper.Progress(
                        new SyncStatusOperation
                        {
                            Operation = RegistryProgressWrapper.Operation,
                            Progress = new SyncProgress
                            {
                                Current = _currentKey,
                                Total = _registryKeys.Length
                            }
                        }
                    );
            }

            /// <summary>
            /// Appends the raw bytes of every exported file of the batch into one reg-batch-N.reg
            /// file, N being the current key index, which differs on each save because a save
            /// empties the batch. A failed import is charged to every key of the batch, since the
            /// single command does not tell which key failed. The lists are cleared and progress
            /// sent whether or not the import worked.
            /// </summary>
            private void SaveBatch(string rootDir, ImportResult importResult)
            {
                var importKeyPath = Path.Combine(rootDir, BatchRegFile(this._currentKey));
                using (var batchFile = File.OpenWrite(importKeyPath))
                {
                    foreach (var regFile in this._batchFiles)
                    {
                        using (var sourceStream = File.OpenRead(regFile))
                        {
                            sourceStream.CopyTo(batchFile);
                        }
                    }
                }
                // Every C:\ in the path is replaced by the mount point, so the batch file is given
                // to the dispatched command the same way FileSystemImporter addresses its copy
                // sources.
                var mapedImportKeyPath = importKeyPath.Replace(@"C:\", FileSystemImporter.CDriveMountPoint);
                var importResult1 = this.ImportKey(mapedImportKeyPath);
                if (importResult1.IsFailure)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to import one or more of the following keys: [{0}]. Error: {1}", string.Join(",", this._batchKeys), importResult1.Error);
                    foreach (var key in _batchKeys)
                    {
                        importResult.AddImportFailure(key, importResult1);
                    }
                }
                this._batchKeys.Clear();
                this._batchFiles.Clear();
                UpdateProgress();
            }

            /// <summary>
            /// Runs reg export synchronously without a window; a non-zero exit code becomes a
            /// failure carrying the standard error text.
            /// </summary>
            private Return ExportKey(string key, string keyFilePath)
            {
                var process = new Process();
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = "reg.exe";

                process.StartInfo.Arguments = $@"export {QuoteArgument(key)} {QuoteArgument(keyFilePath)}";
                process.Start();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    return Return.Failed(process.StandardError.ReadToEnd());
                }
                return Return.Success();
            }

            /// <summary>
            /// Quotes one argument for the Windows command line: backslashes before a quote are
            /// doubled and the quote is escaped, and trailing backslashes are doubled because the
            /// closing quote follows. For example a\"b becomes "a\\\"b" and C:\dir\ becomes
            /// "C:\dir\\".
            /// </summary>
            private static string QuoteArgument(string value)
            {
                var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
                escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
                return "\"" + escaped + "\"";
            }

            /// <summary>
            /// Unlike ExportKey, this goes through the command dispatch, with the path already
            /// mapped to the mount point.
            /// </summary>
            private Return<CommandResult> ImportKey(string keyFilePath)
            {
                var argsList = new List<string> { "import", keyFilePath };
                var command = new OutputCommand(false, new CommandLine("reg.exe", argsList));
                return _cmdDispatch.Invoke(command);
            }

            private string RegFile(int index)
            {
                return string.Format("reg-{0}.reg", index);
            }

            private string BatchRegFile(int index)
            {
                return string.Format("reg-batch-{0}.reg", index);
            }
        }

        /// <summary>
        /// Keeps export and import failures apart so that PrintTable can label them differently.
        /// </summary>
        public class ImportResult
        {
            private readonly List<Tuple<string, Return<CommandResult>>> _importFailures;
            private readonly List<Tuple<string, Return<CommandResult>>> _exportFailures;

            public ImportResult()
            {
                _importFailures = new List<Tuple<string, Return<CommandResult>>>();
                _exportFailures = new List<Tuple<string, Return<CommandResult>>>();
            }

            public void AddImportFailure(string key, Return<CommandResult> failure)
            {
                _importFailures.Add(new Tuple<string, Return<CommandResult>>(key, failure));
            }

            public void AddExportFailure(string key, Return<CommandResult> failure)
            {
                _exportFailures.Add(new Tuple<string, Return<CommandResult>>(key, failure));
            }

            public bool HasFailures => _importFailures.Any() || _exportFailures.Any();

            /// <summary>
            /// Both properties return new arrays holding only the keys.
            /// </summary>
            public IEnumerable<string> ImportFailures => _importFailures.Select(t => t.Item1).ToArray();

            public IEnumerable<string> ExportFailures => _exportFailures.Select(t => t.Item1).ToArray();

            /// <summary>
            /// Rows from both lists are merged and sorted by key; import failures get an empty
            /// reason column and export failures read Key not found.
            /// </summary>
            public void PrintTable(LineOutput lineOutput)
            {
                var lines = new List<string[]>();
                foreach (var importFailure in this._importFailures)
                {
                    lines.Add(new string[] { importFailure.Item1, "" });
                }
                foreach (var exportFailure in _exportFailures)
                {
                    lines.Add(new string[] { exportFailure.Item1, "Key not found" });
                }
                var data = lines.OrderBy(row => row[0]).ToArray();
                var builder = FormattedTableBuilder.WithHeaders(new string[] { Resources.Build_Command_RegistryImport_KeyHeader, Resources.Build_Command_RegistryImport_FailureHeader });
                builder.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
                builder.WithData(data);
                builder.PrintTo(lineOutput);
            }
        }

        private class RegistryProgressWrapper : SyncProgressWrapper
        {
            public static readonly string Operation = "import";

            public RegistryProgressWrapper(IProgressPrinter textualProgress) : base(textualProgress, 0, new[] { Operation })
            {
                this.ProcessMsg("(0%)");
            }

            /// <summary>
            /// Adds the counts after the percent, e.g. (40%; 2 of 5).
            /// </summary>
            protected override string GetMessage(string item,
                                                 int percent,
                                                 ulong current,
                                                 ulong total)
            {
                return "(" + percent + "%; " + current + " of " + total + ")";
            }
        }

        /// <summary>
        /// Matches an @, four word characters, another @ and the rest; the match is not anchored,
        /// so any text before the first @ is dropped.
        /// </summary>
        private static readonly Regex VirtualHive = new Regex(@"@(?<hive>\w{4})@(?<path>.*)", RegexOptions.Compiled);
        private static string GetNormalizedKey(string key)
        {
            var match = VirtualHive.Match(key);
            if (match.Success)
            {
                return match.Groups["hive"].Value + match.Groups["path"].Value;
            }
            return key;
        }

        /// <summary>
        /// One key per line, blank lines included; any read error is logged and returned as a
        /// failure instead of thrown.
        /// </summary>
        private Return<string[]> GetRegistryKeys(string path)
        {
            try
            {
                var registryKeys = new List<string>();
                foreach (var line in File.ReadAllLines(path))
                {
                    var registryKey = GetNormalizedKey(line);
                    registryKeys.Add(registryKey);
                }
                return registryKeys.ToArray();
            }
            catch (Exception e)
            {
                var message = $@"Failed to read registry keys from: ""{path}"".";
                LogManager.Current.Trace(LogManager.TraceLevel.Error, message + " Error: " + e);
                return Return.Failed(new ErrorMsgException(message, e));
            }
        }
    }
}
