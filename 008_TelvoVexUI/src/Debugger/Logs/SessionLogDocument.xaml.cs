/*
 * Shows a session's log directory as a tree and reports details on whichever node is selected.
 * Load stores the directory and Refresh builds a LogTree, cuts it off below a fixed depth, puts it
 * under one RootLog and hands it to the tree view on the dispatcher thread. A selection change
 * stores the node in _selectedLog and rebuilds the info panel's label/value list. The context
 * menu, double-click and Ctrl+F act on SelectedLogFile, which is null unless a LogFile node is
 * selected, and open their output as new documents through the injected document manager.
 */
#region Using Directives

using System;
using System.Collections.Generic;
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

#endregion

namespace TelvoVex.UI.Debugger.Logs
{
    /// <summary>
    /// Interaction logic for SessionLogDocument.xaml
    /// </summary>
    public partial class SessionLogDocument : UserControl, IDocumentControl
    {
        private readonly IDocumentManager _docManager;
        /// <summary>
        /// Set only by Load; until then Path is null and HasPath is false.
        /// </summary>
        private string _logDirPath;
        /// <summary>
        /// Built by Refresh and read by the info panel and by the search over all logs; null before
        /// the first Refresh.
        /// </summary>
        private LogTree _tree;
        /// <summary>
        /// Any kind of Log node: root, file or placeholder. It is null when the tree's selection is
        /// not a Log.
        /// </summary>
        private Log _selectedLog;

        public LogFile SelectedLogFile
        {
            // Yields null for the root and for placeholder nodes, so callers check it or rely on
            // the menu being disabled.
            get { return _selectedLog as LogFile; }
        }

        #region IDocumentControl

        public string DisplayName
        {
            // Only the display name is shortened; LongName and Path keep the full directory path.
            get { return _logDirPath.TruncMiddleIf(25); }
        }

        public string LongName
        {
            get { return _logDirPath; }
        }

        public string Path
        {
            get { return _logDirPath; }
        }

        public bool HasPath
        {
            get { return !string.IsNullOrEmpty(Path); }
        }

        #endregion

        public SessionLogDocument(IDocumentManager docManager)
        {
            InitializeComponent();
            _docManager = docManager;
        }

        /// <summary>
        /// Refreshes synchronously on the calling thread with the caller's token; Deserialize
        /// reaches it this way.
        /// </summary>
        public void Load(string logDirPath, CancellationToken token)
        {
            _logDirPath = logDirPath;
            Refresh(token);
        }

        public void Refresh()
        {
            var cancelSource = new CancellationTokenSource();
            // Each call makes a fresh token source and runs the token overload through DoAsync,
            // which shows the loading message.
            this.DoAsync("Loading logs...", () => Refresh(cancelSource.Token), cancelSource);
        }

