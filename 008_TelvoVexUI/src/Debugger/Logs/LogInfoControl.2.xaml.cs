namespace TelvoVex.UI.Debugger.Logs
{
    /// <summary>
    /// Interaction logic for LogInfoControl.xaml
    /// </summary>
    public partial class LogInfoControl : System.Windows.Controls.UserControl
    {
        public LogInfoControl()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Just a class to contain log line header name/value pairs.
    /// </summary>
    public class LogInfo
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public LogInfo(string n, string v)
        {
            this.Name = n;
            this.Value = v;
        }
    }
}
