/*
 * A search over an AvalonEdit ITextSource within the range set by offset and length. It finds all
 * matches, the next one or the previous one, and strategies can be compared for equality.
 */
namespace TelvoVex.UI.Debugger.TextEditor.Search {
	using System;
	using System.Collections.Generic;
	using ICSharpCode.AvalonEdit.Document;

	public interface ISearchStrategy : IEquatable<ISearchStrategy> {
		IEnumerable<ISearchResult> FindAll(ITextSource document, int offset, int length);
		ISearchResult FindNext    (ITextSource document, int offset, int length);
		ISearchResult FindPrevious(ITextSource document, int offset, int length);
	}
}
