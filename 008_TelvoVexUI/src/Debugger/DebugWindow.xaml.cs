/*
 * Main debugger window: it shows log documents as tabs bound to a workspace's document collection
 * and turns ribbon, context-menu, hotkey and drag-drop actions into loading, comparing and
 * reporting on logs. New documents go through AddDocument, which appends and selects them. Any
 * change to the collection or to the selected tab reruns _SetRibbonControlState, so the ribbon
 * matches the type of the selected document. Slow loads and report generation run through
 * Util.DoAsync with a CancellationTokenSource, and their result is used only when that call
 * returns true. Comparison commands pass LogsUtil.Compare one delegate per side; each delegate
 * receives that side's log file and a token and returns the output that side is compared on.
 * Workspace state is restored after the first render and persisted when the window is closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Common.Utility.Win32;
using TelvoVex.Common;
using TelvoVex.Common.Debugger;
using TelvoVex.Common.Debugger.Config;
using TelvoVex.Common.Debugger.Logs;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Debugger.Logs;
using TelvoVex.UI.Debugger.Tools;
using PelvaZa.Config;

#pragma warning disable 67

namespace TelvoVex.UI.Debugger
{
    public partial class DebugWindow : Window, IDocumentManager
    {
        /// <summary>
        /// Owns the Documents collection that is the tabs' ItemsSource, so tabs are opened, closed,
        /// reordered and cleared by changing this collection, not tabs.Items.
        /// </summary>
        private Workspace _workspace;
        /// <summary>
        /// Most-recently-used list of opened log folder paths; it is the only source for the
        /// buttons that _RefreshRecentFilesList builds.
        /// </summary>
        private PersistentMRU _recentDocs;

        public DebugWindow()
        {
            // Must run first, because tabs, recentDocsList and the ribbon elements used below are
            // created by it.
            InitializeComponent();

            Title = CommonSettings.DebuggerProductName;
            _workspace = new Workspace(this);
            _recentDocs = new PersistentMRU("RecentDbg", 10);

            // With this handler in place, every later add, remove, move or clear of documents,
            // restored ones included, refreshes the ribbon; changes of tab selection are handled
            // separately by Tabs_SelectionChanged.
            _workspace.Documents.CollectionChanged += _docs_CollectionChanged;
            tabs.ItemsSource = _workspace.Documents;

            // With no document yet, this leaves the logs tab disabled and the reports and compare
            // controls hidden.
            _SetRibbonControlState();
            _RefreshRecentFilesList();

            // Each hotkey gets a fresh RoutedCommand that exists only to carry its gesture;
            // binding it on the window makes Ctrl+O, F5 and Ctrl+F4 work wherever focus is inside
            // the window.
            var openFileCommand = new RoutedCommand();
            openFileCommand.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(openFileCommand, OpenFileHotKey_Executed));

            var refreshCommand = new RoutedCommand();
            refreshCommand.InputGestures.Add(new KeyGesture(Key.F5, ModifierKeys.None));
            CommandBindings.Add(new CommandBinding(refreshCommand, RefreshHotKey_Executed));

            var closeTabCommand = new RoutedCommand();
            closeTabCommand.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(closeTabCommand, CloseTabHotKey_Executed));
        }

        private void ThisWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The native window handle exists only from SourceInitialized onward, so this setup
            // cannot run in the constructor.
            FixWindow.Init(new WindowInteropHelper(this).Handle);
        }

        private void ThisWindow_ContentRendered(object sender, EventArgs e)
        {
            // Restoring waits until the content has rendered; if that leaves documents open, the
            // first one is selected so the window doesn't start with no tab active.
            _workspace.RestoreIf();

            if (_workspace.Documents.Any())
            {
                tabs.SelectedIndex = 0;
            }
        }

        private void ThisWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs while the window is still open, so Documents still holds every open tab when
            // the workspace is saved.
            _workspace.PersistIf();
        }

        private void ThisWindow_Closed(object sender, EventArgs e)
        {
            // Closing this window ends the whole application, not just the debugger view.
            Application.Current.Shutdown();
        }

        public void AddDocument(IDocumentControl doc)
        {
            _workspace.Documents.Add(doc);
            // Add appends at the end, so the last index is the new document; for example, with two
            // tabs open the new one gets index 2 and becomes the active tab.
            tabs.SelectedIndex = _workspace.Documents.Count - 1;
        }

        private void _AddPathToRecentFilesList(string path)
        {
            // Null or empty paths are ignored, so neither an entry nor a refresh happens for them.
            if (!String.IsNullOrEmpty(path))
            {
                _recentDocs.Push(path);
                _RefreshRecentFilesList();
            }
        }

        private void _RemovePathFromRecentFilesList(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                _recentDocs.Remove(path);
                _RefreshRecentFilesList();
            }
        }

        private void _RefreshRecentFilesList()
        {
            // The list is rebuilt from scratch after every change, so buttons never go stale
            // against _recentDocs.
            recentDocsList.Children.Clear();

            // An empty list shows one "None" button with no Click handler or Tag, so clicking it
            // does nothing.
            if (_recentDocs.Count == 0)
            {
                var button = new Button();
                button.Content = new TextBlock {Text = "None"};
                button.Style = (Style)FindResource("RecentlyUsedButton");
                recentDocsList.Children.Add(button);
            }
            else
            {
                foreach (string path in _recentDocs)
                {
                    // The button shows the text from TruncMiddleIf with a limit of 70. The full
                    // path stays in Tag for RecentFile_Click, and a tooltip with the full path is
                    // added only when the shown text differs from it.
                    string displayText = Braretro.Common.Utility.Util.TruncMiddleIf(path, 70);
                    var button = new Button();
                    button.Content = new TextBlock {Text = displayText};
                    button.Click += RecentFile_Click;
                    button.Tag = path;
                    if (displayText != path)
                        button.ToolTip = path;
                    button.Style = (Style)FindResource("RecentlyUsedButton");
                    recentDocsList.Children.Add(button);
                }
            }
        }

        private void RecentFile_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            string path = button.Tag as string;
            if (String.IsNullOrEmpty(path))
                return;

            // Recent entries are reopened only if they are existing directories; anything else,
            // including a path that now names a file, is reported as not found and dropped from
            // the list.
            if (System.IO.Directory.Exists(path))
            {
                _OpenSessionLogs(path);
            }
            else
            {
                MessageBox.Show(this, "Document not found", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                _RemovePathFromRecentFilesList(path);
            }
        }

        private void RefreshHotKey_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _RefreshCurrentDocument();
        }

        private void _RefreshCurrentDocument()
        {
            // Because ItemsSource is the document collection, SelectedContent is the document
            // itself; with no selection or non-document content, F5 does nothing.
            var doc = tabs.SelectedContent as IDocumentControl;
            if (doc != null)
                doc.Refresh();
        }

        private void OpenFileHotKey_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _OpenSessionLogs();
        }

        private void CloseTabHotKey_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var doc = tabs.SelectedContent as IDocumentControl;
            // Removing the document from the workspace collection closes its tab, since the tabs
            // are bound to that collection.
            _workspace.Documents.Remove(doc);
        }

        private void OpenSessionLogsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _OpenSessionLogs();
        }

        private void _OpenSessionLogs()
        {
            // Folder picker for a session log folder; the chosen path is checked again before
            // loading, and a missing folder gets an error message instead.
            var dlg = new CommonOpenFileDialog();
            dlg.AddToMostRecentlyUsedList = true;
            dlg.IsFolderPicker = true;
            if (dlg.ShowDialog(this) == CommonFileDialogResult.Ok)
            {
                string folderPath = dlg.FileName;
                if (Directory.Exists(folderPath))
                {
                    _OpenSessionLogs(folderPath);
                }
                else
                {
                    MessageBox.Show(this, "Folder not found", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OpenContainerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the selection dialog was cancelled. Otherwise the container's
            // LogPath is loaded like a session folder and recorded in the recent list, so it can
            // later be reopened as a folder.
            var container = Containers.SelectContainerWindow.ShowDialog(this);
            if (container == null)
                return;

            // The same source is handed to the load delegate and to DoAsync so the load can be
            // cancelled; the document is added only when DoAsync returns true and is otherwise
            // discarded.
            var cancelSource = new CancellationTokenSource();
            var doc = new SessionLogDocument(this);

            if (Util.DoAsync(this, "Loading logs...", () => doc.Load(container.LogPath, cancelSource.Token), cancelSource))
            {
                AddDocument(doc);
                _AddPathToRecentFilesList(container.LogPath);
            }
        }

        private void Tabs_Drop(object sender, DragEventArgs e)
        {
            // Only items dropped as files carry this format; among them only existing directories
            // are opened, and plain files are skipped.
            string[] paths = e.Data.GetData("FileDrop") as string[];
            if (paths != null && paths.Length > 0)
            {
                // Loads are queued on the dispatcher so the drop handler returns and the drag ends
                // before the loads, each run through DoAsync, begin.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (string path in paths)
                    {
                        if (Directory.Exists(path))
                        {
                            _OpenSessionLogs(path);
                        }
                    }
                }));

                // Marked handled only when file paths were dropped, so other drops, such as tab
                // reordering, are left alone.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shared loader used by the folder dialog, the recent list and folder drops: it loads
        /// under a cancellable progress call, then adds the tab and records the folder in the
        /// recent list.
        /// </summary>
        private void _OpenSessionLogs(string sessionLogFolderPath)
        {
            var cancelSource = new CancellationTokenSource();
            var doc = new SessionLogDocument(this);

            if (Util.DoAsync(this, "Loading logs...", () => doc.Load(sessionLogFolderPath, cancelSource.Token), cancelSource))
            {
                AddDocument(doc);
                _AddPathToRecentFilesList(sessionLogFolderPath);
            }
        }

        private void OptionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OptionsWindow.ShowDialog(this);
        }

        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _SetRibbonControlState();
        }

        private void _docs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _SetRibbonControlState();
        }

        private void _SetRibbonControlState()
        {
            // First resets to the baseline: logs tab disabled, reports group and compare controls
            // hidden, log tools enabled. The selected type then re-enables parts; for example, a
            // SessionLogCompareDocument enables the logs tab and shows both the reports group and
            // the compare controls.
            _SetLogsRibbonControlState(false, false, false);
            _SetRibbonGroupEnablement(logToolsRibbonGroup, true);

            object selected = tabs.SelectedItem;
            if (selected is SessionLogDocument || selected is ProcessLogDocument)
            {
                _SetLogsRibbonControlState(true, true, false);
            }
            else if (selected is SessionLogCompareDocument)
            {
                _SetLogsRibbonControlState(true, true, true);
            }
        }

        private void _SetLogsRibbonControlState(bool enableLogsRibbon, bool showProcessLogsGroup, bool showCompareGroup)
        {
            _SetRibbonTabEnablement(logsRibbonTab, enableLogsRibbon);
            // The reports group's own Visibility is set, while for the compare group each item's
            // Visibility is set on its own by _SetRibbonGroupVisibility.
            reportsRibbonGroup.Visibility = showProcessLogsGroup ? Visibility.Visible : Visibility.Collapsed;
            _SetRibbonGroupVisibility(compareRibbonGroup, showCompareGroup ? Visibility.Visible : Visibility.Collapsed);

            logsCreateComparison.Visibility = Visibility.Visible;
            // Enabled only when at least two session log documents are open, because a comparison
            // needs two; with one open, the button stays visible but disabled.
            logsCreateComparison.IsEnabled = _workspace.Documents.Count(d => d is SessionLogDocument) > 1;
        }

        private void _SetRibbonTabEnablement(RibbonTab tab, bool enable)
        {
            // Every item of the tab must be a RibbonGroup and every item of a group a Control,
            // otherwise the casting foreach loops here and below throw.
            foreach (RibbonGroup group in tab.Items)
            {
                _SetRibbonGroupEnablement(group, enable);
            }
        }

        private void _SetRibbonGroupEnablement(RibbonGroup group, bool enable)
        {
            foreach (Control control in group.Items)
            {
                control.IsEnabled = enable;
            }
        }

        private void _SetRibbonGroupVisibility(RibbonGroup group, Visibility vis)
        {
            foreach (Control control in group.Items)
            {
                control.Visibility = vis;
            }
        }

        private void TabItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Any mouse move with the left button held over a tab starts a move drag that carries
            // the TabItem itself as its data, which TabItem_Drop reads back.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragDrop.DoDragDrop((TabItem)sender, sender, DragDropEffects.Move);
        }

        private void TabItem_Drop(object sender, DragEventArgs e)
        {
            // Needs both a target tab and a dragged tab, and dropping a tab on itself does
            // nothing.
            var target = e.Source as TabItem;
            if (target == null)
                return;

            var source = e.Data.GetData(typeof(TabItem)) as TabItem;
            if (source == null)
                return;

            if (source == target)
                return;

            // Positions come from each tab's document in the workspace. Move then shifts the
            // source to the target's position; for example, dragging A onto C in [A, B, C] gives
            // [B, C, A].
            int sourceIndex = _workspace.Documents.IndexOf((IDocumentControl)source.Content);
            int targetIndex = _workspace.Documents.IndexOf((IDocumentControl)target.Content);

            _workspace.Documents.Move(sourceIndex, targetIndex);
        }

        private IDocumentControl _GetDocForTabContextMenu(MenuItem menuItem)
        {
            // A context menu isn't part of the tab's visual tree, so the owning TabItem is found
            // by walking up from the element the menu was opened on.
            var tabItem = ControlUtil.FindParent<TabItem>(((ContextMenu)menuItem.Parent).PlacementTarget);
            return tabItem.Content as IDocumentControl;
        }

        private void CloseTabMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = _GetDocForTabContextMenu((MenuItem)sender);
            _workspace.Documents.Remove(doc);
        }

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // The close button sits inside the tab header, so its TabItem is found by walking up
            // from the button.
            var tabItem = ControlUtil.FindParent<TabItem>(button);
            var doc = tabItem.Content as IDocumentControl;
            _workspace.Documents.Remove(doc);
        }

        private void CloseAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _workspace.Documents.Clear();
        }

        private void CloseAllButThisMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = _GetDocForTabContextMenu((MenuItem)sender);
            if (doc != null)
            {
                // Clearing and re-adding keeps only this document; index 0 is then the only tab
                // and is selected.
                _workspace.Documents.Clear();
                _workspace.Documents.Add(doc);
                tabs.SelectedIndex = 0;
            }
        }

        private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = _GetDocForTabContextMenu((MenuItem)sender);
            if (doc == null || String.IsNullOrEmpty(doc.Path))
                return;

            // Opens the document's Path as a text file; documents with no path are skipped.
            Util.OpenTextFile(doc.Path);
        }

        private void OpenFilteredMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only process log documents have a filtered path; for any other document this item
            // does nothing.
            var doc = _GetDocForTabContextMenu((MenuItem)sender) as ProcessLogDocument;
            if (doc == null)
                return;

            Util.OpenTextFile(doc.FilteredPath);
        }

        private void CopyFullPathMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = _GetDocForTabContextMenu((MenuItem)sender);
            if (doc == null || String.IsNullOrEmpty(doc.Path))
                return;

            System.Windows.Clipboard.SetText(doc.Path);
        }

        private void OpenContainingFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = _GetDocForTabContextMenu((MenuItem)sender);
            if (doc == null || String.IsNullOrEmpty(doc.Path))
                return;

            string folderPath;
            // A document path may be a file or a folder. For a file, the folder that contains it
            // is opened; otherwise the path itself, such as a session log folder, is passed to the
            // shell.
            if (File.Exists(doc.Path))
                folderPath = Path.GetDirectoryName(doc.Path);
            else
                folderPath = doc.Path;

            System.Diagnostics.Process.Start(folderPath);
        }

        /// <summary>
        /// Maps the selected tab to the one log file that reports work on: a process log's own
        /// file, a session log's currently selected file, or a comparison's active side. Any other
        /// tab gives null.
        /// </summary>
        private LogFile _GetSelectedLogFile()
        {
            object selected = tabs.SelectedItem;
            if (selected is ProcessLogDocument)
            {
                return ((ProcessLogDocument)selected).LogFile;
            }
            else if (selected is SessionLogDocument)
            {
                return ((SessionLogDocument)selected).SelectedLogFile;
            }
            else if (selected is SessionLogCompareDocument)
            {
                return ((SessionLogCompareDocument)selected).ActiveLogFile;
            }
            return null;
        }

        private string _GetSelectedLogFilePath()
        {
            LogFile log = _GetSelectedLogFile();
            return log != null ? log.Path : null;
        }

        private void _ShowInventory(string displayNamePrefix, bool showFlatList, IEnumerable<Regex> filters)
        {
            string logFilePath = _GetSelectedLogFilePath();
            // Inventory reports need a selected log file with a path; otherwise an error is shown
            // and nothing is generated.
            if (String.IsNullOrEmpty(logFilePath))
            {
                MessageBox.Show(this, "A valid log file must be selected", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var cancelSource = new CancellationTokenSource();
            string inventoryPath = null;

            // inventoryPath is set inside the background delegate and read only after DoAsync
            // returns true.
            if (Util.DoAsync(this, "Generating inventory report...", () =>
            {
                inventoryPath = LogsUtil.GenerateInventoryReport(logFilePath, null, showFlatList, true, filters, cancelSource.Token);
            }, cancelSource))
            {
                // The tab title joins the prefix and the log's file name; for example, a log path
                // ending in app.log with the DLL prefix gives "DLL Inventory: app.log".
                string displayName = String.Format("{0}: {1}", displayNamePrefix, Path.GetFileName(logFilePath));
                var textDoc = new TextDocument();
                textDoc.Load(inventoryPath, displayName);
                AddDocument(textDoc);
            }
        }

        private void FullPathInventoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // These three inventories differ only in prefix, the flat-list flag and filters: path
            // and DLL inventories are flat, the error inventory is not, and only the DLL inventory
            // applies filter rules.
            _ShowInventory("Path Inventory", true, null);
        }

        private void FullErrorInventoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _ShowInventory("Error Inventory", false, null);
        }

        private void DllInventoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _ShowInventory("DLL Inventory", true, FilterRules.DllRules);
        }

        private void CompareSessionLogs_Click(object sender, RoutedEventArgs e)
        {
            // All open session logs are offered; the selected tab is passed as the default only if
            // it is a session log, otherwise null. A null result means the dialog was cancelled.
            var sessionLogs = _workspace.Documents.Where(d => d is SessionLogDocument).Cast<SessionLogDocument>();
            var toCompare = SessionLogSelectorWindow.ShowDialog(this, sessionLogs, tabs.SelectedItem as SessionLogDocument);
            if (toCompare != null)
            {
                var cancelSource = new CancellationTokenSource();
                var doc = new SessionLogCompareDocument(this);

                if (Util.DoAsync(this, "Loading logs...", () => doc.Load(toCompare.Item1, toCompare.Item2, cancelSource.Token), cancelSource))
                {
                    AddDocument(doc);
                }
            }
        }

        private void DiffFullLogsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Diff commands act only when the selected tab is a comparison document.
            // LogsUtil.Compare gets one delegate per side; here both sides normalize their full
            // log under the label "all".
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) =>
                    LogsUtil.GenerateNormalizedLogFile(this, logFile.Path, "all", null, cancelToken),
                (logFile, cancelToken) =>
                    LogsUtil.GenerateNormalizedLogFile(this, logFile.Path, "all", null, cancelToken));
        }

        private void DiffFullLogsWithTimeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            // Same as the full diff, but under the label "time", with a TickConverterRule built
            // from each side's own log file passed to normalization.
            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) => LogsUtil.GenerateNormalizedLogFile(this, logFile.Path, "time", new TickConverterRule(logFile, true), cancelToken),
                (logFile, cancelToken) => LogsUtil.GenerateNormalizedLogFile(this, logFile.Path, "time", new TickConverterRule(logFile, true), cancelToken)
            );
        }

        private void DiffLogThreadsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            // Both sides must be set before thread IDs are asked for; an empty or cancelled prompt
            // for either side stops the command.
            if (String.IsNullOrEmpty(doc.LeftPath) || String.IsNullOrEmpty(doc.RightPath))
            {
                MessageBox.Show(this, "Select logs to compare", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            string leftTid = CollectStringWindow.ShowDialog(this, CommonSettings.DebuggerProductName, "Filter Thread", "Enter the thread ID to filter the left log:");
            if (String.IsNullOrEmpty(leftTid))
                return;

            string rightTid = CollectStringWindow.ShowDialog(this, CommonSettings.DebuggerProductName, "Filter Thread", "Enter the thread ID to filter the right log:");
            if (String.IsNullOrEmpty(rightTid))
                return;

            // Each side is filtered to its own thread and labelled with it; for example, thread
            // IDs 12 and 34 give labels "tid12" and "tid34". The filtered file is then normalized.
            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) =>
                {
                    string filePath = LogsUtil.GenerateFilteredLogFile(logFile.Path, "tid" + leftTid, FilterRules.CreateThreadRules(leftTid), cancelToken);
                    return LogsUtil.GenerateNormalizedLogFile(this, filePath, "tid" + leftTid, null, cancelToken);
                },
                (logFile, cancelToken) =>
                {
                    string filePath = LogsUtil.GenerateFilteredLogFile(logFile.Path, "tid" + rightTid, FilterRules.CreateThreadRules(rightTid), cancelToken);
                    return LogsUtil.GenerateNormalizedLogFile(this, filePath, "tid" + rightTid, null, cancelToken);
                });
        }

        /// <summary>
        /// Shared path for the category diffs: both sides are filtered with the same rules, then
        /// the filtered file is normalized, with filterName as the label for both steps.
        /// </summary>
        private void _FilterCompareCurrentFiles(string filterName, IEnumerable<Regex> filters)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) =>
                {
                    string filteredPath = LogsUtil.GenerateFilteredLogFile(logFile.Path, filterName, filters, cancelToken);
                    return LogsUtil.GenerateNormalizedLogFile(this, filteredPath, filterName, null, cancelToken);
                },
                (logFile, cancelToken) =>
                {
                    string filteredPath = LogsUtil.GenerateFilteredLogFile(logFile.Path, filterName, filters, cancelToken);
                    return LogsUtil.GenerateNormalizedLogFile(this, filteredPath, filterName, null, cancelToken);
                });
        }

        private void DiffFileRegistryLogsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Union merges the file and registry rules and drops any rule object that appears in
            // both lists.
            IEnumerable<Regex> filters = FilterRules.FileRules.Union(FilterRules.RegistryRules);
            _FilterCompareCurrentFiles("filereg", filters);
        }

        private void DiffLogErrorsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _FilterCompareCurrentFiles("err", FilterRules.ErrorRules);
        }

        private void DiffLogComMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _FilterCompareCurrentFiles("com", FilterRules.ComRules);
        }

        private void DiffLogWindowsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _FilterCompareCurrentFiles("win", FilterRules.WindowRules);
        }

        private void DiffLogDllsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _FilterCompareCurrentFiles("dll", FilterRules.DllRules);
        }

        private void DiffLogNetworkMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            // The network diff normalizes each side's NetworkLogPath instead of its main log path.
            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) => LogsUtil.GenerateNormalizedLogFile(this, logFile.NetworkLogPath, "net", null, cancelToken),
                (logFile, cancelToken) => LogsUtil.GenerateNormalizedLogFile(this, logFile.NetworkLogPath, "net", null, cancelToken)
            );
        }

        private void DiffSearchMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            LogsUtil.DoSearchCompare(this, doc);
        }

        private void CompareLogInventoryReportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            if (String.IsNullOrEmpty(doc.LeftPath) || String.IsNullOrEmpty(doc.RightPath))
            {
                MessageBox.Show(this, "Valid log files must be selected", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Unlike the other compare commands, this builds a single report from both paths and
            // opens it as one text tab; a null or empty result opens nothing.
            string filePath = LogsUtil.CompareInventoryReport(this, doc.LeftPath, doc.RightPath);
            if (!String.IsNullOrEmpty(filePath))
            {
                var textDoc = new TextDocument();
                textDoc.Load(filePath, "Inventory Comparison Report");
                AddDocument(textDoc);
            }
        }

        private void CompareLogFullInventoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            // The full inventory first normalizes each side under the label "inv", then builds a
            // flat inventory from that file. The DLL inventory below builds its inventory from the
            // raw log with the DLL rules.
            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) => LogsUtil.GenerateInventoryReport(LogsUtil.GenerateNormalizedLogFile(this, logFile.Path, "inv", null, cancelToken), null, true, false, null, cancelToken),
                (logFile, cancelToken) => LogsUtil.GenerateInventoryReport(LogsUtil.GenerateNormalizedLogFile(this, logFile.Path, "inv", null, cancelToken), null, true, false, null, cancelToken)
            );
        }

        private void CompareLogDllInventoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) => LogsUtil.GenerateInventoryReport(logFile.Path, null, true, true, FilterRules.DllRules, cancelToken),
                (logFile, cancelToken) => LogsUtil.GenerateInventoryReport(logFile.Path, null, true, true, FilterRules.DllRules, cancelToken)
            );
        }

        private void CompareLogVmSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var doc = tabs.SelectedItem as ILogCompareDocumentControl;
            if (doc == null)
                return;

            // VM settings are written straight from each side's log file; the cancel token is not
            // used.
            LogsUtil.Compare(this, doc,
                (logFile, cancelToken) => LogsUtil.GenerateVmFlagsFile(logFile),
                (logFile, cancelToken) => LogsUtil.GenerateVmFlagsFile(logFile)
            );
        }

        private void CreateDeltaLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Delta logs work only for session log comparisons, and both sides must be set.
            var doc = tabs.SelectedItem as SessionLogCompareDocument;
            if (doc == null)
                return;

            if (String.IsNullOrEmpty(doc.LeftPath) || String.IsNullOrEmpty(doc.RightPath))
            {
                MessageBox.Show(this, "Select logs to compare", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var cancelSource = new CancellationTokenSource();
            LogFile log = null;

            // One cancel source covers both steps. The delta log is built first; then the
            // comparison view is refreshed and the new log opens in a process log tab. That tab is
            // added whatever the refresh's DoAsync returns.
            if (Util.DoAsync(this, "Generating log...", () => log = LogsUtil.GenerateDeltaLog(doc.LeftLogFile, doc.RightLogFile, cancelSource.Token), cancelSource))
            {
                Util.DoAsync(this, "Refreshing view...", () => doc.Refresh(cancelSource.Token), cancelSource);

                var procDoc = new ProcessLogDocument();
                procDoc.Load(log);
                AddDocument(procDoc);
            }
        }

        private void ResolveLogFlagsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the trace-flag resolver window; it isn't tied to the selected document.
            ResolveLogTraceWindow.Show();
        }

        private void OpenHresultValuesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens a reference page for these error values through the shell's default handler;
            // the next three handlers do the same for other code tables.
            System.Diagnostics.Process.Start("https://docs.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/705fb797-2175-4a90-b5a3-3918024b10b8");
        }

        private void OpenNtstatusValuesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://docs.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/596a1078-e883-4972-9bbc-49e60bebca55");
        }

        private void OpenSystemErrorCodesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://docs.microsoft.com/en-us/windows/win32/debug/system-error-codes");
        }

        private void OpenFileIoCodesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://msdn.microsoft.com/en-us/library/windows/hardware/aa364230(v=vs.85).aspx");
        }

        private void ShowCompareButton_Click(object sender, RoutedEventArgs e)
        {
            CompareTextWindow.Show();
        }

        private void ShowGuidLookupButton_Click(object sender, RoutedEventArgs e)
        {
            ClsidLookupWindow.ShowInstance();
        }

        private void ShowThreadSecDescButton_Click(object sender, RoutedEventArgs e)
        {
            string tid = CollectStringWindow.ShowDialog(this, CommonSettings.DebuggerProductName, "Thread Object Security Descriptor", "Enter the thread ID:");
            if (String.IsNullOrEmpty(tid))
                return;

            uint threadId;
            RawSecurityDescriptor sd = null;
            // The || short-circuits, so a descriptor is requested only for a valid unsigned
            // number. A non-numeric or negative entry and an ID with no descriptor both give the
            // same error.
            if (!uint.TryParse(tid, out threadId) || ((sd = SecurityDescriptor.GetThreadSecurityDescriptor(threadId)) == null))
            {
                MessageBox.Show(this, "Invalid thread ID", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // On success, the descriptor is shown as its SDDL string in a plain message box.
            string sddl = SecurityDescriptor.GetSecurityDescriptorString(sd);
            MessageBox.Show(this, sddl, CommonSettings.DebuggerProductName);
        }

        private void ShowFileAttribsButton_Click(object sender, RoutedEventArgs e)
        {
            _ShowFileAttributes(false);
        }

        private void ShowFolderAttribsButton_Click(object sender, RoutedEventArgs e)
        {
            _ShowFileAttributes(true);
        }

        private void _ShowFileAttributes(bool isFolder)
        {
            var dlg = new CommonOpenFileDialog();
            dlg.AddToMostRecentlyUsedList = true;
            dlg.EnsurePathExists = true;
            dlg.IsFolderPicker = isFolder;
            // This dialog overload takes the native window handle as its owner.
            if (dlg.ShowDialog(WindowUtil.GetWin32Window(this).Handle) == CommonFileDialogResult.Ok)
            {
                FileAttributes attr = LongFile.GetAttributes(dlg.FileName);
                // The "x" format writes the flags as hexadecimal before their names; for example,
                // a plain folder with only the directory flag shows "00000010: Directory".
                MessageBox.Show(this, $"{(isFolder ? "Folder" : "File")} attributes for {dlg.FileName}:\n\n{attr.ToString("x")}: {attr}", CommonSettings.DebuggerProductName);
            }
        }

        private void ApplyConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CommonOpenFileDialog();
            dlg.AddToMostRecentlyUsedList = true;
            dlg.EnsurePathExists = true;
            dlg.IsFolderPicker = false;
            dlg.Filters.Add(new CommonFileDialogFilter("Configuration", "*.xappl"));
            if (dlg.ShowDialog(WindowUtil.GetWin32Window(this).Handle) != CommonFileDialogResult.Ok)
                return;

            string configPath = dlg.FileName;

            // No is the default button, so pressing Enter cancels; a second confirmation follows
            // only when the process isn't running as an administrator.
            if (MessageBox.Show(this, "This action will apply the contents of the specified configuration to the host device.\n\nTHESE CHANGES CANNOT BE UNDONE! Are you sure you want to continue?", CommonSettings.DebuggerProductName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            if (!Braretro.Common.Shared.Util.IsAdmin() && MessageBox.Show(this, "This action should be performed as an administrator. Are you sure you want to continue?", CommonSettings.DebuggerProductName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;


            // Loading and exporting run together inside DoAsync with no cancel source; the success
            // message is shown only when it returns true.
            if (Util.DoAsync(this, "Applying configuration to host machine...", () =>
            {
                var config = new PelvaZa.Config.Configuration();
                config.Load(configPath);
                TelvoVex.Common.ConfigExporter.Export(config, null);
            }))
            {
                MessageBox.Show(this, "The configuration has been applied to the host device", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FlattenConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CommonOpenFileDialog();
            dlg.AddToMostRecentlyUsedList = true;
            dlg.EnsurePathExists = true;
            dlg.IsFolderPicker = false;
            dlg.Filters.Add(new CommonFileDialogFilter("Configuration", "*.xappl"));
            if (dlg.ShowDialog(WindowUtil.GetWin32Window(this).Handle) != CommonFileDialogResult.Ok)
                return;

            // The flattener is created on the UI thread with the chosen path, and only Flatten
            // runs inside DoAsync.
            var flattener = new ConfigFlattener(dlg.FileName);

            if (Util.DoAsync(this, "Flattening config...", () => flattener.Flatten()))
            {
                MessageBox.Show(this, "The configuration has been flattened", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
