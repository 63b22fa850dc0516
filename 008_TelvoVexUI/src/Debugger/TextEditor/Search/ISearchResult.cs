/*
 * A match in an AvalonEdit text that can produce its replacement text.
 */
namespace TelvoVex.UI.Debugger.TextEditor.Search {
	using ICSharpCode.AvalonEdit.Document;

	public interface ISearchResult : ISegment {
		int StartOffset { get; }
		string ReplaceWith(string replacement);
	}
}
