/*
 * Restores a list of files and directories by copying each one from its counterpart under the
 * C:\mountedfs\ mount point back to its own path. DoImport reads the list from a text file, and
 * FileScanner sorts the entries into missing ones and existing ones, merging small sibling entries
 * into their parent directory so that fewer copies run. Each resulting entry becomes one copy or
 * xcopy command sent through the command dispatch, with progress reported in bytes. Failures are
 * gathered in an ImportResult rather than stopping the run, and the script engine's working
 * directory is set back to its starting value at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Ksync;
using Braretro.Cmd.Output;
using Braretro.Cmd.Progress;
using Braretro.Cmd.BraretroScript;
using Braretro.Cmd.BraretroScript.Handlers;
using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Braretro.Sync.Status;
using Resources = Braretro.Cmd.Properties.Resources;
using OutputCommand = Braretro.Cmd.BraretroScript.OutputCommand;

namespace Braretro.Cmd
{
    public class FileSystemImporter
    {
        /// <summary>
        /// Root under which the C: drive's content is reached; Import swaps a path's first three
        /// characters for it, and RegistryImporter maps its temp files through it.
        /// </summary>
        public static readonly string CDriveMountPoint = @"C:\mountedfs\";
        private readonly BraretroScriptEngine _scriptEngine;
        private readonly WorkdirHandler _workDirHandler;
        private readonly ICommandDispatch _cmdDispatch;

        public FileSystemImporter(BraretroScriptEngine scriptEngine, WorkdirHandler workDirHandler, ICommandDispatch cmdDispatch)
        {
            _scriptEngine = scriptEngine;
            _workDirHandler = workDirHandler;
            _cmdDispatch = cmdDispatch;
        }

        /// <summary>
        /// Only a failure to read the list makes the whole call fail; per-file copy failures and
        /// missing paths come back inside a successful ImportResult. The working directory is
        /// captured before any command runs and re-applied in the finally block, even when an
        /// exception escapes the loop.
        /// </summary>
        public Return<ImportResult> DoImport(string path, IProgressPrinter progressPrinter)
        {
            var filepathsResult = GetFilePaths(path);
            if (filepathsResult.IsFailure)
            {
                return (Return<ImportResult>)filepathsResult.AsFailed();
            }

            var progressWrapper = new FileSystemProgressWrapper(progressPrinter);
            var files = filepathsResult.Value.Select(p => PathReplacer.RevertPath(p, false));
            var scanner = new FileScanner();
            scanner.Scan(files);
            var totalSize = scanner.TotalSize;
            var importResult = new ImportResult();
            var workDir = this._scriptEngine.Meta.WorkingDir;
            try
            {
                long sofar = 0;
                // FilePaths holds the grouped entries, so one iteration may copy a whole
                // directory.
                foreach (var file in scanner.FilePaths)
                {
                    var importFileResult = Import(file);
                    if (importFileResult.IsFailure)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to import file: \"{0}\". Error: {1}", file, importFileResult.Error);
                        importResult.AddCopyFailure(file, importFileResult);
                    }
                    else
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Information, "File: \"{0}\" imported.", file);
                    }
                    // Progress is in bytes, using the size FileScanner recorded for the entry; an
                    // entry of size 0, such as an empty file, sends no update.
                    var fileSize = scanner.GetSize(file);
                    if (fileSize > 0)
                    {
                        sofar += fileSize;
                        progressWrapper.Progress(new SyncStatusOperation()
                        {
                            Operation = FileSystemProgressWrapper.Operation,
                            Progress = new SyncProgress()
                            {
                                Current = sofar,
                                Total = totalSize
                            }
                        });
                    }
                }
                // Paths that did not exist at scan time are reported after the copies, each with a
                // CommandResult whose Error holds the message, and they add nothing to the byte
                // total.
                foreach (var missingPath in scanner.MissingPaths)
                {
                    var missingfileResult = new CommandResult { Error = string.Format("File not found {0}", missingPath) };
                    importResult.AddCopyFailure(missingPath, missingfileResult);
                }
            }
            finally
            {
                this._SetWorkDir(workDir);
            }
            return Return.Success(importResult);
        }

        /// <summary>
        /// Collects the paths whose copy failed, each with its failed result, in the order they
        /// were added.
        /// </summary>
        public class ImportResult
        {
            private readonly List<Tuple<string, Return<CommandResult>>> _copyFailures;

            public ImportResult()
            {
                _copyFailures = new List<Tuple<string, Return<CommandResult>>>();
            }

            public void AddCopyFailure(string filepath, Return<CommandResult> failure)
            {
                _copyFailures.Add(new Tuple<string, Return<CommandResult>>(filepath, failure));
            }

            public bool HasFailures => _copyFailures.Any();

            /// <summary>
            /// Returns a new array holding only the paths, so later AddCopyFailure calls do not
            /// change what a caller already has.
            /// </summary>
            public IEnumerable<string> CopyFailures => _copyFailures.Select(t => t.Item1).ToArray();

            /// <summary>
            /// Prints the failing paths as a one-column table in insertion order; the stored error
            /// results are not printed.
            /// </summary>
            public void PrintTable(LineOutput lineOutput)
            {
                var builder = FormattedTableBuilder.WithHeaders(new string[] { Resources.Build_Command_FileSystemImport_FilePathHeader });
                builder.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
                builder.WithData(_copyFailures.Select(f => new string[] { f.Item1 }).ToArray());
                builder.PrintTo(lineOutput);
            }
        }

        /// <summary>
        /// Builds the source by dropping the first three characters of the reverted path, taken as
        /// a drive prefix such as C:\, and joining the rest onto CDriveMountPoint; for example
        /// C:\data\a.txt is copied from C:\mountedfs\data\a.txt back to C:\data\a.txt. A directory
        /// gets xcopy, a file gets copy.
        /// </summary>
        private Return<CommandResult> Import(string path)
        {
            var fsPath = PathReplacer.RevertPath(path, false);
            var migratedPath = System.IO.Path.Combine(CDriveMountPoint, fsPath.Substring(@"C:\".Length));
            // Existence is tested on the path as given, while the attributes and the destination
            // use the reverted path.
            if (!LongFile.FileOrDirectoryExists(path))
            {
                return Return.Failed(Resources.Build_Command_ImportRegistry_FileNotFound);
            }
            CommandLine command = null;
            try
            {
                var attr = File.GetAttributes(fsPath);
                // Attributes are read from the destination path, so the choice between xcopy and
                // copy follows what exists locally, not what is under the mount point.
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    var sourceDir = migratedPath;
                    // The source becomes a wildcard over the folder's content, e.g.
                    // C:\mountedfs\data\*, and /s/e/h/y copies subfolders, empty ones included,
                    // and hidden files without asking before overwriting.
                    if (!sourceDir.EndsWith("\\"))
                    {
                        sourceDir += "\\";
                    }
                    sourceDir += "*";
                    var destDir = fsPath;
                    // The trailing backslash makes xcopy treat the destination as a directory
                    // instead of asking whether it is a file or a directory.
                    if (!fsPath.EndsWith("\\"))
                    {
                        destDir += "\\";
                    }
                    command = new CommandLine(
                        "xcopy",
                        new List<string>
                        {
                            @"/s/e/h/y", sourceDir, destDir
                        });
                }
                else
                {
                    command = new CommandLine("copy", new List<string>
                    {
                        "/y", migratedPath, fsPath
                    });
                }
            }
            catch (FileNotFoundException e)
            {
                // Only FileNotFoundException from GetAttributes becomes a failed result; other
                // exceptions leave this method and DoImport, after its finally block runs.
                return Return.Failed(new ErrorMsgException(string.Format("File not found: {0}", path), e));
            }
            // The dispatch result is returned unchanged; DoImport only checks IsFailure on it.
            return this._cmdDispatch.Invoke(new OutputCommand(true, command));
        }

        /// <summary>
        /// Hands the saved directory back to the WorkdirHandler with the script engine; DoImport
        /// ignores the Return it gives.
        /// </summary>
        private Return _SetWorkDir(string workDir)
        {
            return _workDirHandler.Handle(_scriptEngine, workDir);
        }

        /// <summary>
        /// Each line of the file is one path, blank lines included; any read error is logged and
        /// returned as a failure instead of thrown.
        /// </summary>
        private Return<string[]> GetFilePaths(string path)
        {
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                var message = $@"Failed to read file paths from: ""{path}"".";
                LogManager.Current.Trace(LogManager.TraceLevel.Error, message + " Error: " + e);
                return Return.Failed(new ErrorMsgException(message, e));
            }
        }

        /// <summary>
        /// Splits a path list into missing and existing entries and groups the existing ones so
        /// that whole directories can be copied at once. Only Scan fills the results, so it must
        /// run before FilePaths, MissingPaths, TotalSize or GetSize are read.
        /// </summary>
        private class FileScanner
        {
            /// <summary>
            /// Entries of at least this many bytes are never merged into their parent; smaller ones
            /// are merge candidates.
            /// </summary>
            private readonly long BatchSize = 1024 * 1024; // 1MB
            public IEnumerable<string> FilePaths => _items;
            public IEnumerable<string> MissingPaths => _missingItems;
            /// <summary>
            /// Sums the sizes of the grouped entries, so missing paths add nothing.
            /// </summary>
            public long TotalSize => _itemSize.Values.Sum();

            private readonly List<string> _items = new List<string>();
            private readonly List<string> _missingItems = new List<string>();
            private readonly Dictionary<string, long> _itemSize = new Dictionary<string, long>();
            /// <summary>
            /// Work set of _LocalScan keyed by full path; it starts with every input entry and
            /// gains merged parent entries while it is drained.
            /// </summary>
            private readonly Dictionary<string, FileItem> _itemsToProcess = new Dictionary<string, FileItem>();

            /// <summary>
            /// Unknown paths, missing ones included, report 0.
            /// </summary>
            public long GetSize(string path)
            {
                if (_itemSize.ContainsKey(path))
                {
                    return _itemSize[path];
                }
                return 0;
            }

            /// <summary>
            /// Existence is checked once here; a path missing at this point is never sized, and
            /// only existing paths reach _LocalScan.
            /// </summary>
            public void Scan(IEnumerable<string> filePaths)
            {
                foreach (var path in filePaths)
                {
                    if (!LongFile.FileOrDirectoryExists(path))
                    {
                        _missingItems.Add(path);
                    }
                }
                var itemsPath = filePaths.Where(f => !_missingItems.Contains(f));
                var items = _LocalScan(itemsPath);
                foreach (var item in items)
                {
                    this._items.Add(item.Path);
                    // The indexer keeps the last size if the same path comes back twice.
                    this._itemSize[item.Path] = item.Size;
                }
            }

            /// <summary>
            /// Holds a path, its size and its depth, where depth is the number of separator-split
            /// segments: C:\d\a.txt has depth 3.
            /// </summary>
            private class FileItem
            {
                private readonly string _path;
                private readonly int _pathLength;
                private readonly long _size;
                private readonly bool _isDirectory;
                /// <summary>
                /// Sizes the path from disk; the two-argument constructor takes a given size, as
                /// used for merged parents.
                /// </summary>
                public FileItem(string path) : this(path, GetTotalSize(path))
                {
                }
                public FileItem(string path, long size)
                {
                    this._path = path;
                    this._size = size;
                    // A trailing separator adds an empty segment, so C:\d\ has depth 3 like
                    // C:\d\x.
                    this._pathLength = path.Split(System.IO.Path.DirectorySeparatorChar).Length;
                    this._isDirectory = !File.Exists(path) && Directory.Exists(path);
                }
                public string Path => _path;
                public int PathLength => _pathLength;
                public long Size => _size;
                public bool IsDirectory => _isDirectory;

                /// <summary>
                /// Directory.GetParent returns null for a root such as C:\, which _LocalScan treats
                /// as an entry that cannot move upward.
                /// </summary>
                public DirectoryInfo Parent => Directory.GetParent(_path);
            }

            /// <summary>
            /// Repeatedly takes a deepest pending entry and tries to replace it and its siblings by
            /// their parent: if every file and subdirectory of the parent is pending, they are
            /// dropped and one parent entry sized as their sum is queued, to be tried again a level
            /// up. Example: with C:\d holding only a.txt (10 bytes) and b.txt (20 bytes), both
            /// listed, C:\d is queued with 30 bytes, and since C:\ has other content C:\d is
            /// emitted as a single entry.
            /// </summary>
            private FileItem[] _LocalScan(IEnumerable<string> filePaths)
            {
                // FileItem keeps default reference equality, so this set only drops the very same
                // object added twice.
                var result = new HashSet<FileItem>();
                foreach (var path in filePaths)
                {
                    // Dictionary.Add throws ArgumentException when the list names the same path
                    // twice.
                    var item = new FileItem(path);
                    this._Add(item);
                }
                while (this._itemsToProcess.Any())
                {
                    // Going deepest-first means children are merged before their parent is
                    // considered.
                    var maxPath = this._GetMaxPath();
                    var item = this._GetFirstElementOf(maxPath);
                    var parent = item.Parent;
                    // A root entry, or one of at least BatchSize bytes, is final as it stands.
                    if (parent == null || item.Size >= BatchSize)
                    {
                        result.Add(item);
                        this._Remove(item);
                        continue;
                    }
                    var canAdd = true;
                    var totalSize = new List<FileItem>();
                    // Lists the parent's files and subdirectories on disk; a merge only happens
                    // when every one of them is still pending.
                    var childs = parent.GetFiles().Concat<FileSystemInfo>(parent.GetDirectories());
                    foreach (var child in childs)
                    {
                        var childItem = this._GetElementOf(child.FullName);
                        if (childItem == null)
                        {
                            canAdd = false;
                            break;
                        }
                        totalSize.Add(childItem);
                    }
                    // The item is removed before the check, so when canAdd is false it is added to
                    // the result directly, together with any children found before the break.
                    this._Remove(item);
                    if (canAdd)
                    {
                        // The merged size is the sum of the children's sizes, and the indexer
                        // replaces any pending entry for the parent path, such as one the list
                        // named itself.
                        var totalSizeItem = new FileItem(parent.FullName, totalSize.Sum(c => c.Size));
                        this._itemsToProcess[totalSizeItem.Path] = totalSizeItem;
                    }
                    else
                    {
                        result.Add(item);
                        foreach (var childItem in totalSize)
                        {
                            result.Add(childItem);
                        }
                    }
                    // The children leave the work set in both branches: after a merge the parent
                    // entry covers them, otherwise they were already put in the result. Removing
                    // the item again just returns false.
                    foreach (var childItem in totalSize)
                    {
                        this._Remove(childItem);
                    }
                }
                return result.OrderBy(e => e.Path).ToArray();
            }

            private void _Add(FileItem item)
            {
                this._itemsToProcess.Add(item.Path, item);
            }

            private bool _Remove(FileItem item)
            {
                return this._itemsToProcess.Remove(item.Path);
            }
            private FileItem _GetElementOf(string path)
            {
                FileItem result = null;
                if (_itemsToProcess.TryGetValue(path, out result))
                {
                    return result;
                }
                return null;
            }

            private FileItem _GetFirstElementOf(int pathLength)
            {
                // Any entry of the given depth will do; dictionary order decides among equals.
                return _itemsToProcess.Values.FirstOrDefault(e => e.PathLength == pathLength);
            }
            private int _GetMaxPath()
            {
                // Max throws on an empty sequence, which the Any check in the loop keeps from
                // happening.
                return _itemsToProcess.Values.Max(e => e.PathLength);
            }
            private static bool IsDirectory(string path)
            {
                var attr = File.GetAttributes(path);
                return attr.HasFlag(FileAttributes.Directory);
            }
            /// <summary>
            /// Returns 0 for a path that no longer exists; a directory's size counts only the files
            /// directly inside it, since Directory.GetFiles searches the top level by default.
            /// </summary>
            private static long GetTotalSize(string path)
            {
                if (!LongFile.FileOrDirectoryExists(path))
                {
                    return 0;
                }
                if (IsDirectory(path))
                {
                    long size = 0;
                    foreach (var f in Directory.GetFiles(path, "*.*"))
                    {
                        var file = Path.Combine(path, f);
                        size += new FileInfo(file).Length;
                    }
                    return size;
                }
                return new FileInfo(path).Length;
            }
        }
        /// <summary>
        /// Reports byte progress under the copy operation name; the constructor prints an initial
        /// (0%) before any file is handled.
        /// </summary>
        private class FileSystemProgressWrapper : SyncProgressWrapper
        {
            public static readonly string Operation = "copy";
            public FileSystemProgressWrapper(IProgressPrinter textualProgress) : base(textualProgress, 0, new[] { Operation })
            {
                this.ProcessMsg("(0%)");
            }
        }
    }
}
