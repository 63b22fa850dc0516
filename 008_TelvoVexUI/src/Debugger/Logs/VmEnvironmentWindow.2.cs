/*
 * Formats a log's VM version, architecture and OS information as labelled text and shows it in a
 * TextWindow, either modally or modelessly.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Windows.Controls;
    using TelvoVex.Common.Debugger.Logs;
    using TelvoVex.UI.Controls;

    public class VmEnvironmentWindow
    {
        public static void ShowDialog(System.Windows.Window owner, LogEnvironment env)
        {
            TextWindow.ShowDialog(owner, "Virtual Machine Environment", _GetText(env));
        }

        public static void Show(System.Windows.Window owner, LogEnvironment env)
        {
            TextWindow.Show(owner, "Virtual Machine Environment", _GetText(env));
        }

        private static string _GetText(LogEnvironment env)
        {
            var text = new System.Text.StringBuilder();
            // Each label sits on its own line with its value on the next. AppendLine("\n") ends
            // the value and adds a blank line before the next label.
            text.AppendLine("VM Version: ");
            text.Append(env.VmVersion);
            text.AppendLine("\n");
            text.AppendLine("VM Architecture: ");
            text.Append(env.VmArchitecture);
            text.AppendLine("\n");
            text.AppendLine("OS Info: ");
            text.Append(env.OperatingSystemInfo);

            return text.ToString();
        }
    }
}
