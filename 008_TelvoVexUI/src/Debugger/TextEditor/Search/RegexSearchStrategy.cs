namespace TelvoVex.UI.Debugger.TextEditor.Search {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using ICSharpCode.AvalonEdit.Document;

	/// <summary>
	/// Finds the matches of one regular expression, built from the search text as its mode says:
	/// Normal takes the text literally, Wildcard reads * and ? as wildcards, RegEx as written.
	/// Case is ignored.
	/// </summary>
	public class RegexSearchStrategy : ISearchStrategy {
		readonly Regex _regex;

		public RegexSearchStrategy(string searchText, SearchMode mode) {
			string pattern = searchText;
			if (mode == SearchMode.Normal)
				pattern = Regex.Escape(searchText);
			else if (mode == SearchMode.Wildcard)
				pattern = Regex.Escape(searchText).Replace(@"\*", ".*").Replace(@"\?", ".");
			_regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
		}

		public IEnumerable<ISearchResult> FindAll(ITextSource document, int offset, int length) {
			string text = document.Text;
			int end = offset + length;
			for (Match match = _regex.Match(text, offset); match.Success && match.Index + match.Length <= end; match = match.NextMatch()) {
				// An empty match would be found again and again at the same place.
				if (match.Length == 0)
					continue;
				yield return new SearchResult(match);
			}
		}

		public ISearchResult FindNext(ITextSource document, int offset, int length) {
			return FindAll(document, offset, length).FirstOrDefault();
		}

		public ISearchResult FindPrevious(ITextSource document, int offset, int length) {
			return FindAll(document, offset, length).LastOrDefault();
		}

		public bool Equals(ISearchStrategy other) {
			var o = other as RegexSearchStrategy;
			return o != null && o._regex.ToString() == _regex.ToString() && o._regex.Options == _regex.Options;
		}

		class SearchResult : ISearchResult {
			readonly Match _match;

			public SearchResult(Match match) { _match = match; }

			public int Offset => _match.Index;
			public int StartOffset => _match.Index;
			public int Length => _match.Length;
			public int EndOffset => _match.Index + _match.Length;

			public string ReplaceWith(string replacement) {
				return _match.Result(replacement);
			}
		}
	}
}
