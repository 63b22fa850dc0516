/*
 * Defines three routed commands owned by SearchBoxPanel, each with a default key gesture, so
 * command bindings can attach handlers to them.
 */
using System.Windows.Input;

namespace TelvoVex.UI.Debugger.TextEditor.Search
{
	public static class SearchCommands
	{
		public static readonly RoutedCommand FindNext = new RoutedCommand(nameof(FindNext), typeof(SearchBoxPanel),
			new InputGestureCollection { new KeyGesture(Key.F3) });

		/// <summary>
		/// Uses the same F3 key as FindNext; only the Shift modifier tells the backward search
		/// apart.
		/// </summary>
		public static readonly RoutedCommand FindPrevious = new RoutedCommand(nameof(FindPrevious), typeof(SearchBoxPanel),
			new InputGestureCollection { new KeyGesture(Key.F3, ModifierKeys.Shift) });

		public static readonly RoutedCommand CloseSearchPanel = new RoutedCommand(nameof(CloseSearchPanel), typeof(SearchBoxPanel),
			new InputGestureCollection { new KeyGesture(Key.Escape) });
	}
}
