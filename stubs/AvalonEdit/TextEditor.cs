// Stand-in for AvalonEdit's TextEditor (outside library, not served here): a read-write WPF TextBox
// with AvalonEdit's TextArea view of it (caret line and line height), the members 008's debugger uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox, ITextSource
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            FontFamily = new FontFamily("Consolas, Courier New");
            TextArea = new Editing.TextArea(this);
        }

        public Editing.TextArea TextArea { get; private set; }

        public int TextLength => Text.Length;

        public string GetText(int offset, int length) => Text.Substring(offset, length);
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The editing area of a TextEditor: its caret and its view.</summary>
    public class TextArea
    {
        internal TextArea(TextEditor editor)
        {
            Caret = new Caret(editor);
            TextView = new Rendering.TextView(editor);
        }

        public Caret Caret { get; private set; }
        public Rendering.TextView TextView { get; private set; }
    }

    public class Caret
    {
        readonly TextEditor _editor;

        internal Caret(TextEditor editor) { _editor = editor; }

        /// <summary>The one-based line the caret stands on; setting it moves the caret to that line's start.</summary>
        public int Line
        {
            get { return _editor.GetLineIndexFromCharacterIndex(_editor.CaretIndex) + 1; }
            set
            {
                int line = Math.Max(0, Math.Min(value - 1, _editor.LineCount - 1));
                int index = _editor.GetCharacterIndexFromLineIndex(line);
                if (index >= 0) _editor.CaretIndex = index;
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class TextView
    {
        readonly TextEditor _editor;

        internal TextView(TextEditor editor) { _editor = editor; }

        /// <summary>The height of one line in the editor's font.</summary>
        public double DefaultLineHeight => _editor.FontSize * _editor.FontFamily.LineSpacing;
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>Read access to a document's text.</summary>
    public interface ITextSource
    {
        string Text { get; }
        int TextLength { get; }
        string GetText(int offset, int length);
    }

    /// <summary>A stretch of a document.</summary>
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
        int EndOffset { get; }
    }
}
