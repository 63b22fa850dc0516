/*
 * Shows one folder of session logs as a tree and acts on the log the user selects. Load stores the
 * folder path, and Refresh builds the LogTree or refreshes the existing one, cuts very deep
 * branches, wraps the result in a RootLog and hands it to the tree view on the UI thread.
 * Selecting a node stores it in _selectedLog and rebuilds the rows of the info panel. Context-menu
 * and keyboard handlers act on that stored selection: they open, search, copy, duplicate, truncate
 * or delete the file. Any handler that changes files on disk calls Refresh afterwards so the tree
 * matches the disk again.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Debugger.Logs;
using TelvoVex.UI.Debugger.Search;

namespace TelvoVex.UI.Debugger.Logs
{
    /// <summary>
    /// Interaction logic for SessionLogDocument.LogFileActions.xaml
    /// </summary>
    public partial class SessionLogDocument : UserControl, IDocumentControl
    {
        /// <summary>
        /// This host receives every document opened from here, such as the process log, search
        /// result and network log views.
        /// </summary>
        private IDocumentManager _docManager;

        /// <summary>
        /// This is the folder behind the view. It becomes Path, the root node's label and the only
        /// value that Serialize stores.
        /// </summary>
        private string _logDirPath;
        /// <summary>
        /// This is null until the first Refresh builds it. After that, Refresh updates it in place.
        /// It may be the same object as another document's tree when it was loaded from one.
        /// </summary>
        private LogTree _tree;

        /// <summary>
        /// This is whatever node the tree view has selected: a RootLog, a LogFile or a placeholder.
        /// It is null when the selection is not a Log.
        /// </summary>
        private Log _selectedLog;

        /// <summary>
        /// Walks the tree depth first. A log below maxDepth that still has children gets them
        /// replaced by one TruncatedChildrenLogPlaceholder. With maxDepth 20 and a top-level log at
        /// depth 0, the logs at depth 21 are kept, but their children become the placeholder. The
        /// change is made to the logs of _tree itself, so a tree shared with another document is
        /// cut there too.
        /// </summary>
        private void _TruncateDeep(Log log, int depth, int maxDepth)
        {
            if (depth > maxDepth)
            {
                if(log.Children.Any())
                {
                    log.Children.Clear();
                    log.Children.Add(new TruncatedChildrenLogPlaceholder());
                }
            }
            else
            {
                foreach (var child in log.Children)
                {
                    _TruncateDeep(child, depth + 1, maxDepth);
                }
            }
        }

        #region IDocumentControl

        /// <summary>
        /// This is null unless the selection is a LogFile. Most menu actions check it or depend on
        /// the context menu disabling them.
        /// </summary>
        public LogFile SelectedLogFile { get { return _selectedLog as LogFile; } }

        public string DisplayName { get { return Braretro.Common.Utility.Util.TruncMiddleIf(_logDirPath, 25); } }
        public string LongName { get { return _logDirPath; } }
        public string Path { get { return _logDirPath; } }

        public bool HasPath { get { return !String.IsNullOrEmpty(Path); } }

        /// <summary>
        /// The Delete key is bound through a routed command on this control, so it runs _DeleteLog
        /// whenever focus is inside the view.
        /// </summary>
        public SessionLogDocument(IDocumentManager docManager)
        {
            InitializeComponent();

            _docManager = docManager;

            // subscribe to keystroke handler

            var deleteLogCommand = new RoutedCommand();
            deleteLogCommand.InputGestures.Add(new KeyGesture(Key.Delete, ModifierKeys.None));
            CommandBindings.Add(
                new CommandBinding(deleteLogCommand, DeleteHotKey_Executed));
        }

        public void Load(String logDirPath, CancellationToken token)
        {
            _logDirPath = logDirPath;
            Refresh(token);
        }

        /// <summary>
        /// Copying the folder path matters here, because Refresh needs it for the RootLog label.
        /// </summary>
        public void Load(SessionLogDocument logDoc, CancellationToken token)
        {
            _logDirPath = logDoc.Path;
            _tree = logDoc._tree; // share this since we don't have to rebuild any FS information
            Refresh(token);
        }

        public void Refresh()
        {
            CancellationTokenSource cancelSource = new CancellationTokenSource();

            Util.DoAsync(this, "Loading logs...", () => { Refresh(cancelSource.Token); }, cancelSource);
        }

        /// <summary>
        /// This may run off the UI thread, under Util.DoAsync or inside the compare view's tasks.
        /// That is why only the final ItemsSource assignment goes through the Dispatcher. The tree
        /// is built only on the first call, and later calls reuse the same LogTree object.
        /// </summary>
        public void Refresh(CancellationToken token)
        {
            if (_tree == null)
            {
                _tree = LogTree.Build(_logDirPath, token);
            }
            else
            {
                _tree.Refresh(token);
            }

            // Cuts every top-level log 20 levels below itself, so that very deep chains of child
            // processes do not produce an endless tree view.
            _tree.ForEach(l => { _TruncateDeep(l, 0, 20); });

            // we have to do this so the TreeView will display a "parent" level and the information
            // will make more sense since it's compared to a concept of a root context from which
            // trees are built
            var root = new RootLog(_logDirPath);
            root.Children.AddRange(_tree);

            Dispatcher.BeginInvoke((Action)(() => {
                // Setting a new array each time, rather than changing the old one, makes the tree
                // view rebuild from the refreshed data.
                treeview.ItemsSource = new RootLog[] { root };
            }));
        }

        public string Serialize()
        {
            var doc = new DocumentSerializationObject
            {
                Path = Path
            };
            return doc.Serialize();
        }

        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            var doc = DocumentSerializationObject.Deserialize(serializedData);
            Load(doc.Path, cancelToken);
        }

        #endregion

        #region _UpdateSelectedLogInfo

        /// <summary>
        /// Builds the name and value rows for the info panel from the selection. A RootLog shows
        /// the folder. A LogFile shows its process id, size, time span, duration, file name and a
        /// warning when it has more than one parent. A missing-log placeholder shows its kind and
        /// time. A truncation placeholder sets the data to null, and any other selection, including
        /// none, gives an empty list.
        /// </summary>
        private void _UpdateSelectedLogInfo()
        {
            var data = new List<LogInfo>();
            if (_selectedLog is RootLog)
            {
                data.Add(new LogInfo("path", _logDirPath));
            }
            else if (_selectedLog is LogFile)
            {
                data.Add(new LogInfo("pid", SelectedLogFile.Pid.ToString()));
                // The size is converted from bytes to megabytes with one decimal place. For
                // example, 5,242,880 bytes becomes "5.0MB".
                data.Add(new LogInfo("size", $"{(double)SelectedLogFile.Size / 1024 / 1024:F1}MB"));
                if (SelectedLogFile.HasStartTime)
                {
                    data.Add(new LogInfo("time", $"{_FormatTime(SelectedLogFile.StartTime)} - {_FormatTime(SelectedLogFile.StartTime + SelectedLogFile.Duration)}"));
                }
                else
                {
                    // A log without a wall-clock start time shows its start and end ticks as
                    // offsets from the start of the session log, which the tree works out.
                    var start = _FormatSpan(_tree.GetTimeSinceStart(SelectedLogFile.StartTicks));
                    var end = _FormatSpan(_tree.GetTimeSinceStart(SelectedLogFile.EndTicks));
                    data.Add(new LogInfo("time (relative to session log start)", $"{start} - {end}"));
                }
                data.Add(new LogInfo("duration", _FormatSpan(SelectedLogFile.Duration)));
                data.Add(new LogInfo("file", System.IO.Path.GetFileName(SelectedLogFile.Path)));
                if (SelectedLogFile.Parents.Count > 1)
                {
                    data.Add(new LogInfo("warning", "Ambiguous parent process"));
                }
            }
            else if (_selectedLog is UnresolvedLogPlaceholder)
            {
                var placeholder = _selectedLog as UnresolvedLogPlaceholder;
                TimeSpan offset = _tree.GetTimeSinceStart(placeholder.StartTicks);
                // A null IsNative reads "Missing log", true reads "Native log" and false reads
                // "Missing virtual log".
                data.Add(new LogInfo("warning", $"{(!placeholder.IsNative.HasValue ? "Missing" : placeholder.IsNative.Value ? "Native" : "Missing virtual")} log"));
                // The clock time is shown only when the tree knows its own start time. The raw
                // tick value is always added in hexadecimal.
                data.Add(new LogInfo("time", $"{(_tree.HasStartTime ? _FormatTime(_tree.StartTime + offset) : "unknown")} (0x{placeholder.StartTicks:X})"));
                data.Add(new LogInfo("time (relative to session log start)", _FormatSpan(offset)));
            }
            else if (_selectedLog is TruncatedChildrenLogPlaceholder)
            {
                data = null;
            }
            info.DataContext = data;
        }

        /// <summary>
        /// Formats as minutes, seconds and milliseconds, then puts hours and days in front only
        /// when they are non-zero, without padding. For example, 1 day, 2 hours, 3 minutes and 4.5
        /// seconds gives "1:2:03:04.500". The custom format writes no sign, so a minus is added by
        /// hand.
        /// </summary>
        private static string _FormatSpan(TimeSpan span)
        {
            string ret = span.ToString(@"mm\:ss\.fff");
            if (span.Hours > 0)
            {
                ret = span.Hours + ":" + ret;
            }
            if (span.Days > 0)
            {
                ret = span.Days + ":" + ret;
            }
            if (span < TimeSpan.Zero)
            {
                ret = "-" + ret;
            }
            return ret;
        }

        private static string _FormatTime(DateTime time)
        {
            return time.ToString(@"HH\:mm\:ss\.fff");
        }

        #endregion

        /// <summary>
        /// Opens a document only for the selected item, and only when the selection is a LogFile
        /// that is not flagged as large. Marking the event handled stops further processing once a
        /// document has been added.
        /// </summary>
        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = sender as TreeViewItem;
            if (!item.IsSelected)
            {
                return;
            }

            var log = SelectedLogFile;
            if (log == null)
            {
                return;
            }

            if (log.IsLargeLog)
            {
                MessageBox.Show(Window.GetWindow(this),
                    "This log file is too large to load. Open with the external editor or truncate the file and try again.",
                    CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var doc = new ProcessLogDocument();
            doc.Load(log);
            _docManager.AddDocument(doc);
            e.Handled = true;
        }

        /// <summary>
        /// Right-clicking selects the item under the pointer first, so the context menu and
        /// SelectedLogFile apply to that item and not to the earlier selection.
        /// </summary>
        private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = sender as TreeViewItem;
            item.IsSelected = true;
        }

        /// <summary>
        /// Enables each menu entry for the kind of node selected: file actions need a LogFile, Open
        /// Folder needs the root, and Copy Path accepts either. The network log entry also needs
        /// that file to exist. Because the check is short-circuited, a null log is never read.
        /// </summary>
        private void Treeview_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var log = SelectedLogFile;
            var isLog = log != null;
            var isRoot = _selectedLog is RootLog;

            openExternalMenuItem.IsEnabled = isLog;
            copyPathMenuItem.IsEnabled = isLog || isRoot;
            openFolder.IsEnabled = isRoot;
            searchMenuItem.IsEnabled = isLog;
            showVmFlagsMenuItem.IsEnabled = isLog;
            showVmEnvMenuItem.IsEnabled = isLog;
            // When isLog is false, the && stops before log.NetworkLogPath, which would fail on a
            // null log.
            openNetworkLogsMenuItem.IsEnabled = isLog && File.Exists(log.NetworkLogPath);
            duplicateLogMenuItem.IsEnabled = isLog;
            truncateLogMenuItem.IsEnabled = isLog;
            deleteLogMenuItem.IsEnabled = isLog;
        }

        private void Treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _selectedLog = treeview.SelectedItem as Log;
            _UpdateSelectedLogInfo();
        }

        private void OpenExternalMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Util.OpenTextFile(SelectedLogFile.Path);
        }

        private void CopyPathMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedLogFile != null)
            {
                Clipboard.SetText(SelectedLogFile.Path);
            }
            else if (_selectedLog is RootLog)
            {
                // For the root, the folder path is copied.
                Clipboard.SetText(Path);
            }
        }

        private void OpenFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Path);
        }

        private void SearchMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _Search(SelectedLogFile);
        }

        private void SearchAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Passing null makes _Search cover every file in the tree.
            _Search(null);
        }

        private void Treeview_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                _Search(SelectedLogFile);
                e.Handled = true;
            }
        }

        /// <summary>
        /// With a null log, the search runs over the paths of every log in _tree.FullSet. Otherwise
        /// it covers only that file. A null result ends without any message, and an empty result
        /// shows "No results found". Otherwise, the results are opened as a text document titled
        /// with the search term.
        /// </summary>
        private void _Search(LogFile log)
        {
            if (log == null)
            {
                var searchRes = SearchUtil.DoSearch(_tree.FullSet.Select(n => n.Path), this);
                if (searchRes != null)
                {
                    if (searchRes.Results.Length == 0)
                    {
                        MessageBox.Show(Window.GetWindow(this), "No results found", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    using (var sr = new StringReader(searchRes.Results))
                    {
                        var doc = new TextDocument();
                        doc.Load(sr, "Search: " + searchRes.Term);
                        _docManager.AddDocument(doc);
                    }
                }
            }
            else
            {
                var searchRes = SearchUtil.DoSearch(log.Path, this);
                if (searchRes != null)
                {
                    if (searchRes.Results.Length == 0)
                    {
                        MessageBox.Show(Window.GetWindow(this), "No results found", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    using (var sr = new StringReader(searchRes.Results))
                    {
                        var doc = new TextDocument();
                        doc.Load(sr, "Search: " + searchRes.Term);
                        _docManager.AddDocument(doc);
                    }
                }
            }
        }

        private void TruncateLogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The tree is refreshed only when the dialog returns true.
            if (SelectedLogFile != null && TruncateLogWindow.ShowDialog(Window.GetWindow(this), SelectedLogFile))
            {
                Refresh();
            }
        }

        private void DeleteLogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _DeleteLog();
        }

        private void DeleteHotKey_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _DeleteLog();
        }

        private void _DeleteLog()
        {
            // The confirmation box defaults to No, so pressing Enter does not delete the file. The
            // file is deleted only after an explicit Yes, and the tree is then refreshed so the
            // removed node disappears.
            if (SelectedLogFile != null &&
                MessageBox.Show(Window.GetWindow(this), "Are you sure you want to delete this log file? This operation cannot be undone.", CommonSettings.DebuggerProductName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                File.Delete(SelectedLogFile.Path);
                Refresh();
            }
        }

        private void ShowVmFlagsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            VmSettingsWindow.Show(Window.GetWindow(this), SelectedLogFile.VmFlags, SelectedLogFile.VmFlagsEx);
        }

        private void ShowVmEnvMenuItem_Click(object sender, RoutedEventArgs e)
        {
            VmEnvironmentWindow.Show(Window.GetWindow(this), SelectedLogFile.Environment);
        }

        private void OpenNetworkLogsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(SelectedLogFile.NetworkLogPath))
            {
                var doc = new TextDocument();
                doc.Load(SelectedLogFile.NetworkLogPath, null);
                _docManager.AddDocument(doc);
            }
        }

        private void RefreshSetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void DuplicateLogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The copy sits next to the original with "-dup" added before the extension, so
            // "app.log" becomes "app-dup.log". That path goes through LogsUtil.FindAvailablePath,
            // and the copy overwrites any file at the path it returns.
            var ext = System.IO.Path.GetExtension(SelectedLogFile.Path);
            var name = System.IO.Path.GetFileNameWithoutExtension(SelectedLogFile.Path);
            name += "-dup";

            var destPath = LogsUtil.FindAvailablePath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SelectedLogFile.Path), name + ext));
            System.IO.File.Copy(SelectedLogFile.Path, destPath, true);

            Refresh();
        }
    }
}
