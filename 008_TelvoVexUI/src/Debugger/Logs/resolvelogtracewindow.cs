/*
 * Hosts the trace-resolving control in a window, either modally under an owner or as a
 * free-standing window listed in the taskbar.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System.Windows;
    using TelvoVex.Common;
    using TelvoVex.UI.Controls;

    /// <summary>
    /// Окно перекодирования идентификаторов журнала отладки
    /// </summary>
    public class ResolveLogTraceWindow : WindowBase
    {
        private ResolveLogTraceWindow() : base(CommonSettings.DebuggerProductName, "Lookup Flags", true, false, true)
        {
        }

        public static void ShowDialog(Window owner)
        {
            var window = new ResolveLogTraceWindow();

            var control = new ResolveLogTraceControl();

            window.Child = control;
            window.Owner = owner;
            window.ShowDialog();
        }

        public static void Show()
        {
            var window = new ResolveLogTraceWindow();

            var control = new ResolveLogTraceControl();

            window.Child = control;
            // The cast below is needed because this class's static Show hides the inherited
            // instance Window.Show, so window.Show() would not reach it.
            window.ShowInTaskbar = true;
            ((Window)window).Show();
        }
    }
}
