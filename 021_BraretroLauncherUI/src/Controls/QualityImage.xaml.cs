/*
 * Image that switches an unset bitmap scaling mode to high quality at render time, keeping any
 * mode set explicitly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Braretro.Launcher.UI.Controls
{
	public class QualityImage : Image
	{

		protected override void OnRender(DrawingContext dc)
		{
			if (VisualBitmapScalingMode == BitmapScalingMode.Unspecified)
				VisualBitmapScalingMode = BitmapScalingMode.HighQuality;
			base.OnRender(dc);
		}
	}
}
