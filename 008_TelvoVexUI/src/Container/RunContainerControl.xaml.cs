/*
 * A user control that shows a status line and, while busy, a progress bar; ShowState sets both and
 * collapses the bar so it takes no space when idle.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Container
{
    /// <summary>
    /// Interaction logic for RunContainerWindow.xaml
    /// </summary>
    public partial class RunContainerControl : UserControl
    {
        public RunContainerControl()
        {
            InitializeComponent();
        }

        public void ShowState(string description, bool busy)
        {
            this.description.Text = description;
            progressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
