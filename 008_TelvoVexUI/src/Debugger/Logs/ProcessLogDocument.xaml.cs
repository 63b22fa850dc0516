/*
 * Shows one process log in a text editor and lets the user rebuild the view with a time display
 * mode and a category filter. Load or Deserialize sets the log once. Refresh and the two combo-box
 * handlers both go through _UpdateFilter, which chains background steps that may write a derived
 * file and then reads the resulting path into the editor. _currentTimeMode and _currentFilter
 * record the view actually shown and change only after that work succeeds, so the combos are put
 * back to them when a change fails. Each caret line change parses the selected line and shows its
 * fields in the info panel.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Braretro.Cmd;
using Braretro.Common.Utility;
using TelvoVex.Common.Debugger.Logs;
using TelvoVex.UI.Debugger.TextEditor;
using Xenocode.Client.Attributes;
using Exceptions = TelvoVex.Common.Debugger.Logs.Exceptions;

namespace TelvoVex.UI.Debugger.Logs
{
    /// <summary>
    /// Interaction logic for ProcessLogDocument.xaml
    /// </summary>
    public partial class ProcessLogDocument : UserControl, IDocumentControl
    {
        /// <summary>
        /// Set once by Load or Deserialize. The name and path properties below read it, so one of
        /// those must be called first.
        /// </summary>
        private LogFile _log = null;
        private LogFilter _currentFilter = LogFilter.None;
        private LogTimeMode _currentTimeMode = LogTimeMode.Ticks;
        /// <summary>
        /// Path of the file now in the editor, either the original log or a derived file;
        /// FilteredPath exposes it.
        /// </summary>
        private string _currentViewPath = null;

        public string DisplayName => _log.Path.TruncMiddleIf(25);
        public string LongName => _log.Path;

        public string Path => _log.Path;
        public bool HasPath => !string.IsNullOrEmpty(Path);

        public string FilteredPath => _currentViewPath;
        public bool HasFilteredPath => true;

        [RenameSymbol(false)]
        private enum LogFilter { None, Error, COM, Windows, DLLs }
        [RenameSymbol(false)]
        private enum LogTimeMode { Ticks, Absolute, Relative }

        public ProcessLogDocument()
        {
            InitializeComponent();

            // The combos list every enum value and start on the same defaults as the state fields,
            // so the first selection is not seen as a change.
            this.filters.ItemsSource = Enum.GetValues(typeof(LogFilter));
            this.filters.SelectedItem = _currentFilter;

            this.timeModes.ItemsSource = Enum.GetValues(typeof(LogTimeMode));
            this.timeModes.SelectedItem = _currentTimeMode;

            this.editor.LineChanged += Editor_LineChanged;
        }

        public void Refresh()
        {
            if (_log != null)
            {
                var timeMode = _currentTimeMode;
                var filter = _currentFilter;
                // The default view needs no derived file, so the original log is simply read again
                // in the background.
                if (timeMode == LogTimeMode.Ticks && filter == LogFilter.None)
                {
                    this.DoAsync("Loading file...", () => _LoadDocument(_log.Path));
                }
                else
                {
                    // Regenerate the selected view from the original log.
                    _currentTimeMode = LogTimeMode.Ticks;
                    _currentFilter = LogFilter.None;
                    // The state is reset to the defaults first so that _UpdateFilter does not
                    // return early on an unchanged selection. If the rebuild fails or is
                    // cancelled, the old values are restored so the state still matches the
                    // combos.
                    if (!_UpdateFilter(timeMode, filter))
                    {
                        _currentTimeMode = timeMode;
                        _currentFilter = filter;
                    }
                }
            }
        }

        public void Load(LogFile log)
        {
            // A document keeps one log for its whole life, so a second Load throws instead of
            // replacing it.
            if (_log != null)
            {
                throw new InvalidOperationException("Cannot reset the log");
            }

            _log = log;
            this.Refresh();
        }

        public string Serialize()
        {
            var obj = new DocumentSerializationObject
            {
                Path = _log.Path
            };

            return obj.Serialize();
        }

        public void Deserialize(string serializedData, CancellationToken cancelToken)
        {
            // The original log is read directly and synchronously here, without DoAsync. The
            // filter and time-mode fields are left unchanged.
            var obj = DocumentSerializationObject.Deserialize(serializedData);
            _log = new LogFile(obj.Path, cancelToken);
            _LoadDocument(obj.Path);
        }

        private void Editor_LineChanged(object sender, EventArgs e)
        {
            // Runs on every caret line change: the selected line is parsed as a trace, and its
            // resolved fields become the info panel's data context.
            var trace = TraceResolver.Resolve(LogTrace.Parse(editor.GetSelectedLineText()));
            info.DataContext = trace.Fields;
        }

        private void _LoadDocument(string path)
        {
            _currentViewPath = path;
            // FileShare.ReadWrite allows the open to succeed while another handle still has the
            // file open for writing. This can run on a background task, so the text is passed to
            // the editor through the Dispatcher.
            using (var reader = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string content = reader.ReadToEnd();
                this.Dispatcher.BeginInvoke(new Action(() => this.editor.SetContent(content)));
            }
        }

        private bool _UpdateFilter(LogTimeMode timeMode, LogFilter filter)
        {
            // Returns false without doing any work when nothing would change. Callers treat false
            // as "view unchanged" and reset their combos.
            if (timeMode == _currentTimeMode && filter == _currentFilter)
            {
                return false;
            }

            var cancelSource = new CancellationTokenSource();

            // Each stage is a continuation that yields a file path. The time stages build from
            // _log and ignore the incoming path, while the filter stage filters whatever path came
            // before it. For example, Relative plus Error filters the relative-time file, and
            // Ticks plus None passes the original path straight to the load.
            var task = Task.FromResult(_log.Path);

            if (timeMode == LogTimeMode.Absolute)
            {
                task = task.ContinueWith(t => LogsUtil.ResolveTime(_log, false, cancelSource.Token));
            }
            else if (timeMode == LogTimeMode.Relative)
            {
                task = task.ContinueWith(t => LogsUtil.ResolveTime(_log, true, cancelSource.Token));
            }

            switch (filter)
            {
                case LogFilter.Error:
                    task = task.ContinueWith(t => LogsUtil.GenerateFilteredLogFile(
                        t.Result, "err", FilterRules.ErrorRules, cancelSource.Token));
                    break;
                case LogFilter.DLLs:
                    task = task.ContinueWith(t => LogsUtil.GenerateFilteredLogFile(
                        t.Result, "dll", FilterRules.DllRules, cancelSource.Token));
                    break;
                case LogFilter.COM:
                    task = task.ContinueWith(t => LogsUtil.GenerateFilteredLogFile(
                        t.Result, "com", FilterRules.ComRules, cancelSource.Token));
                    break;
                case LogFilter.Windows:
                    task = task.ContinueWith(t => LogsUtil.GenerateFilteredLogFile(
                        t.Result, "win", FilterRules.WindowRules, cancelSource.Token));
                    break;
            }

            // The last stage loads the resulting path into the editor and passes the path on.
            task = task.ContinueWith(t =>
            {
                _LoadDocument(t.Result);
                return t.Result;
            });

            // The state is committed only when DoAsync returns true. The token source given to it
            // is the one whose token every stage above received.
            if (Window.GetWindow(this).DoAsync("Filtering log...", task, cancelSource))
            {
                _currentTimeMode = timeMode;
                _currentFilter = filter;
                return true;
            }

            return false;
        }

        private void Filters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems holds the newly chosen value. When the change is refused, the combo goes
            // back to the filter still shown.
            var filter = (LogFilter)e.AddedItems[0];

            if (!_UpdateFilter(_currentTimeMode, filter))
            {
                filters.SelectedItem = _currentFilter;
            }
        }

        private void TimeModes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var timeMode = (LogTimeMode)e.AddedItems[0];

            if (_currentTimeMode != timeMode)
            {
                // The caret line is read before the reload so that the rebuilt view can reopen at
                // the same line number. A filter change does not do this.
                int lineNum = editor.editor.TextArea.Caret.Line;
                if (_UpdateFilter(timeMode, _currentFilter))
                {
                    _GoToLineNum(lineNum);
                }
                else
                {
                    // The time-mode did not change, change it back to what it was
                    timeModes.SelectedItem = _currentTimeMode;
                }
            }
        }

        private void _GoToLineNum(int lineNum)
        {
            editor.editor.TextArea.Caret.Line = lineNum;

            // Note the lineNum is 1 indexed
            double verticalOffset = (editor.editor.TextArea.TextView.DefaultLineHeight * (lineNum - 1));
            editor.editor.ScrollToVerticalOffset(verticalOffset);
        }
    }
}
