/*
 * Shows a process log in a text editor, where the user can view it in another time mode, filter
 * it, or truncate it around the caret line; each of these writes a derived file and reloads the
 * editor from that file. Load sets the log once, and Refresh then reads either the original file
 * or a regenerated view. _UpdateFilter chains the time step and the filter step as task
 * continuations, and it records the new mode and filter only after the progress dialog reports
 * success. Truncation writes a new file beside an original log, or overwrites a log that is
 * already truncated, and then either reloads this view or opens a new document. The session log
 * picker and its dialog let the user choose two logs to compare.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;

    using ICSharpCode.AvalonEdit;

    using Braretro.Common.Utility;
    using TelvoVex.Common.Debugger.Logs;
    using TelvoVex.UI.Controls;
    using TelvoVex.UI.Debugger.TextEditor;

    /// <summary>
    /// Interaction logic for ProcessLogDocument.Truncation.xaml
    /// </summary>
    public partial class ProcessLogDocument : System.Windows.Controls.UserControl, IDocumentControl
    {
        /// <summary>
        /// The member names of this enum are what the filter combo box shows, because the
        /// constructor binds it to Enum.GetValues.
        /// </summary>
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        private enum LogFilter
        {
            None,
            Error,
            COM,
            Windows,
            DLLs,
        }

        /// <summary>
        /// The member names of this enum are what the time-mode combo box shows; Ticks is the
        /// unconverted view of the original file.
        /// </summary>
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        private enum LogTimeMode
        {
            Ticks,
            Absolute,
            Relative,
        }

        /// <summary>
        /// Set once by Load or Deserialize, and null until then; every path, truncation and filter
        /// step reads from it.
        /// </summary>
        private LogFile _log = null;
        private LogFilter _currentFilter = LogFilter.None;
        private LogTimeMode _currentTimeMode = LogTimeMode.Ticks;
        /// <summary>
        /// Path of the file shown in the editor right now; after a filter or time conversion it is
        /// the generated file, not _log.Path.
        /// </summary>
        private string _currentViewPath = null;

        public ProcessLogDocument()
        {
            InitializeComponent();

            // Selecting the current values here keeps each combo box in step with the mode and
            // filter fields from the start.
            filters.ItemsSource = Enum.GetValues(typeof(LogFilter));
            filters.SelectedItem = _currentFilter;

            timeModes.ItemsSource = Enum.GetValues(typeof(LogTimeMode));
            timeModes.SelectedItem = _currentTimeMode;

            // Whenever the caret moves to another line, Editor_LineChanged decodes that line into
            // the info panel.
            editor.LineChanged += Editor_LineChanged;

            editor.ContextMenuOpening += Editor_ContextMenuOpening;

            editor.ContextMenu = new System.Windows.Controls.ContextMenu();

            _truncateBefore = new MenuItem() { Header = "Truncate before line..." };
            _truncateBefore.Click += Editor_TruncateBeforeMenuItem_Click;
            editor.ContextMenu.Items.Add(_truncateBefore);

            _truncateAfter = new MenuItem() { Header = "Truncate after line..." };
            _truncateAfter.Click += Editor_TruncateAfterMenuItem_Click;
            editor.ContextMenu.Items.Add(_truncateAfter);
        }

        public LogFile LogFile => _log;

        public string DisplayName
        {
            get
            {
                // Shortened by Util.TruncMiddleIf with a limit of 25; null when no log is loaded.
                return Braretro.Common.Utility.Util.TruncMiddleIf(_log?.Path, 25);
            }
        }

        public string LongName
        {
            get
            {
                return _log?.Path;
            }
        }

        public string Path => _log?.Path;

        public bool HasPath => !string.IsNullOrEmpty(Path);

        public string FilteredPath => _currentViewPath;

        /// <summary>
        /// Always true, even before any view has been loaded and _currentViewPath is still null.
        /// </summary>
        public bool HasFilteredPath => true;

        public void Refresh()
        {
            if (_log != null)
            {
                var timeMode = _currentTimeMode;
                var filter = _currentFilter;
                // The plain view needs no derived file, so the original log is read straight into
                // the editor.
                if (timeMode == LogTimeMode.Ticks && filter == LogFilter.None)
                {
                    this.DoAsync("Loading file...", () => _LoadDocument(_log.Path), null);
                }
                else
                {
                    // Regenerate the selected view from the original log.
                    _currentTimeMode = LogTimeMode.Ticks;
                    // The fields are reset to the plain view first, because _UpdateFilter returns
                    // false without doing anything when the requested mode and filter equal the
                    // current ones. For example, with Relative and None saved, the reset makes
                    // Relative differ from Ticks, so the view is rebuilt.
                    _currentFilter = LogFilter.None;
                    if (!_UpdateFilter(timeMode, filter))
                    {
                        // The view was not rebuilt, so the saved selection is put back to keep the
                        // fields in step with the combo boxes.
                        _currentTimeMode = timeMode;
                        _currentFilter = filter;
                    }
                }
            }
        }

        #region Load/Serialize
        public void Load(LogFile log)
        {
            // Load may be called only once per document; a second call throws rather than swapping
            // the log under an existing view.
            if (_log != null) { throw new InvalidOperationException("Cannot reset the log"); }

            _log = log;
            this.Refresh();
        }

        public string Serialize()
        {
            // Only the log path is stored, so after a restore the view shows the plain log, not
            // any filter or time mode.
            var serObj = new DocumentSerializationObject() { Path = _log.Path };
            return serObj.Serialize();
        }

        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            var serObj = DocumentSerializationObject.Deserialize(serializedData);
            // A restored document is always treated as an original log, so a later truncation
            // writes a new file instead of overwriting this one.
            _log = new OriginalLogFile(serObj.Path, cancelToken);
            // Reads the file synchronously on the calling thread, without the DoAsync progress
            // wrapper that Refresh uses.
            _LoadDocument(serObj.Path);
        }
        #endregion 

        private void Editor_LineChanged(object sender, LineChangedEventArgs e)
        {
            // The line's text is parsed as a trace, and its resolved fields become the data
            // context of the info panel.
            var resolved = TraceResolver.Resolve(LogTrace.Parse(e.LineText));
            this.info.DataContext = resolved.Fields;
        }

        #region Editor Context Menu

        private MenuItem _truncateBefore;
        private MenuItem _truncateAfter;

        private void Editor_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Both truncation items are enabled only when a log is loaded, since _TruncateLog
            // dereferences _log.
            _truncateBefore.IsEnabled = _truncateAfter.IsEnabled = _log != null;
        }

        private void Editor_TruncateBeforeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Int32.MaxValue as the last line makes the copy run to the end of the file, and it
            // also keeps the trailing "..." separator out.
            _TruncateLog(editor.CurrentLineNumber, Int32.MaxValue);
        }

        private void Editor_TruncateAfterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // -1 as the first line means the skip loop never runs, so everything after the VM init
            // lines is kept up to the caret line.
            _TruncateLog(-1, editor.CurrentLineNumber);
        }

        private void _TruncateLog(int beginLineToKeep, int endLineToKeep)
        {
            // The caret line is saved before the file changes so that the same log line can be
            // found again in the truncated result.
            var lineToAdjust = this.editor.CurrentLineNumber;
            var linesSkippedBefore = 0;

            string modifiedLogPath = null;
            var cancelSource = new CancellationTokenSource();

            // modifiedLogPath and linesSkippedBefore are set inside the delegate and read just
            // after this call returns.
            this.DoAsync("Truncating log...", () =>
            {
                modifiedLogPath = _DoLogTruncation(
                    beginLineToKeep,
                    endLineToKeep,
                    out linesSkippedBefore);
            }, cancelSource);

            // Compute the new line location
            var newLineToAdjust = lineToAdjust - linesSkippedBefore + 1;

            // In place, we are done
            if (modifiedLogPath == _log.Path)
            {
                // An in-place rewrite only needs a reload; the caret is then moved to where the
                // old line now sits.
                this.Refresh();
                this.editor.CurrentLineNumber = newLineToAdjust;
                return;
            }

            // If not in place, create a new document window
            var mainWindow = Application.Current.MainWindow as IDocumentManager;
            if (mainWindow == null)
            {
                // A new document can only be opened through the main window's document manager, so
                // without one the truncated file is left on disk but not shown.
                throw new System.InvalidOperationException("Unable to find the document manager");
            }

            LogFile log = null;
            this.DoAsync("Loading log...", () =>
            {
                // The truncated file is wrapped through LogFile.Create, and the new document loads
                // that object.
                log = LogFile.Create(modifiedLogPath, cancelSource.Token);
            }, cancelSource);

            var newDoc = new ProcessLogDocument();

            // A fresh control is used because Load on this one would throw, since _log is already
            // set.
            newDoc.Load(log);
            mainWindow.AddDocument(newDoc);
            newDoc.editor.CurrentLineNumber = newLineToAdjust;
        }

        private string _DoLogTruncation(
            int beginLineToKeep,
            int endLineToKeep,
            out int linesSkippedBefore)
        {
            // Modify in place of the current log file is is not already truncated
            var modifiedLogPath = _log.Path;

            // An original log is never overwritten; only a log that was already truncated gets
            // rewritten in place.
            if (_log is OriginalLogFile)
            {
                // Otherwise, create a new file.
                modifiedLogPath = LogsUtil.FindAvailablePath(
                    TruncatedLogFile.CreateTruncatedLogFileName(_log.Path));
            }

            // Output goes to a temporary file first because, in the in-place case, the target is
            // the same file that the reader is still reading.
            using (var tempFile = new TempFile())
            {
                using (var reader = new System.IO.StreamReader(_log.Path))
                using (var writer = new System.IO.StreamWriter(tempFile.FilePath))
                {
                    // Lines are numbered from 1, the same numbering the editor uses for
                    // CurrentLineNumber.
                    var currentLine = 1;

                    // Preserve VM init lines
                    for (int i = 0; i < _log.EndOfVmInitLine && !reader.EndOfStream; ++i)
                    {
                        // The VM init lines are always kept, even when the truncation point falls
                        // inside them, since the skip loop below starts after them.
                        writer.WriteLine(reader.ReadLine());
                        ++currentLine;
                    }

                    linesSkippedBefore = 0;

                    // Skip the lines before our truncation point
                    while (currentLine < beginLineToKeep && !reader.EndOfStream)
                    {
                        reader.ReadLine();
                        ++currentLine;
                        ++linesSkippedBefore;
                    }

                    if (linesSkippedBefore > 0)
                    {
                        writer.WriteLine("...");
                    }

                    // Copy lines to our output file until we are done
                    while ((currentLine <= endLineToKeep) && !reader.EndOfStream)
                    {
                        writer.WriteLine(reader.ReadLine());
                        ++currentLine;
                    }

                    // If we are cutting the log, add a separator
                    if (endLineToKeep < _log.Lines)
                    {
                        // The trailing "..." is written only when endLineToKeep is below the log's
                        // line count, so the truncate-before case never adds it.
                        writer.WriteLine("...");
                    }
                }

                // Replace target with our new content
                System.IO.File.Copy(tempFile.FilePath, modifiedLogPath, overwrite: true);
            }

            return modifiedLogPath;
        }
        #endregion

        private void _LoadDocument(string path)
        {
            // Recorded before the read, so FilteredPath names the file even while its content is
            // still being loaded.
            _currentViewPath = path;

            string content;
            // FileShare.ReadWrite lets the file be opened while another handle still has it open
            // for writing.
            using (var sr = new System.IO.StreamReader(
                System.IO.File.Open(
                    path,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite)))
            {
                content = sr.ReadToEnd();
                // This method runs inside DoAsync and task continuations, so the text is handed to
                // the editor through the UI dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.editor.SetContent(content);
                }));
            }
        }

        private bool _UpdateFilter(LogTimeMode timeMode, LogFilter filter)
        {
            // A false return with no work done is what lets Refresh and the selection handlers
            // tell "nothing changed" apart from success.
            if (timeMode == _currentTimeMode && filter == _currentFilter)
            {
                return false;
            }

            var cancelSource = new CancellationTokenSource();

            // The chain starts from the original path. Each step returns the path of the file it
            // produced, and the last step loads that path.
            var filterTask = System.Threading.Tasks.Task.FromResult(_log.Path);

            if (timeMode == LogTimeMode.Absolute)
            {
                // Time conversion ignores the previous result and always works from _log, so it
                // has to be the first step in the chain.
                filterTask = filterTask.ContinueWith(
                    t => LogsUtil.ResolveTime(_log, resolveTicksToTimespan: false, cancelSource.Token));
            }
            else if (timeMode == LogTimeMode.Relative)
            {
                filterTask = filterTask.ContinueWith(
                    t => LogsUtil.ResolveTime(_log, resolveTicksToTimespan: true, cancelSource.Token));
            }

            switch (filter)
            {
                case LogFilter.Error:
                    // A filter step reads t.Result, which is either the original path or the
                    // time-converted file; a fault in an earlier step comes back out of t.Result
                    // and faults this step too.
                    filterTask = filterTask.ContinueWith(
                        t => LogsUtil.GenerateFilteredLogFile(
                            t.Result, "err", FilterRules.ErrorRules, cancelSource.Token));
                    break;

                case LogFilter.DLLs:
                    filterTask = filterTask.ContinueWith(
                        t => LogsUtil.GenerateFilteredLogFile(
                            t.Result, "dll", FilterRules.DllRules, cancelSource.Token));
                    break;

                case LogFilter.COM:
                    filterTask = filterTask.ContinueWith(
                        t => LogsUtil.GenerateFilteredLogFile(
                            t.Result, "com", FilterRules.ComRules, cancelSource.Token));
                    break;

                case LogFilter.Windows:
                    filterTask = filterTask.ContinueWith(
                        t => LogsUtil.GenerateFilteredLogFile(
                            t.Result, "win", FilterRules.WindowRules, cancelSource.Token));
                    break;
            }

            filterTask = filterTask.ContinueWith(t =>
            {
                // Loading is the final step, so the editor shows only the fully converted and
                // filtered file.
                this._LoadDocument(t.Result);
                return t.Result;
            });

            // Runs the chain behind a marquee progress dialog, and its result decides whether the
            // new mode and filter are committed.
            var success = ProgressWindow.DoAsyncDialogNoThrow(
                Window.GetWindow(this),
                "Filtering log...",
                null,
                ProgressType.Marquee,
                filterTask,
                cancelSource,
                true,
                disabled: false,
                cancelable: false);

            if (success) 
            {
                // The fields change only on success, so a failed run leaves them describing what
                // the editor still shows.
                this._currentTimeMode = timeMode;
                this._currentFilter = filter;
            }

            return success;
        }

        private void Filters_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // A single-selection combo box, so the newly chosen value is the first added item.
            var filter = (LogFilter)e.AddedItems[0];
            var success = this._UpdateFilter(this._currentTimeMode, filter);
            if (!success)
            {
                // Putting the combo box back on the current filter raises SelectionChanged again,
                // and _UpdateFilter then returns false at once because nothing differs.
                this.filters.SelectedItem = this._currentFilter;
            }
        }

        private void TimeModes_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            var timeMode = (LogTimeMode)e.AddedItems[0];
            if (this._currentTimeMode != timeMode)
            {
                // The caret line is read before the reload so the view can return to the same line
                // number in the converted file.
                var line = editor.editor.TextArea.Caret.Line;
                var success = this._UpdateFilter(timeMode, this._currentFilter);
                if (success)
                {
                    this._GoToLineNum(line);
                }
                else
                {
                    this.timeModes.SelectedItem = this._currentTimeMode;
                }
            }
        }

        private void _GoToLineNum(int lineNum)
        {
            editor.editor.TextArea.Caret.Line = lineNum;

            var lineOffsetVer = editor.editor.TextArea.TextView.DefaultLineHeight * (lineNum - 1);
            editor.editor.ScrollToVerticalOffset(lineOffsetVer);
        }
    }
}

namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using ICSharpCode.AvalonEdit;

    using Braretro.Common.Utility;
    using TelvoVex.Common.Debugger.Logs;
    using TelvoVex.UI.Controls;

    /// <summary>
    /// Interaction logic for SessionLogCompareSelectorWindow.xaml
    /// </summary>
    public partial class SessionLogSelectorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Casts the left list's selected item; it assumes an item is selected.
        /// </summary>
        public SessionLogDocument LeftDocument
        {
            get
            {
                return ((SessionLogItem)leftList.SelectedItem).Document;
            }
        }

        public SessionLogDocument RightDocument
        {
            get
            {
                return ((SessionLogItem)rightList.SelectedItem).Document;
            }
        }

        public SessionLogSelectorControl(
            IEnumerable<SessionLogDocument> docs,
            SessionLogDocument selectedDoc)
        {
            InitializeComponent();

            // Documents are grouped by lower-cased path, and the first of each group is kept, so
            // two paths that differ only in case appear once. items is a deferred query, so each
            // enumeration below builds new SessionLogItem objects.
            var items = docs
                .GroupBy(d => d.Path.ToLower())
                .Select(g => g.First())
                .Select(d => new SessionLogItem(d));
            leftList.ItemsSource = items;
            rightList.ItemsSource = items;

            // Select the specified document or the first one
            var selectedItem = selectedDoc == null
                ? null
                : items.Where(i => i.Document.Path == selectedDoc.Path).FirstOrDefault();
            if (selectedItem != null)
            {
                leftList.SelectedItem = selectedItem;
            }
            else
            {
                leftList.SelectedIndex = 0;
            }

            // The right list starts on the item after the left one and wraps around; with 3 items
            // and the left on index 2, the right gets index 0, and with 1 item both lists select
            // index 0.
            rightList.SelectedIndex = (leftList.SelectedIndex + 1) % items.Count();
        }

        private class SessionLogItem
        {
            public SessionLogDocument Document { get; set; }

            public string Name { get; set; }

            public string Tooltip { get; set; }

            public SessionLogItem(SessionLogDocument doc)
            {
                Document = doc;
                // The display name is shortened by Util.TruncMiddleIf with a limit of 70, and the
                // full path is shown as a tooltip only when it was shortened; otherwise Tooltip
                // stays null.
                Name = Braretro.Common.Utility.Util.TruncMiddleIf(Document.Path, 70);
                if (Name != Document.Path)
                { Tooltip = Document.Path; }
            }

            public override bool Equals(object obj)
            {
                var o = obj as SessionLogItem;
                if (o == null) { return false; }

                return Document.Path == Document.Path && Name == o.Name && Tooltip == o.Tooltip;
            }

            public override int GetHashCode()
            {
                // A null tooltip adds 0 to the XOR, so items without a tooltip still hash.
                return (Document.Path.GetHashCode()
                    ^ Name.GetHashCode()
                    ^ (Tooltip != null ? Tooltip.GetHashCode() : 0));
            }
        }
    }
}

namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    using ICSharpCode.AvalonEdit;

    using TelvoVex.Common.Debugger.Logs;
    using TelvoVex.UI.Controls;
    using TelvoVex.UI.Debugger.TextEditor;

    public class SessionLogSelectorWindow : WindowBase
    {
        /// <summary>
        /// Private, so the window can only be created through ShowDialog, which fills in its
        /// content.
        /// </summary>
        private SessionLogSelectorWindow(string title)
            : base(
                TelvoVex.Common.CommonSettings.DebuggerProductName,
                title,
                canMax: true, canMin: true, resizeable: false)
        { }

        /// <summary>
        /// Show a dialog window to compare two session log documents.
        /// </summary>
        /// <param name="docs">The session log documents to select from.</param>
        /// <param name="selectedDoc"> The Preselected session log document, or null for the first one.</param>
        /// <returns>The two selected session log documents, or null if the user cancelled the compare.</returns>
        public static Tuple<SessionLogDocument, SessionLogDocument> ShowDialog(
            Window owner,
            IEnumerable<SessionLogDocument> docs,
            SessionLogDocument selectedDoc)
        {
            var window = new SessionLogSelectorWindow("Compare Session Logs");
            var control = new SessionLogSelectorControl(docs, selectedDoc);

            window.Child = control;
            window.Owner = owner;

            var result = window.ShowDialog();

            // A null or false dialog result both count as a cancel.
            if (result.GetValueOrDefault(false))
            {
                return new Tuple<SessionLogDocument, SessionLogDocument>(
                    control.LeftDocument,
                    control.RightDocument);
            }

            return null;
        }
    }
}