        public void Refresh(CancellationToken token)
        {
            // This may run off the UI thread when called through DoAsync, so the tree view is not
            // touched until the dispatcher call below.
            _tree = LogTree.Build(_logDirPath, token);

            // Top-level logs start at depth 0, so with a limit of 20 every node at depth 21 loses
            // its children.
            _tree.ForEach(l => _TruncateDeep(l, 0, 20));

            // The synthetic root carries the directory path and is the single top-level item;
            // selecting it shows that path in the info panel.
            var root = new RootLog(_logDirPath);
            root.Children.AddRange(_tree);

            // ItemsSource must be set on the UI thread; BeginInvoke queues the update and returns,
            // so Refresh can finish before the view changes.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                treeview.ItemsSource = new[] { root };
            }));
        }

        #region IDocumentControl

        public string Serialize()
        {
            return new DocumentSerializationObject()
            {
                Path = Path,
            }.Serialize();
        }

        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            var ddo = DocumentSerializationObject.Deserialize(serializedData);
            Load(ddo.Path, cancelToken);
        }

        #endregion

        #region Private

        /// <summary>
        /// Nodes at depths 0 to maxDepth keep all their children. At depth maxDepth + 1 a node with
        /// children gets one TruncatedChildrenLogPlaceholder in their place and recursion stops; a
        /// leaf at that depth stays unchanged.
        /// </summary>
        private void _TruncateDeep(Log log, int depth, int maxDepth)
        {
            if (depth > maxDepth)
            {
                if (log.Children.Any())
                {
                    log.Children.Clear();
                    log.Children.Add(new TruncatedChildrenLogPlaceholder());
                }

                return;
            }

            // The clearing happens inside the child's own call, on the child's list, so the list
            // being enumerated here is never modified.
            foreach (var child in log.Children)
                _TruncateDeep(child, depth + 1, maxDepth);
        }

        /// <summary>
        /// The info panel binds to this list. A node of an unlisted type gets an empty list, while
        /// a truncation placeholder gets null.
        /// </summary>
        private void _UpdateSelectedLogInfo()
        {
            var infos = new List<LogInfo>();

            if (_selectedLog is RootLog)
            {
                infos.Add(new LogInfo("path", _logDirPath));
            }
            else if (_selectedLog is LogFile)
            {
                infos.Add(new LogInfo("pid", SelectedLogFile.Pid.ToString()));

                // Converts bytes to MB with one decimal, e.g. a Size of 3145728 gives 3.0MB.
                var sizeMb = SelectedLogFile.Size / 1024.0 / 1024.0;
                infos.Add(new LogInfo("size", $"{sizeMb:F1}MB"));

                // With an absolute start time, wall-clock start and end (start plus duration) are
                // shown.
                if (SelectedLogFile.HasStartTime)
                {
                    var start = SelectedLogFile.StartTime;
                    var end = SelectedLogFile.StartTime + SelectedLogFile.Duration;
                    infos.Add(new LogInfo("time", $"{_FormatTime(start)} - {_FormatTime(end)}"));
                }
                else
                {
                    // Without one, tick counts are turned into offsets from the session start by
                    // the tree.
                    var start = _FormatSpan(_tree.GetTimeSinceStart(SelectedLogFile.StartTicks));
                    var end = _FormatSpan(_tree.GetTimeSinceStart(SelectedLogFile.EndTicks));
                    infos.Add(new LogInfo("time (relative to session log start)", $"{start} - {end}"));
                }

                infos.Add(new LogInfo("duration", _FormatSpan(SelectedLogFile.Duration)));
                infos.Add(new LogInfo("file", System.IO.Path.GetFileName(SelectedLogFile.Path)));

                // More than one candidate parent means the tree could not pin down which process
                // started this one.
                if (SelectedLogFile.Parents.Count > 1)
                {
                    infos.Add(new LogInfo("warning", "Ambiguous parent process"));
                }
            }
            else if (_selectedLog is UnresolvedLogPlaceholder)
            {
                var placeholder = _selectedLog as UnresolvedLogPlaceholder;

                var span = _tree.GetTimeSinceStart(placeholder.StartTicks);

                // IsNative null gives "Missing log", true gives "Native log", false gives "Missing
                // virtual log".
                infos.Add(new LogInfo("warning", $"{(!placeholder.IsNative.HasValue ? "Missing" : placeholder.IsNative.Value ? "Native" : "Missing virtual")} log"));
                // An absolute time appears only if the tree has a start time; the raw start ticks
                // follow in hex.
                infos.Add(new LogInfo("time", $"{(_tree.HasStartTime ? _FormatTime(_tree.StartTime + span) : "unknown")} (0x{placeholder.StartTicks:X})"));
                infos.Add(new LogInfo("time (relative to session log start)", _FormatSpan(span)));
            }
            else if (_selectedLog is TruncatedChildrenLogPlaceholder)
            {
                infos = null;
            }

            info.DataContext = infos;
        }

        /// <summary>
        /// Minutes, seconds and milliseconds always appear; hours and days are prepended unpadded
        /// when positive, e.g. 1 day 2 h 3 min 4.5 s gives "1:2:03:04.500". The minus sign is added
        /// by hand because this format drops it.
        /// </summary>
        private static string _FormatSpan(TimeSpan span)
        {
            var str = span.ToString("mm\\:ss\\.fff");

            if (span.Hours > 0)
                str = span.Hours + ":" + str;

            if (span.Days > 0)
                str = span.Days + ":" + str;

            if (span < TimeSpan.Zero)
                str = "-" + str;

            return str;
        }

        private static string _FormatTime(DateTime time)
        {
            // 24-hour clock with milliseconds and no date.
            return time.ToString("HH\\:mm\\:ss\\.fff");
        }

        #region Events

        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = (TreeViewItem)sender;
            // The event also reaches ancestor items, so only the selected item opens a document,
            // and Handled stops further routing.
            if (!item.IsSelected) return;

            var log = SelectedLogFile;
            if (log == null) return;

            var doc = new ProcessLogDocument();
            // The document is registered with the manager before its content is loaded.
            _docManager.AddDocument(doc);
            doc.Load(log);

            e.Handled = true;
        }

        private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = (TreeViewItem)sender;
            // Selecting on right-click makes SelectedLogFile match the node the context menu was
            // opened on.
            item.IsSelected = true;
        }

        private void Treeview_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var item = SelectedLogFile;
            var isEnabled = item != null;

            openExternalMenuItem.IsEnabled = isEnabled;
            copyPathMenuItem.IsEnabled = isEnabled;
            searchMenuItem.IsEnabled = isEnabled;

            showVmFlagsMenuItem.IsEnabled = isEnabled;
            showVmEnvMenuItem.IsEnabled = isEnabled;

            // The && keeps File.Exists from running when no LogFile is selected.
            openNetworkLogsMenuItem.IsEnabled = isEnabled && File.Exists(item.NetworkLogPath);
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
            Clipboard.SetText(SelectedLogFile.Path);
        }

        private void SearchMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _Search(SelectedLogFile);
        }

        private void SearchAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _Search(null);
        }

        private void Treeview_KeyDown(object sender, KeyEventArgs e)
        {
            // HasFlag means Ctrl+F still triggers with extra modifiers held. With no LogFile
            // selected, the null argument searches the whole session.
            if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _Search(SelectedLogFile);
                e.Handled = true;
            }
        }

        // null searches all logs of the session
        private void _Search(LogFile log)
        {
            if (log == null)
            {
                // Passes the path of every log in the built tree.
                var result =
                    SearchUtil.DoSearch(_tree.FullSet.Select(n => n.Path), this);

                // A null result returns without showing any message.
                if (result == null) return;

                if (result.Results.Length == 0)
                {
                    MessageBox.Show(
                        Window.GetWindow(this),
                        "No results found",
                        CommonSettings.DebuggerProductName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Results open in a new text document titled with the search term; the reader is
                // disposed once Load returns.
                using (var stringReader = new StringReader(result.Results))
                {
                    var doc = new TextDocument();
                    _docManager.AddDocument(doc);
                    doc.Load(stringReader, $"Search: {result.Term}");
                }
            }
            else
            {
                var result = SearchUtil.DoSearch(log.Path, this);

                if (result == null) return;

                if (result.Results.Length == 0)
                {
                    MessageBox.Show(
                        Window.GetWindow(this),
                        "No results found",
                        CommonSettings.DebuggerProductName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                using (var stringReader = new StringReader(result.Results))
                {
                    var doc = new TextDocument();
                    _docManager.AddDocument(doc);
                    doc.Load(stringReader, $"Search: {result.Term}");
                }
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
            // An empty path opens nothing. The menu item was enabled only if this file existed
            // when the menu opened.
            if (!string.IsNullOrEmpty(SelectedLogFile.NetworkLogPath))
            {
                var doc = new TextDocument();
                _docManager.AddDocument(doc);
                doc.Load(SelectedLogFile.NetworkLogPath, null);
            }
        }

        private void RefreshSetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the same directory in the background via the parameterless Refresh.
            Refresh();
        }

        #endregion
        #endregion
    }
}
