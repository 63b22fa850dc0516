/*
 * Dialog shell that hosts a Child element with cancel and action buttons; the action button raises
 * ActionClick and closes the window unless a handler marks the click handled.
 */
using System.Windows;

namespace TelvoVex.Controls
{
    public partial class WindowBase : Window
    {
        public event RoutedEventHandler ActionClick;

        public UIElement Child { get => main.Child; set => main.Child = value; }

        public WindowBase() => InitializeComponent();

        void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        void Action_Click(object sender, RoutedEventArgs e)
        {
            if (ActionClick != null) ActionClick(this, e);
            if (!e.Handled) Close();
        }
    }
}
