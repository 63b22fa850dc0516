/*
 * Turns one line typed into the trace box into a readable report: the text is parsed as a log
 * trace and resolved, and each resolved field is written to the results box.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System.Text;
    using System.Windows.Controls;
    using TelvoVex.Common.Debugger.Logs;

    /// <summary>
    /// Интерфейс перекодирования идентификаторов журнала отладки
    /// </summary>
    public partial class ResolveLogTraceControl : UserControl
    {
        public ResolveLogTraceControl()
        {
            this.InitializeComponent();
        }

        private void Trace_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the first line is used, and anything after the first newline is cut off before
            // parsing.
            int i = this.trace.Text.IndexOf('\n');
            if (i >= 0)
            {
                this.trace.Text = this.trace.Text.Substring(0, i);
            }

            var trace = TraceResolver.Resolve(LogTrace.Parse(this.trace.Text));

            var sb = new StringBuilder();
            foreach (var field in trace.Fields)
            {
                // Each field gives its upper-cased name and value, then its description if it has
                // one, then a blank line.
                sb.AppendFormat("{0}: {1}\n", field.Name.ToUpperInvariant(), field.Value);

                if (!string.IsNullOrEmpty(field.Value.Description))
                {
                    sb.AppendLine(field.Value.Description);
                }

                sb.AppendLine();
            }

            this.results.Text = sb.ToString();
        }
    }
}
