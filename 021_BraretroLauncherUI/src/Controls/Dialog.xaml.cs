/*
 * Window whose layout is loaded from a compiled markup resource, then titled, iconed and given
 * header image and logo resources from the current edition. The close button and the Escape key
 * both close it, and Main and CloseButton expose the named elements to subclasses and callers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Braretro.Launcher.UI.Controls
{
    public partial class Dialog : Window
	{

		public Dialog()
		{
			// This load has to come first, because the close button subscribed below is an element
			// defined by that markup.
			this.InitializeComponentFromUri("/Braretro.Launcher.UI;component/controls/dialog.xaml");

			Title = Editions.Current.ProductName;
            Icon = Editions.Current.Icon;
			Resources.Add("HeaderImage", Editions.Current.HeaderBackground);
			Resources.Add("Logo", Editions.Current.Logo);
			close.Click += new RoutedEventHandler(close_Click);
		}

		public Grid Main { get { return main; } }
		public Button CloseButton { get { return close; } }

		void close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				Close();
		}

	}

}
