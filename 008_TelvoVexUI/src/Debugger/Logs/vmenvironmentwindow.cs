/*
 * Shows a VM's version, architecture and OS info from a LogEnvironment as plain text, modally or
 * not, under the same title.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System.Text;
    using System.Windows;
    using TelvoVex.Common.Debugger.Logs;

    public class VmEnvironmentWindow
    {
        public static void ShowDialog(Window owner, LogEnvironment env)
        {
            TextWindow.ShowDialog(owner, "Virtual Machine Environment", _GetText(env));
        }

        public static void Show(Window owner, LogEnvironment env)
        {
            TextWindow.Show(owner, "Virtual Machine Environment", _GetText(env));
        }

        private static string _GetText(LogEnvironment env)
        {
            var vm = new StringBuilder();
            vm.AppendLine("VM Version: ");
            vm.Append(env.VmVersion);
            // AppendLine("\n") ends the value line and adds an empty line, which separates each
            // label-and-value block. The last block has no trailing newline.
            vm.AppendLine("\n");

            vm.AppendLine("VM Architecture: ");
            vm.Append(env.VmArchitecture);
            vm.AppendLine("\n");

            vm.AppendLine("OS Info: ");
            vm.Append(env.OperatingSystemInfo);

            return vm.ToString();
        }
    }
}
