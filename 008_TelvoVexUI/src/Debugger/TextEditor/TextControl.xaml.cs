using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelvoVex.UI.Debugger.TextEditor
{
    /// <summary>
    /// A read-only text view over the editor, with a search box (Ctrl+F) above it. LineChanged is
    /// raised when the caret moves to another line.
    /// </summary>
    public partial class TextControl : UserControl
    {
        private int _lastLine;

        public event EventHandler<LineChangedEventArgs> LineChanged;

        public TextControl()
        {
            InitializeComponent();

            searchPanel.Attach(editor);
            editor.SelectionChanged += Editor_SelectionChanged;

            var findCommand = new RoutedCommand();
            findCommand.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(findCommand, (s, e) => searchPanel.Open()));
        }

        /// <summary>
        /// The one-based line the caret stands on; setting it moves the caret there and scrolls
        /// the line into view.
        /// </summary>
        public int CurrentLineNumber
        {
            get { return editor.TextArea.Caret.Line; }
            set
            {
                editor.TextArea.Caret.Line = value;
                editor.ScrollToLine(Math.Max(0, Math.Min(value - 1, editor.LineCount - 1)));
            }
        }

        public void SetContent(string content)
        {
            editor.Text = content;
            _lastLine = 0;
            editor.TextArea.Caret.Line = 1;
        }

        private void Editor_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            int line = CurrentLineNumber;
            // The caret has no line until the editor's text is laid out.
            if (line < 1 || line == _lastLine)
                return;

            _lastLine = line;
            LineChanged?.Invoke(this, new LineChangedEventArgs(line, editor.GetLineText(line - 1).TrimEnd('\r', '\n')));
        }
    }
}
