using System.Windows;
using System.Windows.Controls;

namespace Braretro.Launcher.UI.Controls {
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl {
        /// <summary>
        /// Loads Spinner.xaml, which holds a single MahApps ProgressRing.
        /// </summary>
        public Spinner() {
            InitializeComponent();
        }
    }
}
