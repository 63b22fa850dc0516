namespace TelvoVex.UI.Debugger.TextEditor.Search {
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using ICSharpCode.AvalonEdit;

	/// <summary>
	/// The search bar over a text editor: F3 and Shift+F3 select the next and previous match,
	/// wrapping round the document's ends; Escape closes the bar.
	/// </summary>
	public class SearchBoxPanel : UserControl {
		readonly TextBox _searchText = new TextBox { MinWidth = 200, Margin = new Thickness(2) };
		readonly ComboBox _mode = new ComboBox { Margin = new Thickness(2) };
		TextEditor _editor;

		public SearchBoxPanel() {
			_mode.ItemsSource = Enum.GetValues(typeof(SearchMode));
			_mode.SelectedItem = SearchMode.Normal;

			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			panel.Children.Add(_searchText);
			panel.Children.Add(_mode);
			panel.Children.Add(_Button("Next", SearchCommands.FindNext));
			panel.Children.Add(_Button("Previous", SearchCommands.FindPrevious));
			panel.Children.Add(_Button("x", SearchCommands.CloseSearchPanel));
			Content = panel;

			_searchText.KeyDown += (s, e) => {
				if (e.Key == Key.Enter) {
					FindNext();
					e.Handled = true;
				}
			};
		}

		/// <summary>
		/// Puts the panel's commands on the editor too, so the keys work while it has the focus.
		/// </summary>
		public void Attach(TextEditor editor) {
			_editor = editor;
			_AddBindings(CommandBindings);
			_AddBindings(editor.CommandBindings);
		}

		public void Open() {
			Visibility = Visibility.Visible;
			_searchText.SelectAll();
			_searchText.Focus();
		}

		public void Close() {
			Visibility = Visibility.Collapsed;
			_editor.Focus();
		}

		public void FindNext() {
			_Find(true);
		}

		public void FindPrevious() {
			_Find(false);
		}

		void _Find(bool forward) {
			if (_editor == null || String.IsNullOrEmpty(_searchText.Text))
				return;

			ISearchStrategy strategy;
			try {
				strategy = new RegexSearchStrategy(_searchText.Text, (SearchMode)_mode.SelectedItem);
			} catch (ArgumentException) {
				// An unfinished regular expression finds nothing yet.
				return;
			}

			int length = _editor.TextLength;
			int start = _editor.SelectionStart;
			int end = start + _editor.SelectionLength;
			ISearchResult result = forward
				? strategy.FindNext(_editor, end, length - end) ?? strategy.FindNext(_editor, 0, length)
				: strategy.FindPrevious(_editor, 0, start) ?? strategy.FindPrevious(_editor, 0, length);
			if (result == null)
				return;

			_editor.Select(result.Offset, result.Length);
			_editor.ScrollToLine(_editor.GetLineIndexFromCharacterIndex(result.Offset));
		}

		void _AddBindings(CommandBindingCollection bindings) {
			bindings.Add(new CommandBinding(SearchCommands.FindNext, (s, e) => FindNext()));
			bindings.Add(new CommandBinding(SearchCommands.FindPrevious, (s, e) => FindPrevious()));
			bindings.Add(new CommandBinding(SearchCommands.CloseSearchPanel, (s, e) => Close()));
		}

		static Button _Button(string text, ICommand command) {
			return new Button { Content = text, Command = command, Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };
		}
	}
}
