/*
 * Keeps one Spinner on top of the dialog stack while any number of overlapping operations run,
 * counting nested Start and Stop calls so they must be paired.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Braretro.Launcher.UI.Controls
{
	public class DialogWithSpinner : StackableDialog
	{
		int _count = 0;

		public void StartSpinner()
		{
			if (_count == 0)
			{
				Push(new Spinner());
				this.Cursor = Cursors.Wait;
			}
			_count++;
		}

		public void StopSpinner()
		{
			_count--;
			if (_count == 0)
			{
				// Pops only a Spinner, so a control pushed over it is kept.
				if (main.Children[main.Children.Count - 1] is Spinner)
					Pop();
				this.Cursor = Cursors.Arrow;
			}
		}
	}

}
