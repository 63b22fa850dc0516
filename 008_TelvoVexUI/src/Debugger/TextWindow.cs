/*
 * Shows read-only text content in a window hosting a TextWindowControl. ShowDialog opens it
 * modally under an owner and blocks. Show opens it modelessly with a taskbar entry and returns
 * immediately.
 */
using System.Windows;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger
{
    public class TextWindow : WindowBase
    {
        public TextWindow(string title) :
            base(CommonSettings.DebuggerProductName, title, true, false, false)
        {
        }

        public static void ShowDialog(Window owner, string title, string content)
        {
            TextWindow window = new TextWindow(title);

            TextWindowControl control = new TextWindowControl(content);
            window.Child = control;

            window.Owner = owner;
            window.ShowDialog();
        }

        public static void Show(Window owner, string title, string content)
        {
            TextWindow window = new TextWindow(title);

            TextWindowControl control = new TextWindowControl(content);
            window.Child = control;

            window.ShowInTaskbar = true;
            // The owner is optional here. When it is given, the window is centred on it, and it is
            // never set as Owner.
            if (owner != null)
            {
                window.CenterOnWindow(owner);
            }
            window.Show();
        }
    }
}
