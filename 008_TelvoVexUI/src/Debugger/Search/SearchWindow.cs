using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger.Search
{
    /// <summary>
    /// Asks for a search term and whether it is a regular expression.
    /// </summary>
    public class SearchWindow : WindowBase
    {
        public class SearchTerm
        {
            public string Term { get; set; }
            public bool UseRegEx { get; set; }
        }

        private SearchWindow(string title)
            : base(CommonSettings.DebuggerProductName, title, false, false, false)
        {
        }

        /// <summary>
        /// Null when the user cancels or leaves the term empty.
        /// </summary>
        public static SearchTerm ShowDialog(Window owner, string title)
        {
            var window = new SearchWindow("Search " + title);
            var term = new TextBox { MinWidth = 300, Margin = new Thickness(0, 4, 0, 4) };
            var useRegEx = new CheckBox { Content = "Regular expression" };
            var panel = new StackPanel();
            panel.Children.Add(new Label { Content = "Find lines containing:" });
            panel.Children.Add(term);
            panel.Children.Add(useRegEx);
            window.Child = panel;
            window.SetActionButtonText("Search");
            window.Owner = owner;
            window.Loaded += (s, e) => term.Focus();

            if (!window.ShowDialog().GetValueOrDefault(false) || string.IsNullOrEmpty(term.Text))
                return null;

            return new SearchTerm { Term = term.Text, UseRegEx = useRegEx.IsChecked.GetValueOrDefault(false) };
        }
    }
}
