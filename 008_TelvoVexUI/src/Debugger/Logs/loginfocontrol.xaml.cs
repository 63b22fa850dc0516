/*
 * Code-behind for a user control; the constructor only loads its XAML-defined content and adds no
 * behavior.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LogInfoControl.xaml
    /// </summary>
    public partial class LogInfoControl : UserControl
    {
        public LogInfoControl()
        {
            this.InitializeComponent();
        }
    }
}
