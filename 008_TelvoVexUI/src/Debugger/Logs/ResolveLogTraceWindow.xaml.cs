/*
 * Two small dialog helpers for log inspection. VmSettingsWindow turns the two VM flag words into
 * text through LogsUtil.ResolveVmFlags and shows it in a text window, either modal or modeless.
 * ResolveLogTraceControl decodes a single trace line as the user types, using the same
 * LogTrace.Parse and TraceResolver.Resolve pair that the log document uses for its info panel.
 * ResolveLogTraceWindow hosts that control, either modally with an owner or as a separate taskbar
 * window.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System.Collections.Generic;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;

    using TelvoVex.Common.Debugger.Logs;
    using TelvoVex.UI.Controls;

    public static class VmSettingsWindow
    {
        public static void ShowDialog(Window owner, uint flags, ulong flagsEx)
        {
            TextWindow.ShowDialog(owner, "Virtual Machine Settings", _ResolveFlags(flags, flagsEx));
        }

        public static void Show(Window owner, uint flags, ulong flagsEx)
        {
            TextWindow.Show(owner, "Virtual Machine Settings", _ResolveFlags(flags, flagsEx));
        }

        /// <summary>
        /// Writes a header with the raw hex value for each word, then one line per resolved flag. A
        /// 32-bit flag is padded to 8 hex digits and an extended flag to 16, so a flag of 0x4
        /// prints as "00000004 - " followed by its name. A blank line separates the two sections.
        /// </summary>
        private static string _ResolveFlags(uint flags, ulong flagsEx)
        {
            LogsUtil.ResolveVmFlags(flags, flagsEx, out var flagsResolved, out var flagsExResolved);

            var lines = new List<string>();
            lines.Add($"VM Settings Flags: 0x{flags:X}");
            flagsResolved.ForEach(f =>
            {
                lines.Add($"{((uint)f).ToString("X8")} - {f.ToString()}");
            });
            lines.Add(string.Empty);

            lines.Add($"VM Extended Settings Flags: 0x{flagsEx:X}");
            flagsExResolved.ForEach(f =>
            {
                lines.Add($"{((ulong)f).ToString("X16")} - {f.ToString()}");
            });

            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Interaction logic for ResolveLogTraceWindow.xaml
    /// </summary>
    public partial class ResolveLogTraceControl : System.Windows.Controls.UserControl
    {
        public ResolveLogTraceControl()
        {
            InitializeComponent();
        }

        private void Trace_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the first line is kept. Assigning Text raises TextChanged again, and that
            // second pass finds no newline and goes on to decode.
            var iCut = trace.Text.IndexOf('\n');
            if (iCut >= 0) { trace.Text = trace.Text.Substring(0, iCut); }

            var resolid = TraceResolver.Resolve(LogTrace.Parse(trace.Text));

            var txt = new StringBuilder();
            foreach (var field in resolid.Fields)
            {
                txt.AppendFormat(
                    "{0}: {1}\n",
                    field.Name.ToUpperInvariant(),
                    field.Value);

                // A field's description is printed under its value only when it is non-empty, and
                // every field ends with a blank line.
                if (!string.IsNullOrEmpty(field.Value.Description))
                {
                    txt.AppendLine(field.Value.Description);
                }
                txt.AppendLine();
            }
            results.Text = txt.ToString();
        }
    }

    public class ResolveLogTraceWindow : WindowBase
    {
        private ResolveLogTraceWindow()
            : base(
                TelvoVex.Common.CommonSettings.DebuggerProductName,
                "Lookup Flags",
                canMax: true, canMin: false, resizeable: true)
        { }

        public static void ShowDialog(System.Windows.Window owner)
        {
            var window = new ResolveLogTraceWindow();
            var control = new ResolveLogTraceControl();

            window.Child = control;
            window.Owner = owner;

            window.ShowDialog();
        }

        /// <summary>
        /// Modeless and shown without an owner, so the window gets its own taskbar entry.
        /// </summary>
        public static void Show()
        {
            var window = new ResolveLogTraceWindow();
            var control = new ResolveLogTraceControl();

            window.Child = control;
            window.ShowInTaskbar = true;

            ((System.Windows.Window)window).Show();
        }
    }
}
