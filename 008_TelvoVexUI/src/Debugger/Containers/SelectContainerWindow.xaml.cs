/*
 * Modal container picker: ShowDialog builds the window and its control, and returns the selected
 * container only when the dialog result is true; otherwise it returns null.
 */
using System.Windows;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger.Containers
{
	public class SelectContainerWindow : WindowBase
	{
		public SelectContainerWindow()
			: base( CommonSettings.DebuggerProductName, "Select Container", true, true, false )
		{
			// The action button stays off until the control reports a selection through
			// SetActionButtonEnabled.
			SetActionButtonEnabled( false );
		}

		public static ContainerInfo ShowDialog( Window owner )
		{
			SelectContainerWindow selectWindow = new SelectContainerWindow();
			SelectContainerControl control = new SelectContainerControl( selectWindow );
			selectWindow.Child = control;
			selectWindow.Owner = owner;
			if( selectWindow.ShowDialog() ?? false )
				return control.SelectedContainer;

			return null;
		}
	}
}
