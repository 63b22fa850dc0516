/*
 * Hosts the message text shown in the upgrade dialog. Outside the designer its background is made
 * transparent so the hosting dialog's own background shows through.
 */
namespace Braretro.Client.Controls
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for UpgradeControl.xaml
    /// </summary>
    internal partial class UpgradeControl : UserControl
    {
        public UpgradeControl()
        {
            this.InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                this.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Replaces the text block's whole content with the given string.
        /// </summary>
        public void SetText(string text)
        {
            this.messageBlock.Text = text;
        }
    }
}
