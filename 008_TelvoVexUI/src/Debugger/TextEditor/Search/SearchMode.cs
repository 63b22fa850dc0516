/*
 * The ways a search pattern can be read: plain, regular expression or wildcard.
 */
namespace TelvoVex.UI.Debugger.TextEditor.Search {
	public enum SearchMode {
		Normal,
		RegEx, 
		Wildcard
	}
}
