/*
 * Hosts the progress view defined in XAML and, outside the designer, replaces its background with
 * a transparent brush.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Braretro.Client.Controls
{
	/// <summary>
	/// Interaction logic for ProgressControl.xaml
	/// </summary>
	internal partial class ProgressControl : UserControl
	{
		public ProgressControl()
		{
			this.InitializeComponent();

			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				this.Background = Brushes.Transparent;
			}
		}
	}
}
