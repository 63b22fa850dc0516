/*
 * Uses the dialog's main grid as a stack: Push adds and focuses a control, Pop removes the top one
 * and focuses the one beneath.
 */
using System.Windows;
using System.Windows.Controls;

namespace Braretro.Launcher.UI.Controls
{
	public class StackableDialog : Dialog
	{
		public void Pop()
		{
			main.Children.RemoveAt(main.Children.Count - 1);
			main.Children[main.Children.Count - 1].Focus();
		}

		public void Push(UserControl ctl)
		{
			main.Children.Add(ctl);
			ctl.Focus();
		}
	}

}
